using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_AutoSliceAndView
{
    /// <summary>
    /// Provides methods to create a designated auto function Stigmator OngEtAl.
    /// </summary>
    internal class StigmatorOngEtAlCreator
        : AutoFunctionCreator
    {
        /// <summary>
        /// Gets class name (without namespace) of this automatic function.
        /// </summary>
        public override string AutoFunctionClassName
        {
            // The simple class name is taken from the type, so renaming StigmatorOngEtAl changes
            // the identifier that this creator reports.
            get { return Helpers.NamespaceHelper.GetSimpleName(typeof(StigmatorOngEtAl)); }
        }

        /// <summary>
        /// Creates new auto function implementation.
        /// </summary>
        /// <returns>Newly created auto function instance.</returns>
        public override IAutoFunction CreateAutoFunction()
        {
            // Each call returns a new instance with default settings loaded in its constructor.
            return new StigmatorOngEtAl();
        }
    }
}

using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope.Settings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;
using System.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope
{
    /// <summary>
    /// Static class which provides creation of AutoStigmator.
    /// </summary>
    internal class AutoStigmatorCreator : AutoFunctionCreator
    {
        /// <summary>
        /// Contains Name of class AutoStigmator is assignable from.
        /// </summary>
        public override string AutoFunctionClassName =>
            NamespaceHelper.GetSimpleName(typeof(AutoStigmator));

        /// <summary>
        /// Creates an instance of AutoStigmator.
        /// </summary>
        /// <returns>AutoStigmator.</returns>
        public override IAutoFunction CreateAutoFunction()
        {
            // Each call returns a new AutoStigmator, so instances handed out by this creator never
            // share state.
            return new AutoStigmator();
        }
    }
}

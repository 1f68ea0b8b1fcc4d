using Fei.Applications.SAL;

namespace AutoFunctionLibrarySem
{
    /// <summary>
    /// Base for the creators listed in AutoFunctionLibrary.xml; each is instantiated by name
    /// through reflection, so it needs a public parameterless constructor.
    /// </summary>
    abstract class AutoFunctionCreator
    {
        /// <summary>
        /// Returns a name of the class implementing IAutoFunction.
        /// The class must be an internal class of AutolFunctionLibrary.dll
        /// </summary>
        public abstract string AutoFunctionClassName { get; }

        /// <summary>
        /// Creates an instance of the class implementing IAutoFunction
        /// AutoFunctionClassName describes the name of the class to instantiate
        /// </summary>
        public abstract AutoFunctionLibrarySem.Interfaces.IAutoFunction CreateAutoFunction();

        /// <summary>
        /// Called once per creator while the library loads; an exception here drops that
        /// autofunction from the library.
        /// </summary>
        public virtual void Initialize(LocalSettingsDirectory settings, IMicroscope microscope)
        {
            
        }
    }
}

/*
 * Factory for the working-distance focus-centering auto function: it reports the simple class name
 * and creates a fresh instance on every call.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope
{
    internal class AutoFocusCenteringCreator : AutoFunctionCreator
    {
        /// <summary>
        /// The name comes from the type, so renaming the class changes the name reported.
        /// </summary>
        public override string AutoFunctionClassName => NamespaceHelper.GetSimpleName(typeof(AutoFocusCentering));

        public override IAutoFunction CreateAutoFunction()
        {
            return new AutoFocusCentering();
        }
    }
}

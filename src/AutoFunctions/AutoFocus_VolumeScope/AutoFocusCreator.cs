/*
 * Factory that reports the AutoFocus class name and creates AutoFocus instances.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope
{
    /// <summary>
    /// Used to create the AutoFocus_VolumeScope
    /// </summary>
    internal class AutoFocusCreator : AutoFunctionCreator
    {
        /// <summary>
        /// Simple name derived from the AutoFocus type.
        /// </summary>
        public override string AutoFunctionClassName
        {
            get { return NamespaceHelper.GetSimpleName(typeof(AutoFocus)); }
        }

        /// <summary>
        /// Each call returns a new instance, whose constructor loads the default settings.
        /// </summary>
        public override IAutoFunction CreateAutoFunction()
        {
            return new AutoFocus();
        }
    }
}

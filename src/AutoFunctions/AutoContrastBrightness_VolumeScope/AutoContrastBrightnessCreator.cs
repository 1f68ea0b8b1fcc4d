using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope
{
    /// <summary>
    /// Factory that hands out AutoContrastBrightness instances; the class name it reports is taken
    /// from the same type it constructs, so the two cannot drift apart.
    /// </summary>
    class AutoContrastBrightnessCreator : AutoFunctionCreator
    {
        /// <summary>
        /// Gets the class name.
        /// </summary>
        public override string AutoFunctionClassName
        {
            get { return NamespaceHelper.GetSimpleName(typeof(AutoContrastBrightness)); }
        }

        /// <summary>
        /// Creates the auto function.
        /// </summary>
        /// <returns>instance of the auto function.</returns>
        public override IAutoFunction CreateAutoFunction()
        {
            return new AutoContrastBrightness();
        }
    }
}

using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope_AutoSliceAndView
{
    /// <summary>
    /// This is a starting point class for the <see cref="IAutoFunctionCreator"/>
    /// implementation. Obviously it is not mandatory to derive the 
    /// implementation of <see cref="IAutoFunctionCreator"/> from
    /// <see cref="AutoFunctionCreator"/> class.
    /// </summary>
    class AutoSourceTiltCreator : AutoFunctionCreator
    {
        /// <summary>
        /// Gets the name of auto function class which is to be created by this
        /// creator.
        /// </summary>
        /// <value>
        /// The name of class implementation auto function which is to be 
        /// created by this <see cref="AutoSourceTiltCreator"/>.
        /// </value>
        public override string AutoFunctionClassName => NamespaceHelper.GetSimpleName(typeof(AutoSourceTilt));

        /// <summary>
        /// Creates the auto function for this <see cref="IAutoFunctionCreator"/>.
        /// </summary>
        /// <returns>
        /// Returns new instance of <see cref="IAutoFunction"/> for this 
        /// <see cref="IAutoFunctionCreator" />.
        /// </returns>
        public override IAutoFunction CreateAutoFunction()
        {
            // Each call returns a new, independent AutoSourceTilt instance, so no state is shared
            // between runs that come from one creator.
            return new AutoSourceTilt();
        }
    }
}

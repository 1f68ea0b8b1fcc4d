using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope;



namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope
{
    internal class AutoSourceTiltCreator : AutoFunctionCreator
    {
        // This class gets class name of factory automatically or manually (it must be the same as class name)
        public override string AutoFunctionClassName
        {
            // The returned name must match the class name of the created auto function, so it is
            // derived from the type itself rather than typed as a literal.
            get { return NamespaceHelper.GetSimpleName(typeof(AutoSourceTilt)); }
        }

        public override IAutoFunction CreateAutoFunction()
        {
            // Each call returns a new instance; callers do not share state between runs.
            return new AutoSourceTilt();
        }
    }
}

/*
 * As an AutoFunctionCreator, it reports the simple name of the AutoLensAlignment type and builds a
 * new instance on each request; that instance loads its default settings in its constructor.
 */
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView
{
    internal class AutoLensAlignmentCreator : AutoFunctionCreator
    {
        public override string AutoFunctionClassName
        {
            get { return NamespaceHelper.GetSimpleName(typeof(AutoLensAlignment)); }
        }

        public override IAutoFunction CreateAutoFunction()
        {            
            return new AutoLensAlignment();
        }
    }
}

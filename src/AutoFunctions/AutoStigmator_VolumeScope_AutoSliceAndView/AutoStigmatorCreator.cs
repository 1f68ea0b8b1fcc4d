/*
 * Acts as the factory entry for the stigmator auto function: it reports the simple type name of
 * AutoStigmator as its class name and builds a new AutoStigmator on each call.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope_AutoSliceAndView
{
    internal class AutoStigmatorCreator : AutoFunctionCreator
    {
        public override string AutoFunctionClassName
        {
            get { return NamespaceHelper.GetSimpleName(typeof (AutoStigmator)); }
        }

        public override IAutoFunction CreateAutoFunction()
        {
            return new AutoStigmator();
        }
    }
}

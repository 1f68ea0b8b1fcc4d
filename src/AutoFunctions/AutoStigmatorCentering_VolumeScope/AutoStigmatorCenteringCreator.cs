/*
 * Registers the AutoStigmatorCentering auto function with the creator mechanism: it reports that
 * type's simple name and returns a new instance on each request.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;


namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_VolumeScope
{
    internal class AutoStigmatorCenteringCreator : AutoFunctionCreator
    {
        public override string AutoFunctionClassName => NamespaceHelper.GetSimpleName(typeof(AutoStigmatorCentering));

        public override IAutoFunction CreateAutoFunction()
        {
            return new AutoStigmatorCentering();
        }
    }
}

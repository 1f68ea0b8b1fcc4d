/*
 * Lets the creator framework name and build GainOffsetMaxContrast: it returns the class's simple
 * name and a new instance on each call.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast
{
    internal class GainOffsetMaxContrastCreator : AutoFunctionCreator
    {
        public override string AutoFunctionClassName
            => NamespaceHelper.GetSimpleName(typeof(GainOffsetMaxContrast));

        public override IAutoFunction CreateAutoFunction()
            => new GainOffsetMaxContrast();
    }
}

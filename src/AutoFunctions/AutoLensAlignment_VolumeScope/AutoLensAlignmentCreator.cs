/*
 * Lets the auto-function framework find this lens alignment by its simple class name and build a
 * fresh instance, whose constructor loads default settings.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope
{
    internal class AutoLensAlignmentCreator : AutoFunctionCreator
    {
        public override string AutoFunctionClassName { get { return NamespaceHelper.GetSimpleName(typeof(AutoLensAlignment)); } }
        public override IAutoFunction CreateAutoFunction()
        {
            return new AutoLensAlignment();
        }
    }
}

/*
 * Factory that reports AutoLensAlignment's simple type name and creates a new AutoLensAlignment,
 * with freshly reset settings, on each call.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript
{ 
	class AutoLensAlignmentCreator : AutoFunctionCreator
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

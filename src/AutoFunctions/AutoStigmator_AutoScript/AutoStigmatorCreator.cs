/*
 * Registers the auto stigmator by its simple class name and creates a fresh AutoStigmator with
 * default settings on each request.
 */
using AutoFunctionLibrarySem.AutoFunctions.Helpers;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript
{
    internal class AutoStigmatorCreator : AutoFunctionCreator
    {
        public override string AutoFunctionClassName
        {
            get
            {
                return NamespaceHelper.GetSimpleName(typeof(AutoStigmator));
            }
        }

        public override Interfaces.IAutoFunction CreateAutoFunction()
        {
            return new AutoStigmator();
        }
    }
}

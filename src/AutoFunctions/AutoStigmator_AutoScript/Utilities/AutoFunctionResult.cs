/*
 * Holds the reliability of one run; it is set in the constructor and can be changed later.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Utilities
{
    internal class AutoFunctionResult : IAutoFunctionResult
    {
        public AutoFunctionResult(AutoFunctionResultReliability reliability)
        {
            Reliability = reliability;
        }

        public AutoFunctionResultReliability Reliability { get; set; }
    }
}

/*
 * Outcome of an auto-function run; Ok is value 0, so a default-initialized result reads as Ok.
 */
namespace AutoFunctionLibrarySem.Interfaces.Types;

public enum AutoFunctionResult
{
    Ok,
    Error,
    Unreliable,
    Abort
}

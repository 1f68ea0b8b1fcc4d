/*
 * Two acquisition modes, where Live has value 0 and is the default.
 */
namespace AutoFunctionLibrarySem.Interfaces.Types;

public enum AcquisitionMode
{
    Live,
    Grab
}

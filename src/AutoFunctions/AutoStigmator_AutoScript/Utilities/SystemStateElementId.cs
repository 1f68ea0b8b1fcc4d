/*
 * Names seven system state parts with explicit integer codes 0 to 6.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Utilities
{
    internal enum SystemStateElementId
    {
        Stigmator = 0,
        WorkingDistance = 1,
        ScanRotation = 2,
        ScanMode = 3,
        AcquisitionState = 4,
        ScanningFilter = 5,
        ReducedArea = 6
    };
}

/*
 * Members run 0 to 6 in declaration order, and Unknown is explicitly 999999.
 */
namespace AutoFunctionLibrarySem.Interfaces.Types;

public enum AutoFunctionType
{
    SourceTilt,
    ContrastBrightness,
    Focus,
    LensAlignment,
    FocusCentering,
    Stigmator,
    StigmatorCentering,
    Unknown = 999999,
}

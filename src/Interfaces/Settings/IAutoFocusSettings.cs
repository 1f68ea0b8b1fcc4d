/*
 * Defines the settings contract for a focus auto function, with the same acquisition values as the
 * other auto-function settings plus HFW, WDStep, position and scan-rotation options. HFW and
 * ScanRotation are nullable, so an implementation can hold an unset value distinct from zero.
 */
#region Usings

using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

using Fei.Common.Metadata;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface IAutoFocusSettings : IXmlSettings
{
    IReducedAreaLocation ReducedAreaLocation { get; set; }
    double DwellTime { get; set; }
    int FrameCount { get; set; }
    int LineIntegration { get; set; }

    IImageResolution Resolution { get; set; }

    double? HFW { get; set; }
    double HFWFactor { get; set; }
    double WDStep { get; set; }
    bool IsPositionRandom { get; set; }
    double? ScanRotation { get; set; }
    bool AutoScanRotation90Degs { get; set; }

    BeamType BeamType { get; set; }
}

/*
 * Defines the settings contract for a stigmator auto function. It holds the shared acquisition
 * values, HFW and scan-rotation options, a start-from-center flag and a repeat scheme made of a
 * count, a step and a step-lowering coefficient. Every member is read-write for XML loading.
 */
#region Usings

using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

using Fei.Common.Metadata;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface IAutoStigmatorSettings : IXmlSettings
{
    IImageResolution Resolution { get; set; }
    double DwellTime { get; set; }
    int FrameCount { get; set; }
    int LineIntegration { get; set; }
    IReducedAreaLocation ReducedAreaLocation { get; set; }
    double? HFW { get; set; }
    bool IsPositionRandom { get; set; }
    double? ScanRotation { get; set; }
    bool AutoScanRotation90Degs { get; set; }
    bool StartFromCenter { get; set; }
    int RepeatCount { get; set; }
    double RepeatStepLoweringCoefficient { get; set; }
    double StigmationStep { get; set; }

    /// <summary>
    /// BeamType is the only member here typed from the external metadata namespace imported above.
    /// </summary>
    BeamType BeamType { get; set; }

    bool KeepScanrotation { get; set; }
}

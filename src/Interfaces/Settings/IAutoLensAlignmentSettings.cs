/*
 * Defines the settings contract for a lens-alignment auto function. It holds the shared
 * acquisition values, a wobbling type and HV-step and WD-step tuning values. Implementations
 * inherit the XML round-trip and CopyFrom duties of IXmlSettings.
 */
#region Usings

using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface IAutoLensAlignmentSettings : IXmlSettings
{
    IImageResolution Resolution { get; set; }
    double DwellTime { get; set; }
    int FrameCount { get; set; }
    int LineIntegration { get; set; }
    IReducedAreaLocation ReducedAreaLocation { get; set; }

    /// <summary>
    /// The wobbling mode is an AutoLensAlignmentWobblingType from the imported Types namespace.
    /// </summary>
    AutoLensAlignmentWobblingType WobblingType { get; set; }

    int HVSetStabilizationTimeMS { get; set; }

    double MinHVStep { get; set; }

    // ReSharper disable once InconsistentNaming
    int MaxStepCountForHVStepSearch { get; set; }

    // ReSharper disable once InconsistentNaming
    double MinLAStepLimitsFractionHV { get; set; }

    double MinWDStep { get; set; }
}

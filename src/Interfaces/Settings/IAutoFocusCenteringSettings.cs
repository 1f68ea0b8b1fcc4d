/*
 * Defines the settings contract for a focus-centering auto function. It holds image acquisition
 * values (resolution, dwell time, frame count, line integration and reduced area) followed by step
 * and limit tuning values. Because it extends IXmlSettings, every implementation must also write
 * itself to XML, read itself back and support CopyFrom from another ISettings.
 */
#region Usings

using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

using AutoFunctionLibrarySem.Interfaces.Settings;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface IAutoFocusCenteringSettings : IXmlSettings
{
    IImageResolution Resolution { get; set; }

    double DwellTime { get; set; }

    int FrameCount { get; set; }

    int LineIntegration { get; set; }

    IReducedAreaLocation ReducedAreaLocation { get; set; }

    bool SkipWhenLensModulatorIsDefaultForLensAlignment { get; set; }

    int WDSetStabilizationTimeMS { get; set; }

    /// <summary>
    /// MinWDStep through WDStepSearchAllowedShiftDeviation form the WD step-search group, kept
    /// apart from the FC stepping and error limits further down.
    /// </summary>
    double MinWDStep { get; set; }

    double TargetWDStepSearchImageShift { get; set; }

    int MaxStepCountForWDStepSearch { get; set; }

    double WDStepSearchAllowedShiftDeviation { get; set; }

    /// <summary>
    /// How much in X and Y axes the image will be shifted when the FC slider is stepped up
    /// </summary>
    IDoublePair PositiveImageShiftToFCShiftDirection { get; set; }

    double MinFCStepLimitsFraction { get; set; }

    int MaxStepCount { get; set; }

    double MaxError { get; set; }

    double OpticsClipRepeatPctChange { get; set; }

    int OpticsClipRepeatCount { get; set; }
}

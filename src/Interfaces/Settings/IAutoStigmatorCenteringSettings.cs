/*
 * Defines the settings contract for stigmator centering, which carries only the shared acquisition
 * values: resolution, dwell time, frame count, line integration and reduced area.
 */
#region Usings

using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface IAutoStigmatorCenteringSettings : IXmlSettings
{
    IImageResolution Resolution { get; set; }
    double DwellTime { get; set; }
    int FrameCount { get; set; }
    int LineIntegration { get; set; }
    IReducedAreaLocation ReducedAreaLocation { get; set; }
}

/*
 * Defines the settings contract for source tilt: resolution, dwell time, gain, offset and an error
 * limit, all persisted through IXmlSettings.
 */
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface IAutoSourceTiltSettings : IXmlSettings
{
    IImageResolution Resolution { get; set; }
    double DwellTime { get; set; }
    double Gain { get; set; }
    double Offset { get; set; }
    double MaxErrorPctSize { get; set; }
}

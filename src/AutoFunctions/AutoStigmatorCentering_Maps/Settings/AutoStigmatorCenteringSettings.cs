/*
 * Carries the image acquisition parameters used during stigmator centering: resolution, dwell
 * time, frame count, line integration and the reduced area. Each constructor first sets built-in
 * defaults and then overlays a copy, an embedded XML resource or a given XML element. WriteToXML
 * and ReadFromXML use the same element names, so written XML reads back. Reading needs the
 * resolution, dwell time, frame count and reduced area elements, while line integration may be
 * absent.
 */
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoFunctionLibrarySem.Infrastructure.Structures;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.Settings;

public class AutoStigmatorCenteringSettings : IAutoStigmatorCenteringSettings
{
    /// <summary>
    /// These defaults are all replaced by ReadFromXML except LineIntegration, which keeps its
    /// default when its element is absent.
    /// </summary>
    public AutoStigmatorCenteringSettings()
    {
        Resolution = new ImageResolution(1024, 884, 8);
        DwellTime = 3e-6;
        FrameCount = 1;
        LineIntegration = 1;
        ReducedAreaLocation = new ReducedAreaLocation(0.0, 0.0, 0.25, 0.29);
    }

    public AutoStigmatorCenteringSettings(IAutoStigmatorCenteringSettings source) : this()
    {
        CopyFrom(source);
    }

    /// <summary>
    /// settingFile is a manifest resource name in the assembly of this object's type, not a disk
    /// path; the stream is disposed when the constructor ends.
    /// </summary>
    public AutoStigmatorCenteringSettings(string settingFile) : this()
    {
        using Stream rs = GetType().Assembly.GetManifestResourceStream(settingFile);
        XElement xElement = XDocument.Load(rs).Root;
        ReadFromXML(xElement);
    }

    public AutoStigmatorCenteringSettings(XElement xElement) : this()
    {
        ReadFromXML(xElement);
    }

    [DisplayName("Type of Autofunction")]
    [Description("Type of autofunction.")]
    public AutoFunctionType Type => AutoFunctionType.StigmatorCentering;

    [DisplayName("Resolution")]
    [Description("Resolution to be used during auto stigmator centering.")]
    public IImageResolution Resolution { get; set; }

    [DisplayName("Dwell Time")]
    [Description("Dwell time to be used for auto stigmator centering.")]
    public double DwellTime { get; set; }

    [DisplayName("Number of Frames")]
    [Description("Number of frames used during auto stigmator centering.")]
    public int FrameCount { get; set; }

    [DisplayName("Line Integration")]
    [Description("Line integration used during auto stigmator centering.")]
    public int LineIntegration { get; set; }

    [DisplayName("Reduced Area Location")]
    [Description("Location of the reduced area used for auto stigmator centering.")]
    public IReducedAreaLocation ReducedAreaLocation { get; set; }

    /// <summary>
    /// Resolution is replaced with a new copy, while ReducedAreaLocation is updated in place
    /// through its own CopyFrom, so any holder of that same instance sees the change. When the
    /// source is of another type or null, nothing changes and the method returns false.
    /// </summary>
    public bool CopyFrom(ISettings source)
    {
        if (source is IAutoStigmatorCenteringSettings iSettings) {
            Resolution = new ImageResolution(iSettings.Resolution);
            DwellTime = iSettings.DwellTime;
            FrameCount = iSettings.FrameCount;
            LineIntegration = iSettings.LineIntegration;
            ReducedAreaLocation.CopyFrom(iSettings.ReducedAreaLocation);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Only an empty string selects the default name; unlike the local settings, null is not mapped
    /// to it.
    /// </summary>
    public XElement WriteToXML(string elementName)
    {
        XElement xStigmatorCenteringSettings = new XElement(elementName == "" ? "AutoStigmatorCenteringSettings" : elementName,
            new XAttribute("Version", "1"),
            Resolution.WriteToXML("Resolution"),
            new XElement("DwellTime",                DwellTime),
            new XElement("FrameCount",               FrameCount),
            new XElement("LineIntegration",          LineIntegration),
            ReducedAreaLocation.WriteToXML("ReducedAreaLocation")
        );

        return xStigmatorCenteringSettings;
    }

    /// <summary>
    /// A missing DwellTime or FrameCount element throws, while a missing LineIntegration element
    /// keeps the current value (1 by default).
    /// </summary>
    public void ReadFromXML(XElement xElement)
    {
        Resolution = new ImageResolution(xElement.Element("Resolution"));
        // DwellTime is read in the same invariant XML number format that WriteToXML writes, so the
        // value does not depend on the culture of the machine that reads it.
        DwellTime = (double)xElement.Element("DwellTime");
        FrameCount = int.Parse(xElement.Element("FrameCount").Value);
        if (xElement.Element("LineIntegration") != null)
        {
            LineIntegration = int.Parse(xElement.Element("LineIntegration").Value);
        }
        ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
    }
}

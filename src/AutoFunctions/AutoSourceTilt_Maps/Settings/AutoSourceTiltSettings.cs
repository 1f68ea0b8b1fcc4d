/*
 * Holds the scan parameters for auto source tilt: resolution, dwell time, contrast (Gain),
 * brightness (Offset) and MaxErrorPctSize. They can be filled from built-in defaults, an embedded
 * XML resource, an XElement or another IAutoSourceTiltSettings. ReadFromXML reads the same element
 * names that WriteToXML writes, so the XML round-trips.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.Settings
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Xml.Linq;

    using AutoFunctionLibrarySem.Infrastructure.Structures;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using AutoFunctionLibrarySem.Interfaces.Structures;
    using AutoFunctionLibrarySem.Interfaces.Types;

    public class AutoSourceTiltSettings : IAutoSourceTiltSettings
    {
        /// <summary>
        /// Always SourceTilt and read-only, so neither CopyFrom nor the XML touches it.
        /// </summary>
        [DisplayName("Type of Autofunction")]
        [Description("Type of autofunction.")]
        public AutoFunctionType Type
        {
            get
            {
                return AutoFunctionType.SourceTilt;
            }
        }

        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto source tilt.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto source tilt.")]
        public double DwellTime { get; set; }

        [DisplayName("Contrast")]
        [Description("Combination of contrast and brightness should be set so that clear spot is visible with chosen scanning conditions in crossover mode.")]
        public double Gain { get; set; }
        [DisplayName("Brightness")]
        [Description("Combination of contrast and brightness should be set so that clear spot is visible with chosen scanning conditions in crossover mode.")]
        public double Offset { get; set; }

        public double MaxErrorPctSize { get; set; }

        /// <summary>
        /// 768×512 at 8 bits, 0.3 µs dwell, gain 100, offset 41, MaxErrorPctSize 0.05.
        /// </summary>
        public AutoSourceTiltSettings()
        {
            Resolution = new ImageResolution(768, 512, 8);
            DwellTime = 0.3e-6;
            Gain = 100.0;
            Offset = 41.0;
            MaxErrorPctSize = 0.05;
        }

        /// <summary>
        /// Chaining to this() loads the defaults first, so elements that ReadFromXML treats as
        /// optional keep those defaults when absent.
        /// </summary>
        public AutoSourceTiltSettings(string settingFile)
            : this()
        {
            using (var stream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement elem = XDocument.Load(stream).Root;
                ReadFromXML(elem);
            }
        }

        /// <summary>
        /// Defaults first, as in the resource constructor.
        /// </summary>
        public AutoSourceTiltSettings(XElement xElement)
            : this()
        {
            ReadFromXML(xElement);
        }

        public AutoSourceTiltSettings(IAutoSourceTiltSettings source)
        {
            CopyFrom(source);
        }


        /// <summary>
        /// A new ImageResolution is built from the source's, so the two objects do not share it. A
        /// source of another settings type returns false and changes nothing.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            IAutoSourceTiltSettings sourceTiltSettings = source as IAutoSourceTiltSettings;

            if (sourceTiltSettings != null)
            {
                Resolution = new Infrastructure.Structures.ImageResolution(sourceTiltSettings.Resolution);
                DwellTime = sourceTiltSettings.DwellTime;
                Gain = sourceTiltSettings.Gain;
                Offset = sourceTiltSettings.Offset;
                MaxErrorPctSize = sourceTiltSettings.MaxErrorPctSize;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An empty name falls back to "AutoSourceTiltSettings". ReadFromXML does not check the
        /// Version attribute.
        /// </summary>
        public XElement WriteToXML(string elementName)
        {
            return new XElement(elementName == "" ? "AutoSourceTiltSettings" : elementName,
                new XAttribute("Version", "2"),
                Resolution.WriteToXML("Resolution"),
                new XElement("DwellTime", DwellTime),
                new XElement("Gain", Gain),
                new XElement("Offset", Offset),
                new XElement("MaxErrorPctSize", MaxErrorPctSize));
        }

        /// <summary>
        /// Resolution and DwellTime must be present. Gain, Offset and MaxErrorPctSize are optional,
        /// and a missing one keeps its current value.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            Resolution = new Infrastructure.Structures.ImageResolution(xElement.Element("Resolution"));
            // Double.Parse uses the invariant culture, which matches how the value was written.
            DwellTime = Double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            if (xElement.Element("Gain") != null)
            {
                Gain = Double.Parse(xElement.Element("Gain").Value, CultureInfo.InvariantCulture);
            }
            if (xElement.Element("Offset") != null)
            {
                Offset = Double.Parse(xElement.Element("Offset").Value, CultureInfo.InvariantCulture);
            }
            if (xElement.Element("MaxErrorPctSize") != null)
            {
                MaxErrorPctSize = Double.Parse(xElement.Element("MaxErrorPctSize").Value, CultureInfo.InvariantCulture);
            }
        }

    }
}

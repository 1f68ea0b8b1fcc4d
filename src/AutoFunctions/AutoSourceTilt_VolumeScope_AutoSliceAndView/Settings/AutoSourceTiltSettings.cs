using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope_AutoSliceAndView.Settings
{
    /// <summary>
    /// Settings of source tilt parameters.
    /// </summary>
    public class AutoSourceTiltSettings : IAutoSourceTiltSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSourceTiltSettings"/> class.
        /// </summary>
        public AutoSourceTiltSettings()
        {
            // These are the defaults; the XML constructors apply them first and then overwrite
            // them with whatever the XML supplies.
            Resolution = new ImageResolution(768, 512, 8);
            DwellTime = 0.0000003;
            Gain = 100;
            Offset = 41;
            MaxErrorPctSize = 0.05;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSourceTiltSettings"/> class.
        /// </summary>
        public AutoSourceTiltSettings(string settingFile)
            : this()
        {
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement xElement = XDocument.Load(stream).Root;

                ReadFromXML(xElement);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSourceTiltSettings"/> class.
        /// </summary>
        /// <param name="xElement">Settings in XML element.</param>
        public AutoSourceTiltSettings(XElement xElement)
            : this()
        {
            this.ReadFromXML(xElement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSourceTiltSettings"/> class.
        /// </summary>
        /// <param name="source">Source map of parameters.</param>
        public AutoSourceTiltSettings(IAutoSourceTiltSettings source)
        {
            // This constructor skips the defaults; if source is not an IAutoSourceTiltSettings,
            // the properties stay unset and Resolution is null.
            this.CopyFrom(source);
        }

        /// <summary>
        /// Copies settings from another <see cref="ISettings"/> 
        /// implementation.
        /// </summary>
        /// <param name="source">Other settings to copy settings from.</param>
        /// <returns>
        /// True if the settings were copied, otherwise false.
        /// </returns>
        public bool CopyFrom(ISettings source)
        {
            IAutoSourceTiltSettings newSource = source as IAutoSourceTiltSettings;
            if (newSource != null)
            {
                // The resolution is copied into a new object, so the two settings instances do not
                // share it.
                this.Resolution = new ImageResolution(newSource.Resolution);
                this.DwellTime = newSource.DwellTime;
                this.Gain = newSource.Gain;
                this.Offset = newSource.Offset;
                this.MaxErrorPctSize = newSource.MaxErrorPctSize;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Writes these settings into XML element.
        /// </summary>
        /// <param name="elementName">Name of new created XML element.</param>
        /// <returns>
        /// This settings saved into XML element.
        /// </returns>
        public XElement WriteToXML(string elementName)
        {
            // An empty element name falls back to "AutoSourceTiltSettings". This version writes
            // Version "2", but ReadFromXML never checks it.
            return new XElement(elementName == "" ? "AutoSourceTiltSettings" : elementName,
                                new XAttribute("Version", "2"),
                                Resolution.WriteToXML("Resolution"),
                                new XElement("DwellTime", DwellTime),
                                new XElement("Gain", Gain),
                                new XElement("Offset", Offset),
                                new XElement("MaxErrorPctSize", MaxErrorPctSize)
                                );
        }

        /// <summary>
        /// Read settings from specified XMl element.
        /// </summary>
        /// <param name="xElement">Settings stored in XML element to be read.</param>
        public void ReadFromXML(XElement xElement)
        {
            // Resolution and DwellTime are required, so a missing element throws here. Gain,
            // Offset and MaxErrorPctSize are optional and keep their defaults when absent.
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            // Values are parsed with the invariant culture, matching how WriteToXML stores them.
            DwellTime = Double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            if(xElement.Element("Gain") != null)
                Gain = Double.Parse(xElement.Element("Gain").Value, CultureInfo.InvariantCulture);

            if(xElement.Element("Offset") != null)
                Offset = Double.Parse(xElement.Element("Offset").Value, CultureInfo.InvariantCulture);

            if(xElement.Element("MaxErrorPctSize") != null)
                MaxErrorPctSize = Double.Parse(xElement.Element("MaxErrorPctSize").Value, CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Gets type of the auto function for which are these settings.
        /// </summary>
        [DisplayName("Type of autofunction")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type { get { return AutoFunctionType.SourceTilt; } }

        /// <summary>
        /// Gets / sets this resolution setting.
        /// </summary>
        /// <value>
        /// This resolution setting.
        /// </value>
        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto source tilt.")]
        public IImageResolution Resolution { get; set; }

        /// <summary>
        /// Gets / sets dwell time setting.
        /// </summary>
        /// <value>
        /// Dwell time setting.
        /// </value>
        [DisplayName("Dwell time")]
        [Description("Dwell time to be used for auto source tilt.")]
        public double DwellTime { get; set; }

        /// <summary>
        /// Gets / sets gain setting.
        /// </summary>
        /// <value>
        /// Gain setting.
        /// </value>
        [DisplayName("Contrast")]
        [Description("Combination of contrast and brightness should be set so that clear spot is visible with chosen scanning conditions in crossover mode.")]
        public double Gain { get; set; }

        /// <summary>
        /// Gets / sets offset setting.
        /// </summary>
        /// <value>
        /// Offset setting.
        /// </value>
        [DisplayName("Brightness")]
        [Description("Combination of contrast and brightness should be set so that clear spot is visible with chosen scanning conditions in crossover mode.")]
        public double Offset { get; set; }

        /// <summary>
        /// Gets / sets MaxErrorPctSize settings
        /// </summary>
        public double MaxErrorPctSize { get; set; }
    }
}

using System;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_VolumeScope.Settings
{
    /// <summary>
    /// Defines the settings used during auto stigmator centering.
    /// </summary>
    public class AutoStigmatorCenteringSettings : AutoFunctionLibrarySem.Interfaces.Settings.IAutoStigmatorCenteringSettings
    {
        #region Properties
        /// <summary>
        /// Gets the type of auto function.
        /// </summary>
        [
        DisplayName("Type of Auto Function")
        ,Description("Type of auto function.")
        ]
        public AutoFunctionType Type
        {
            get
            {
                return AutoFunctionType.StigmatorCentering;
            }
        }

        /// <summary>
        /// Gets or sets the resolution to be used during auto stigmator centering.
        /// </summary>
        [
        DisplayName("Resolution")
        ,Description("Resolution to be used during auto stigmator centering.")
        ]
        public IImageResolution Resolution { get; set; }

        /// <summary>
        /// Gets or sets dwell time to be used for auto stigmator centering.
        /// </summary>
        [
        DisplayName("Dwell Time")
        ,Description("Dwell time to be used for auto stigmator centering.")
        ]
        public double DwellTime { get; set; }

        /// <summary>
        /// Gets or sets number of frames used during auto stigmator centering.
        /// </summary>
        [
        DisplayName("Number of Frames")
        ,Description("Number of frames used during auto stigmator centering.")
        ]
        public Int32 FrameCount { get; set; }

        /// <summary>
        /// Gets or sets the line integration used during auto stigmator centering.
        /// </summary>
        [
        DisplayName("Line Integration")
        , Description("Line integration used during auto stigmator centering.")
        ]
        public int LineIntegration { get; set; }

        /// <summary>
        /// Gets or sets the location of the reduced area used for auto stigmator centering.
        /// </summary>
        [
        DisplayName("Reduced Area Location")
        ,Description("Location of the reduced area used for auto stigmator centering.")
        ]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Creates an instance of the class with default values.
        /// </summary>
        public AutoStigmatorCenteringSettings()
        {
            // Defaults used whenever a constructor or ReadFromXML leaves a value unset;
            // LineIntegration in particular keeps 1 if the XML lacks it.
            this.Resolution = new ImageResolution(1024, 884, 8);
            this.DwellTime = 3e-6;
            this.FrameCount = 1;
            this.LineIntegration = 1;
            this.ReducedAreaLocation = new ReducedAreaLocation(0, 0, 0.250, 0.29);
        }

        /// <summary>
        /// Creates an instance of the class as a copy of the given settings.
        /// </summary>
        public AutoStigmatorCenteringSettings(IAutoStigmatorCenteringSettings source)
            : this()
        {
            // Calling this() first means ReducedAreaLocation already exists, which CopyFrom needs
            // because it copies into that object rather than replacing it.
            this.CopyFrom(source);
        }

        /// <summary>
        /// Creates an instance of the class from the given embedded settings resource.
        /// </summary>
        public AutoStigmatorCenteringSettings(string settingFile)
            : this()
        {
            // settingFile must be the full manifest resource name in this class's assembly.
            using (Stream s = this.GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement xmlSettings = XDocument.Load(s).Root;
                this.ReadFromXML(xmlSettings);
            }
        }

        /// <summary>
        /// Creates an instance of the class based on the given xml element.
        /// </summary>
        public AutoStigmatorCenteringSettings(XElement xElement)
            : this()
        {
            this.ReadFromXML(xElement);
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Copies the properties of the given source into this instance when the source type is an identical interface.
        /// </summary>
        public Boolean CopyFrom(ISettings source)
        {
            // Any other settings type is ignored and false is returned, leaving this instance
            // unchanged.
            IAutoStigmatorCenteringSettings settings = source as IAutoStigmatorCenteringSettings;
            if (settings != null)
            {
                // Resolution is rebuilt from the source, so later changes to the source's
                // resolution object do not reach this instance.
                this.Resolution = new ImageResolution(settings.Resolution);
                this.DwellTime = settings.DwellTime;
                this.FrameCount = settings.FrameCount;
                this.LineIntegration = settings.LineIntegration;
                this.ReducedAreaLocation.CopyFrom(settings.ReducedAreaLocation);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the properties to an XmlTextElement.
        /// </summary>
        public XElement WriteToXML(string elementName)
        {
            // An empty name falls back to the default element name. The Version attribute is
            // written but ReadFromXML does not check it.
            return new XElement(elementName == "" ? "AutoStigmatorCenteringSettings" : elementName,
                new XAttribute("Version", 1),
                this.Resolution.WriteToXML("Resolution"),
                new XElement("DwellTime", this.DwellTime),
                new XElement("FrameCount", this.FrameCount),
                new XElement("LineIntegration", this.LineIntegration),
                this.ReducedAreaLocation.WriteToXML("ReducedAreaLocation"));
        }

        /// <summary>
        /// Reads the properties from an XmlTextElement.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            this.Resolution = new ImageResolution(xElement.Element("Resolution"));
            // DwellTime is read with the invariant culture to match the culture-independent text
            // that XElement writes for doubles. FrameCount and LineIntegration use the current
            // culture.
            this.DwellTime = Double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            this.FrameCount = Int32.Parse(xElement.Element("FrameCount").Value);
            // LineIntegration is optional, so XML without that element still loads and keeps the
            // default of 1. The other elements are required, and a missing one throws.
            if (xElement.Element("LineIntegration") != null)
            {
                this.LineIntegration = Int32.Parse(xElement.Element("LineIntegration").Value);
            }
            this.ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
        }
        #endregion Methods
    }
}

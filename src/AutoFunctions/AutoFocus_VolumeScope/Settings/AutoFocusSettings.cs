using System;
using System.Xml.Linq;
using Fei.Common.Metadata;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Globalization;
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Settings
{
    /// <summary>
    /// Parameters for the <see cref="AutoFocusSettings"/> auto function.
    /// </summary>
    public class AutoFocusSettings:IAutoFocusSettings
    {
        /// <summary>
        /// Type of Auto Function.
        /// </summary>
        [DisplayName("Type of Auto Function")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type
        {
            // Fixed: this settings type always describes a focus function.
            get { return AutoFunctionType.Focus; }
        }
        /// <summary>
        /// Specifies the location of reduced area used for auto focus.
        /// </summary>
        [DisplayName("Reduced Area Location")]
        [Description("Location of the reduced area used for auto focus.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }
        /// <summary>
        /// Dwell time for the auto focus.
        /// </summary>
        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto focus.")]
        public double DwellTime { get; set; }
        /// <summary>
        /// Number of frames used during auto focus.
        /// </summary>
        [DisplayName("Number of Frames")]
        [Description("Number of frames used during auto focus.")]
        public int FrameCount { get; set; }
        /// <summary>
        /// Line Integration used during auto focus.
        /// </summary>
        [DisplayName("Line Integration")]
        [Description("Line integration used during auto focus.")]
        public int LineIntegration { get; set; }
        /// <summary>
        /// Resolution to be used during auto focus.
        /// </summary>
        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto focus.")]
        public IImageResolution Resolution { get; set; }
        /// <summary>
        /// Absolute HFW to be used for auto focus.
        /// </summary>
        [DisplayName("Absolute HFW")]
        [Description("HFW to be used for auto focus.")]
        public double? HFW { get; set; }
        /// <summary>
        /// Relative HFW to be used for auto focus.
        /// </summary>
        [DisplayName("Relative HFW")]
        [Description("A multiple of the current HFW to be used for auto focus. For this option to take effect, Absolute HFW must be set to 0.")]
        public double HFWFactor { get; set; }
        /// <summary>
        /// Default WD step to be used for auto focus.
        /// </summary>
        [DisplayName("WD Step")]
        [Description("Initial step used by the algorithm while searching for the optimal focus.")]
        public double WDStep { get; set; }
        /// <summary>
        /// When set to true, then position for this function is randomized each time.
        /// </summary>
        [DisplayName("Random Position")]
        [Description("Indicates whether random position should be used every time when executed.")]
        public bool IsPositionRandom { get; set; }
        /// <summary>
        /// Absolute Scan Rotation used during auto focus.
        /// </summary>
        [DisplayName("Scan Rotation")]
        [Description("Scan rotation to be used during auto focus.")]
        public double? ScanRotation { get; set; }
        /// <summary>
        /// Automatic Scan Rotation 90Degs during auto focus. When set to true, then the scan rotation is changed during auto Focus.  
        /// </summary>
        [DisplayName("Auto scan rotation 90°")]
        [Description("Whether automatic scan rotation 90° should be used during auto focus. Rotation is performed every time when executed.")]
        public bool AutoScanRotation90Degs { get; set; }
        /// <summary>
        /// BeamType value.
        /// </summary>
        [DisplayName("Beam Type")]
        [Description("Beam Type")]
        public BeamType BeamType { get; set; }
        /// <summary>
        /// Constructs <see cref="AutoFocusSettings"/> with default settings.
        /// </summary>
        public AutoFocusSettings()
            : base()
        {
            // Defaults. The XML and copy constructors start from these, so anything they do not
            // set keeps these values.
            ReducedAreaLocation = new ReducedAreaLocation(0, 0, 1, .01);
            DwellTime = 5e-6;
            FrameCount = 1;
            LineIntegration = 1;
            Resolution = new ImageResolution(1024, 884, 8);
            HFW = null;
            HFWFactor = 1;
            WDStep = 1e-6;
            IsPositionRandom = false;
            ScanRotation = null;
            AutoScanRotation90Degs = false;
            BeamType = BeamType.Electron;
        }

        /// <summary>
        /// Constructs <see cref="AutoFocusSettings"/> settings as reading it from xml.
        /// </summary>
        /// <param name="xElement">XML settings.</param>
        public AutoFocusSettings(XElement xElement)
            : this()
        {
            // Optional elements absent from the XML keep the defaults set by this().
            ReadFromXML(xElement);

        }

        /// <summary>
        /// Constructs <see cref="AutoFocusSettings"/> settings as reading it from an embedded resource.
        /// </summary>
        /// <param name="settingFile">XML settings.</param>
        public AutoFocusSettings(string settingFile)
            : this()
        {
            // settingFile is a manifest resource name in this class's assembly. An unknown name
            // yields a null stream, and Load then throws.
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XDocument xmlDoc = XDocument.Load(stream);
                XElement xElement = xmlDoc.Root;
                ReadFromXML(xElement);
            }
        }

        /// <summary>
        /// Constructs <see cref="AutoFocusSettings"/> settings from given settings.
        /// </summary>
        /// <param name="source">Settings to copy settings from.</param>
        public AutoFocusSettings(IAutoFocusSettings source)
            : this()
        {
            // A null or non-matching source leaves the defaults untouched, because CopyFrom
            // returns false.
            CopyFrom(source);
        }

        #region ISettings
        /// <summary>
        /// Copy settings from source settings. The call fails if the given source settings do not represent type <see cref="IAutoFocusSettings"/>.
        /// </summary>
        /// <param name="source">Source settings</param>
        /// <returns>true if succeeded</returns>
        public bool CopyFrom(ISettings source)
        {
            // Anything that is not IAutoFocusSettings is rejected with false, and nothing is
            // changed.
            IAutoFocusSettings src = source as IAutoFocusSettings;
            if (src!=null)
            {
                // ReducedAreaLocation is copied into the existing instance, whereas Resolution
                // gets a new instance, so this object never shares its Resolution with the source.
                ReducedAreaLocation.CopyFrom(src.ReducedAreaLocation);
                DwellTime = src.DwellTime;
                FrameCount = src.FrameCount;
                LineIntegration = src.LineIntegration;
                Resolution = new ImageResolution(src.Resolution);
                HFW = src.HFW;
                HFWFactor = src.HFWFactor;
                WDStep = src.WDStep;
                IsPositionRandom = src.IsPositionRandom;
                ScanRotation = src.ScanRotation;
                AutoScanRotation90Degs = src.AutoScanRotation90Degs;
                BeamType = src.BeamType;
                return true;
            }
            return false;
        }
        #endregion
        #region IXmlSettings

        /// <summary>
        /// Serializes these settings into XML.
        /// </summary>
        /// <returns>XML settings</returns>
        public XElement WriteToXML(string name = "")
        {
            // An empty name falls back to the element name "AutoFocusSettings". The Version
            // attribute is written, but ReadFromXML does not check it.
            XElement xmlSettings = new XElement(name == ""?"AutoFocusSettings":name,
                new XAttribute("Version", "1"),
                ReducedAreaLocation.WriteToXML("ReducedAreaLocation"),
                new XElement("DwellTime", DwellTime),
                new XElement("FrameCount", FrameCount),
                new XElement("LineIntegration", LineIntegration),
                Resolution.WriteToXML("Resolution"),
                new XElement("HFWFactor", HFWFactor),
                new XElement("WDStep", WDStep),
                new XElement("IsPositionRandom", IsPositionRandom),
                new XElement("AutoScanRotation90Degs", AutoScanRotation90Degs),
                new XElement("BeamType", BeamType));

            // HFW and ScanRotation are written only when set, so an absent element stands for
            // null.
            if (HFW != null)
            {
                xmlSettings.Add(new XElement("HFW", HFW));
            }
            if (ScanRotation != null)
            {
                xmlSettings.Add(new XElement("ScanRotation", ScanRotation));
            }
            
            return xmlSettings;
        }

        /// <summary>
        /// Deserializes these settings from XML.
        /// </summary>
        /// <param name="xElement">XML settings</param>
        public void ReadFromXML(XElement xElement)
        {
            // Unlike CopyFrom, this replaces the ReducedAreaLocation instance rather than copying
            // into it.
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            // DwellTime, FrameCount, IsPositionRandom and AutoScanRotation90Degs are required. A
            // missing element makes .Value throw NullReferenceException.
            DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = int.Parse(xElement.Element("FrameCount").Value);
            // LineIntegration, HFWFactor and WDStep are optional and keep their current values
            // when absent.
            XElement lineIntegration = xElement.Element("LineIntegration");
            if (lineIntegration!=null)
            {
                LineIntegration = int.Parse(lineIntegration.Value);
            }
            Resolution = new ImageResolution( xElement.Element("Resolution"));
            HFW = Utils.ReadNullableFromXML<double?>(xElement,"HFW");
            XElement hfwFactor = xElement.Element("HFWFactor");
            if (hfwFactor != null)
            {
                HFWFactor = double.Parse(hfwFactor.Value, CultureInfo.InvariantCulture);
            }
            XElement wdStep = xElement.Element("WDStep");
            if (wdStep!=null)
            {
                WDStep = double.Parse(wdStep.Value, CultureInfo.InvariantCulture);
            }
            IsPositionRandom = bool.Parse(xElement.Element("IsPositionRandom").Value);
            ScanRotation = Utils.ReadNullableFromXML<double?>(xElement, "ScanRotation");
            AutoScanRotation90Degs = bool.Parse(xElement.Element("AutoScanRotation90Degs").Value);
            // Electron is passed as the fallback value for a missing BeamType.
            BeamType = Utils.ReadEnumFromXML<BeamType>(xElement, "BeamType", BeamType.Electron);
        }
        #endregion
    }
}

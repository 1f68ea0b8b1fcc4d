/*
 * Holds the parameters of an autofocus run and converts them to and from XML. The parameterless
 * constructor sets every default. Each other constructor chains to it before overlaying values
 * from an XML element, an embedded resource or another IAutoFocusSettings, so anything the source
 * lacks keeps its default. WriteToXML emits the elements ReadFromXML reads, and it writes HFW and
 * ScanRotation only when they hold a value. The DisplayName and Description attributes supply the
 * labels and help text shown where these properties are displayed.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Settings
{
    #region Using

    using AutoFunctionLibrarySem.Infrastructure.Structures;
    using AutoFunctionLibrarySem.Infrastructure.Utilities;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using AutoFunctionLibrarySem.Interfaces.Structures;
    using Fei.Common.Metadata;
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Xml.Linq;

    #endregion

    public class AutoFocusSettings : IAutoFocusSettings
    {
        /// <summary>
        /// Fixed to Focus; it has no setter and is neither written to nor read from XML.
        /// </summary>
        [DisplayName("Type of Autofunction")]
        [Description("Type of autofunction.")]
        public AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType Type { get { return AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.Focus; } }

        [DisplayName("Reduced Area Location")]
        [Description("Location of the reduced area used for auto focus.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto focus.")]
        public double DwellTime { get; set; }

        [DisplayName("Number of Frames")]
        [Description("Number of frames used during auto focus.")]
        public int FrameCount { get; set; }

        [DisplayName("Line Integration")]
        [Description("Line integration used during auto focus.")]
        public int LineIntegration { get; set; }

        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto focus.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Absolute HFW")]
        [Description("HFW to be used for auto focus.")]
        public Double? HFW { get; set; }

        [DisplayName("Relative HFW")]
        [Description("A multiple of the current HFW to be used for auto focus. For this option to take effect, Absolute HFW must be set to 0.")]
        public Double HFWFactor { get; set; }

        [DisplayName("WD Step")]
        [Description("Initial step used by the algorithm while searching for the optimal focus.")]
        public double WDStep { get; set; }

        [DisplayName("Random Position")]
        [Description("Indicates whether random position should be used every time when executed.")]
        public bool IsPositionRandom { get; set; }

        [DisplayName("Scan Rotation")]
        [Description("Scan rotation to be used during auto focus.")]
        public double? ScanRotation { get; set; }

        [DisplayName("Auto scan rotation 90°")]
        [Description("Whether automatic scan rotation 90° should be used during auto focus. Rotation is performed every time when executed.")]
        public bool AutoScanRotation90Degs { get; set; }

        [DisplayName("Beam Type")]
        [Description("Beam Type")]
        public BeamType BeamType { get; set; }

        public AutoFocusSettings()
        {
            // This object is later filled in place by CopyFrom rather than replaced, so it must
            // exist before CopyFrom runs.
            ReducedAreaLocation = new ReducedAreaLocation(0, 0, 1, 0.01);
            DwellTime = 5e-6;
            FrameCount = 1;
            LineIntegration = 1;
            Resolution = new ImageResolution(1024, 884, 8);
            // A null HFW or ScanRotation means no value is set, and WriteToXML then omits that
            // element.
            HFW = null;
            HFWFactor = 1;
            WDStep = 1e-6;
            IsPositionRandom = false;
            ScanRotation = null;
            AutoScanRotation90Degs = false;
            BeamType = BeamType.Electron;
        }

        public AutoFocusSettings(XElement xElement)
            : this()
        {
            ReadFromXML(xElement);
        }

        /// <summary>
        /// settingFile is a manifest resource name, not a path on disk. Unlike the creator's
        /// loader, this constructor catches nothing, so a missing resource or malformed XML raises
        /// an exception to the caller.
        /// </summary>
        public AutoFocusSettings(string settingFile)
            : this()
        {
            using (Stream embeddedStream = this.GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                var doc = XDocument.Load(embeddedStream);
                XElement settings = doc.Root;

                ReadFromXML(settings);
            }
        }

        public AutoFocusSettings(IAutoFocusSettings source)
            : this()
        {
            this.CopyFrom(source);
        }

        /// <summary>
        /// Returns false and changes nothing when source is null or not an IAutoFocusSettings,
        /// since the as cast yields null in both cases. Otherwise it overwrites every settable
        /// property and returns true.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            IAutoFocusSettings IAutoFocusSetting = source as IAutoFocusSettings;
            if (IAutoFocusSetting != null)
            {
                // ReducedAreaLocation is copied into the existing object, while Resolution is
                // replaced by a new ImageResolution built from the source's.
                this.ReducedAreaLocation.CopyFrom(IAutoFocusSetting.ReducedAreaLocation);
                this.DwellTime = IAutoFocusSetting.DwellTime;
                this.FrameCount = IAutoFocusSetting.FrameCount;
                this.LineIntegration = IAutoFocusSetting.LineIntegration;
                this.Resolution = new ImageResolution(IAutoFocusSetting.Resolution);
                this.HFW = IAutoFocusSetting.HFW;
                this.HFWFactor = IAutoFocusSetting.HFWFactor;
                this.WDStep = IAutoFocusSetting.WDStep;
                this.IsPositionRandom = IAutoFocusSetting.IsPositionRandom;
                this.ScanRotation = IAutoFocusSetting.ScanRotation;
                this.AutoScanRotation90Degs = IAutoFocusSetting.AutoScanRotation90Degs;
                this.BeamType = IAutoFocusSetting.BeamType;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty name gives the root element the name AutoFocusSettings. The Version attribute
        /// is always 1, and ReadFromXML does not check it.
        /// </summary>
        public XElement WriteToXML(string name = "")
        {
            XElement element = new XElement(name == "" ? "AutoFocusSettings" : name,
                new XAttribute("Version", "1"), // to allow easy future changes
                ReducedAreaLocation.WriteToXML("ReducedAreaLocation"),
                new XElement("DwellTime", DwellTime),
                new XElement("FrameCount", FrameCount),
                new XElement("LineIntegration", LineIntegration),
                Resolution.WriteToXML("Resolution"),
                new XElement("HFWFactor", HFWFactor),
                new XElement("WDStep", WDStep),
                new XElement("IsPositionRandom", IsPositionRandom),
                new XElement("AutoScanRotation90Degs", AutoScanRotation90Degs),
                new XElement("BeamType", BeamType)
                );

            // These elements are appended after the fixed ones and only when set, so a null value
            // is written as an absent element.
            if (HFW.HasValue)
            {
                element.Add(new XElement("HFW", HFW));
            }

            if (ScanRotation.HasValue)
            {
                element.Add(new XElement("ScanRotation", ScanRotation));
            }

            return element;
        }


        /// <summary>
        /// DwellTime, FrameCount, IsPositionRandom and AutoScanRotation90Degs must be present,
        /// because Element returns null for a missing child and reading its Value then throws.
        /// LineIntegration, HFWFactor and WDStep are optional. When they are missing, they keep
        /// their current values, which are the constructor defaults when this is called from a
        /// constructor.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            XElement xValue;

            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));

            // Doubles are parsed with the invariant culture, so a value such as 5E-06 written by
            // WriteToXML reads back the same under any machine locale.
            DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = int.Parse(xElement.Element("FrameCount").Value);

            XElement XLineIntegration = xElement.Element("LineIntegration");
            if (XLineIntegration != null)
                LineIntegration = int.Parse(XLineIntegration.Value);

            Resolution = new ImageResolution(xElement.Element("Resolution"));

            HFW = xElement.ReadNullableFromXML<Double?>("HFW");

            xValue = xElement.Element("HFWFactor");
            if (xValue != null)
            {
                HFWFactor = double.Parse(xValue.Value, CultureInfo.InvariantCulture);
            }

            xValue = xElement.Element("WDStep");
            if (xValue != null)
            {
                WDStep = double.Parse(xValue.Value, CultureInfo.InvariantCulture);
            }

            IsPositionRandom = bool.Parse(xElement.Element("IsPositionRandom").Value);
            ScanRotation = xElement.ReadNullableFromXML<Double?>("ScanRotation");
            AutoScanRotation90Degs = bool.Parse(xElement.Element("AutoScanRotation90Degs").Value);

            // Electron is passed as the enum helper's default, matching the constructor's default.
            BeamType = xElement.ReadEnumFromXML<BeamType>("BeamType", BeamType.Electron);
        }
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings
{
    using System;
    using System.IO;
    using System.ComponentModel;
    using System.Globalization;
    using System.Xml.Linq;
    using System.Reflection;

    using Fei.Common.Metadata;

    using AutoFunctionLibrarySem.Infrastructure.Utilities;
    using AutoFunctionLibrarySem.Infrastructure.Structures;

    using AutoFunctionLibrarySem.Interfaces;
    using AutoFunctionLibrarySem.Interfaces.Types;
    using AutoFunctionLibrarySem.Interfaces.Settings;
    using AutoFunctionLibrarySem.Interfaces.Structures;


    /// <summary>
    /// Auto Stigmator settings
    /// </summary>
    public class AutoStigmatorSettings : IAutoStigmatorSettings
    {
        /// <summary>
        /// Type of auto stigmator function.
        /// </summary>
        [DisplayName("Type of Auto Function")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type => AutoFunctionType.Stigmator;

        /// <summary>
        /// Resolution to be used during auto function.
        /// </summary>
        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto stigmator.")]
        public IImageResolution Resolution { get; set; }

        /// <summary>
        /// Dwell time to be used for auto stigmator.
        /// </summary>
        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto stigmator.")]
        public double DwellTime { get; set; }

        /// <summary>
        /// Number of frames used during auto stigmator.
        /// </summary>
        [DisplayName("Number of Frames")]
        [Description("Number of frames used during auto stigmator.")]
        public int FrameCount { get; set; }

        /// <summary>
        /// Line integration used during auto stigmator.
        /// </summary>
        [DisplayName("Line Integration")]
        [Description("Line integration used during auto stigmator.")]
        public int LineIntegration { get; set; }

        /// <summary>
        /// Location of the reduced area used for auto stigmator.
        /// </summary>
        [DisplayName("Reduced Area Location")]
        [Description("Location of the reduced area used for auto stigmator.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        /// <summary>
        /// HFW to be used for auto stigmator.
        /// </summary>
        [DisplayName("HFW")]
        [Description("HFW to be used for auto stigmator.")]
        public double? HFW { get; set; }

        /// <summary>
        /// Position of the reduced area is chosen randomly every time when executed.
        /// </summary>
        [DisplayName("Random Position")]
        [Description("Position of the reduced area is chosen randomly every time when executed.")]
        public bool IsPositionRandom { get; set; }

        /// <summary>
        /// Scan rotation to be used during auto stigmator.
        /// </summary>
        [DisplayName("Scan Rotation")]
        [Description("Scan rotation to be used during auto stigmator.")]
        public double? ScanRotation { get; set; }

        /// <summary>
        /// Whether automatic scan rotation 90° should be used during auto stigmator. Rotation is performed every time when executed.
        /// </summary>
        [DisplayName("Auto scan rotation 90°")]
        [Description("Whether automatic scan rotation 90° should be used during auto stigmator. Rotation is performed every time when executed.")]
        public bool AutoScanRotation90Degs { get; set; }

        /// <summary>
        /// If activated, the auto stigmator starts from a zero value. Otherwise, it starts from the actual stigmator value.
        /// </summary>
        [DisplayName("Start from Zero")]
        [Description("If activated, the auto stigmator starts from a zero value. Otherwise, it starts from the actual stigmator value.")]
        public bool StartFromCenter { get; set; }

        /// <summary>
        /// How many times will be the tuning process repeated. If the image is heavily astigmatic, increase the value.
        /// </summary>
        [DisplayName("Iterations")]
        [Description("How many times will be the tuning process repeated. If the image is heavily astigmatic, increase the value.")]
        public int RepeatCount { get; set; }

        /// <summary>
        /// In each iteration, the stigmation step is decreased by this multiplier.
        /// </summary>
        [DisplayName("Stigmation Step Multiplier")]
        [Description("In each iteration, the stigmation step is decreased by this multiplier.")]
        public double RepeatStepLoweringCoefficient { get; set; }

        /// <summary>
        /// Initial step used by the algorithm while searching for the optimal stigmation value.
        /// If the stigmator is far from the optimum, increase the value to achieve faster convergence.
        /// Decrease the value to produce more exact results if the stigmator is already close to the optimum.
        /// </summary>
        /// <remarks>
        /// This value is very specific to the software version, it is not directly mapped to microscope stigmation values.
        /// </remarks>
        [DisplayName("Initial Stigmation Step")]
        [Description(@"Initial step used by the algorithm while searching for the optimal stigmation value. If the stigmator is far from the optimum, increase the value to achieve faster convergence. Decrease the value to produce more exact results if the stigmator is already close to the optimum.")]
        public double StigmationStep { get; set; }

        /// <summary>
        /// Beam type used to perform the auto stigmator.
        /// </summary>
        [DisplayName("Beam Type")]
        [Description("Beam type used to perform the auto stigmator.")]
        public BeamType BeamType { get; set; }

        /// <summary>
        /// By deactivating this options, the XT platform stigmator will be simulated (it will change scan rotation).
        /// </summary>
        [DisplayName("Keep Scan Rotation")]
        [Description("By deactivating this options, the XT platform stigmator will be simulated (it will change scan rotation).")]
        public bool KeepScanrotation { get; set; }

        /// <summary>
        /// The default values when the automatically stigmator starts.
        /// </summary>
        public AutoStigmatorSettings()
        {
            // Defaults used for any element that ReadFromXML treats as optional.
            this.Resolution = new ImageResolution(1024, 884, 8);
            this.DwellTime = 5e-6;
            this.FrameCount = 1;
            this.LineIntegration = 1;
            this.ReducedAreaLocation = new ReducedAreaLocation(0, 0, 0.25, 0.29);
            this.HFW = null;
            this.BeamType = BeamType.Electron;
            this.IsPositionRandom = false;
            this.ScanRotation = null;
            this.AutoScanRotation90Degs = false;
            this.StartFromCenter = true;
            this.RepeatCount = 2;
            this.RepeatStepLoweringCoefficient = 0.75;
            this.StigmationStep = 4.0e-4;
            this.KeepScanrotation = true;
        }

        /// <summary>
        /// The values obtained from XML element when the automatically stigmator starts.
        /// </summary>
        /// <param name="xElement">XML element.</param>
        public AutoStigmatorSettings(XElement xElement) : this() => ReadFromXML(xElement);

        /// <summary>
        /// The values obtained from file when the automatically stigmator starts.
        /// </summary>
        /// <param name="settingFile">File name.</param>
        public AutoStigmatorSettings(string settingFile) : this()
        {
            // settingFile is a manifest resource name in this assembly, not a file path. A missing
            // resource gives a null stream.
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement xRoot = XDocument.Load(stream).Root;
                ReadFromXML(xRoot);
            }
        }

        /// <summary>
        /// The values obtained from AutoStigmatorSettings interface when the automatically stigmator starts.
        /// </summary>
        /// <param name="source">Interface of settings for auto stigmator.</param>
        public AutoStigmatorSettings(IAutoStigmatorSettings source) : this() => CopyFrom(source);

        /// <summary>
        /// Copy values from AutoStigmatorSettings interface.
        /// </summary>
        /// <param name="source">Interface of settings of auto stigmator.</param>
        /// <returns>Auto stigmator settings.</returns>
        public bool CopyFrom(ISettings source)
        {
            if (source is IAutoStigmatorSettings st)
            {
                // Resolution is copied into a new object, while ReducedAreaLocation is copied into
                // the existing instance.
                this.Resolution = new ImageResolution(st.Resolution);
                this.DwellTime = st.DwellTime;
                this.FrameCount = st.FrameCount;
                this.LineIntegration = st.LineIntegration;
                this.ReducedAreaLocation.CopyFrom(st.ReducedAreaLocation);
                this.HFW = st.HFW;
                this.BeamType = st.BeamType;
                this.IsPositionRandom = st.IsPositionRandom;
                this.ScanRotation = st.ScanRotation;
                this.AutoScanRotation90Degs = st.AutoScanRotation90Degs;
                this.StartFromCenter = st.StartFromCenter;
                this.RepeatCount = st.RepeatCount;
                this.RepeatStepLoweringCoefficient = st.RepeatStepLoweringCoefficient;
                this.StigmationStep = st.StigmationStep;
                this.KeepScanrotation = st.KeepScanrotation;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes values from the object into an XML element.
        /// </summary>
        /// <param name="elementName">Name of XML element.</param>
        /// <returns>AutoStigmatorSettings in XML element.</returns>
        public XElement WriteToXML(string elementName)
        {
            // An empty name falls back to AutoStigmatorSettings. HFW and ScanRotation are written
            // only when they have a value, so readers must treat them as optional.
            var xElem = new XElement(
                name: elementName == "" ? "AutoStigmatorSettings" : elementName,
                new XAttribute("Version", "2"),
                this.Resolution.WriteToXML("Resolution"),
                new XElement("DwellTime", DwellTime),
                new XElement("FrameCount", FrameCount),
                new XElement("LineIntegration", LineIntegration),
                this.ReducedAreaLocation.WriteToXML("ReducedAreaLocation"),
                new XElement("IsPositionRandom", IsPositionRandom),
                new XElement("AutoScanRotation90Degs", AutoScanRotation90Degs),
                new XElement("StartFromCenter", StartFromCenter),
                new XElement("RepeatCount", RepeatCount),
                new XElement("RepeatStepLoweringCoefficient", RepeatStepLoweringCoefficient),
                new XElement("StigmationStep", StigmationStep),
                new XElement("BeamType", BeamType),
                new XElement("KeepScanrotation", KeepScanrotation)
            );

            if (HFW != null)
                xElem.Add(new XElement("HFW", HFW));

            if (ScanRotation != null)
                xElem.Add(new XElement("ScanRotation", ScanRotation));

            return xElem;
        }

        /// <summary>
        /// Reads auto stigmator settings from XML element.
        /// </summary>
        /// <param name="xElement">XML element.</param>
        public void ReadFromXML(XElement xElement)
        {
            // Resolution, DwellTime, FrameCount, ReducedAreaLocation, IsPositionRandom,
            // AutoScanRotation90Degs and StartFromCenter are required. A missing element throws.
            this.Resolution = new ImageResolution(xElement.Element("Resolution"));
            // Parsing uses the invariant culture, matching the format written by WriteToXML.
            this.DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            this.FrameCount = int.Parse(xElement.Element("FrameCount").Value);

            // Optional elements keep their constructor defaults when missing, so older files still
            // load.
            XElement xTmp = xElement.Element("LineIntegration");
            if (xTmp != null)
                LineIntegration = int.Parse(xTmp.Value);

            this.ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            this.HFW = xElement.ReadNullableFromXML<double?>("HFW");
            this.IsPositionRandom = bool.Parse(xElement.Element("IsPositionRandom").Value);
            this.ScanRotation = xElement.ReadNullableFromXML<double?>("ScanRotation");
            this.AutoScanRotation90Degs = bool.Parse(xElement.Element("AutoScanRotation90Degs").Value);
            this.StartFromCenter = bool.Parse(xElement.Element("StartFromCenter").Value);

            xTmp = xElement.Element("RepeatCount");
            if (xTmp != null)
                RepeatCount = int.Parse(xTmp.Value);

            xTmp = xElement.Element("RepeatStepLoweringCoefficient");
            if (xTmp != null)
                RepeatStepLoweringCoefficient = double.Parse(xTmp.Value, CultureInfo.InvariantCulture);

            xTmp = xElement.Element("StigmationStep");
            if (xTmp != null)
                StigmationStep = double.Parse(xTmp.Value, CultureInfo.InvariantCulture);

            // A missing BeamType falls back to Electron.
            this.BeamType = xElement.ReadEnumFromXML("BeamType", BeamType.Electron);

            xTmp = xElement.Element("KeepScanrotation");
            if (xTmp != null)
                KeepScanrotation = bool.Parse(xTmp.Value);
        }
    }
}

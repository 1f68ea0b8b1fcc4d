using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Common.Metadata;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope.Settings
{
    /// <summary>
    /// Provides implementation of settings of AutoStigmator.
    /// </summary>
    public class AutoStigmatorSettings : IAutoStigmatorSettings
    {
        /// <summary>
        /// Gets type of AutoFunction.
        /// </summary>
        [DisplayName("Type of Auto Function")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type => AutoFunctionType.Stigmator;

        /// <summary>
        /// The image resolution used for auto stigmator.
        /// </summary>
        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto stigmator.")]
        public IImageResolution Resolution { get; set; }

        /// <summary>
        /// The dwell time used for auto stigmator.
        /// </summary>
        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto stigmator.")]
        public double DwellTime { get; set; }

        /// <summary>
        /// The number of image frames used to increase signal-to-noise ratio.
        /// It should not influence the result. It is only for performing the same functionality as in FIBSEM
        /// </summary>
        [DisplayName("Number of Frames")]
        [Description("Number of frames used during auto stigmator.")]
        public int FrameCount { get; set; }

        /// <summary>
        /// Integration the lines during scanning of an image.
        /// </summary>
        [DisplayName("Line Integration")]
        [Description("Line integration used during auto stigmator.")]
        public int LineIntegration { get; set; }

        /// <summary>
        /// Location of the reduced area in the acquired image used for auto stigmator.
        /// </summary>
        [DisplayName("Reduced Area Location")]
        [Description("Location of the reduced area used for auto stigmator.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        /// <summary>
        /// If field width is not null, it specifies different field width than the actual field width and therefore it is temporarily
        /// changed before acquiring an image for auto stigmator.
        /// </summary>
        [DisplayName("HFW")]
        [Description("Different HFW to be used for auto stigmator.")]
        public double? HFW { get; set; }

        /// <summary>
        /// Whether position of the reduced area should be chosen randomly or only once.
        /// </summary>
        [DisplayName("Random Position")]
        [Description("Position of the reduced area is chosen randomly every time when executed.")]
        public bool IsPositionRandom { get; set; }

        /// <summary>
        /// Scan rotation to be used when acquiring an image for auto stigmator.
        /// </summary>
        [DisplayName("Scan Rotation")]
        [Description("Scan rotation to be used during auto stigmator.")]
        public double? ScanRotation { get; set; }

        #region new properties

        /// <summary>
        /// Whether the scan rotation should be increased by 90 degrees after every execution.
        /// </summary>
        [DisplayName("Auto scan rotation 90°")]
        [Description("Whether automatic scan rotation 90° should be used during auto stigmator. Rotation is performed every time when executed.")]
        public bool AutoScanRotation90Degs { get; set; }

        /// <summary>
        /// Whether start should be performed from zero value of the stigmator. If false than it starts from the actual value of the
        /// stigmator.
        /// </summary>
        [DisplayName("Start from Zero")]
        [Description("If activated, the auto stigmator starts from a zero value. Otherwise, it starts from the actual stigmator value.")]
        public bool StartFromCenter { get; set; }

        /// <summary>
        /// int value which define how many times to repeat finding for stigmator coefficient value and the average from the results
        /// will be calculated.
        /// </summary>
        [DisplayName("Iterations")]
        [Description("How many times will be the tuning process repeated. If the image is heavily astigmatic, increase the value.")]
        public int RepeatCount { get; set; }

        /// <summary>
        /// Represents coefficient by which is multiplied AutoStigmator.StigmationStep if needed in computation of stigmator coefficient.
        /// </summary>
        [DisplayName("Stigmation Step Multiplier")]
        [Description("In each iteration, the stigmation step is decreased by this multiplier.")]
        public double RepeatStepLoweringCoefficient { get; set; }

        /// <summary>
        /// Represents step in which is changed value of stigmator while tuning the stigmator X and Y coefficient.
        /// It should be positive value. On small values will be more accurate result, but in longer time.
        /// On the other hand, the bigger value, the process will be finished faster but the result may not be as precise as expected.
        /// </summary>
        [DisplayName("Initial Stigmation Step")]
        [Description("Initial step used by the algorithm while searching for the optimal stigmation value. If the stigmator is far from the optimum, increase the value to achieve faster convergence. Decrease the value to produce more exact results if the stigmator is already close to the optimum.")]
        public double StigmationStep { get; set; }

        #endregion new properties

        /// <summary>
        /// Beam type used to perform the auto stigmator.
        /// </summary>
        [DisplayName("Beam Type")]
        [Description("Beam type used to perform the auto stigmator")]
        public BeamType BeamType { get; set; }

        /// <summary>
        /// If false, the decision is made according to the search in the LUT.
        /// </summary>
        public bool KeepScanrotation { get; set; }
        

        /// <summary>
        /// Constructor, which initializes settings with default values.
        /// </summary>
        public AutoStigmatorSettings()
        {
            // These defaults also serve as fallbacks: the XElement, resource and copy constructors
            // chain here first, so any element that ReadFromXML treats as optional keeps the value
            // set below.
            Resolution = new ImageResolution(1024, 884, 8);
            DwellTime = 5e-6;
            FrameCount = 1;
            LineIntegration = 1;
            // The reduced area starts at the origin and covers a quarter of the width and 0.29 of
            // the height, in the same units ReducedAreaLocation uses for its offsets.
            ReducedAreaLocation = new ReducedAreaLocation(0.0, 0.0, 0.25, 0.29);
            // Null means the current field width is kept; a value makes the auto stigmator switch
            // to it temporarily.
            HFW = null;
            BeamType = BeamType.Electron;
            IsPositionRandom = false;
            // Null leaves the current scan rotation unchanged during acquisition.
            ScanRotation = null;
            AutoScanRotation90Degs = false;
            StartFromCenter = true;
            RepeatCount = 2;
            RepeatStepLoweringCoefficient = 0.75;
            // Each iteration multiplies this step by RepeatStepLoweringCoefficient, so with the
            // defaults of two iterations the steps are 0.0004 and then 0.0003.
            StigmationStep = 0.0004;
            KeepScanrotation = true;
        }

        /// <summary>
        /// Constructor, which initializes settings with values given by XElement.
        /// </summary>
        /// <param name="xElement">XElement containing initial values for settings.</param>
        public AutoStigmatorSettings(XElement xElement) : this()
        {
            ReadFromXML(xElement);
        }

        /// <summary>
        /// Constructor, which initializes settings with values from embedded resource .xml file.
        /// </summary>
        /// <param name="settingFile">File containing initial values for settings.</param>
        public AutoStigmatorSettings(string settingFile) : this()
        {
            // The name must match the full manifest resource name in this assembly; XDocument.Load
            // throws if the stream comes back null.
            using (Stream resourceStream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement xElement = XDocument.Load(resourceStream).Root;
                ReadFromXML(xElement);
            }
        }

        /// <summary>
        /// Constructor, which initializes settings with values given by another instance of AutoStigmatorSettings.
        /// </summary>
        /// <param name="source">Another instance of AutoStigmatorSettings.</param>
        public AutoStigmatorSettings(IAutoStigmatorSettings source) : this()
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Method, which copies all values.
        /// </summary>
        /// <param name="source">Another instance of AutoStigmatorSettings.</param>
        /// <returns>Whether is able to copy.</returns>
        public bool CopyFrom(ISettings source)
        {
            if (source is IAutoStigmatorSettings settings)
            {
                // A new resolution object is created so this instance does not share the source's
                // Resolution.
                Resolution = new ImageResolution(settings.Resolution);
                DwellTime = settings.DwellTime;
                FrameCount = settings.FrameCount;
                LineIntegration = settings.LineIntegration;
                // Unlike Resolution, the existing ReducedAreaLocation object is updated in place,
                // so anything that already holds a reference to it sees the copied values.
                ReducedAreaLocation.CopyFrom(settings.ReducedAreaLocation);
                HFW = settings.HFW;
                BeamType = settings.BeamType;
                IsPositionRandom = settings.IsPositionRandom;
                ScanRotation = settings.ScanRotation;
                AutoScanRotation90Degs = settings.AutoScanRotation90Degs;
                StartFromCenter = settings.StartFromCenter;
                RepeatCount = settings.RepeatCount;
                RepeatStepLoweringCoefficient = settings.RepeatStepLoweringCoefficient;
                StigmationStep = settings.StigmationStep;
                KeepScanrotation = settings.KeepScanrotation;
                // Every property is copied; a source that is not IAutoStigmatorSettings leaves
                // this instance untouched and returns false.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts the value of this instance to XML.
        /// </summary>
        /// <param name="elementName">The name of returned element.</param>
        /// <returns>XML element.</returns>
        public XElement WriteToXML(string elementName)
        {
            // An empty element name falls back to "AutoStigmatorSettings". The Version attribute
            // is written but ReadFromXML never reads it.
            XElement xElement = new XElement(elementName == "" ? "AutoStigmatorSettings" : elementName, new XAttribute("Version", "2"),
                Resolution.WriteToXML("Resolution"),
                new XElement("DwellTime", DwellTime),
                new XElement("FrameCount", FrameCount),
                new XElement("LineIntegration", LineIntegration),
                ReducedAreaLocation.WriteToXML("ReducedAreaLocation"),
                new XElement("IsPositionRandom", IsPositionRandom),
                new XElement("AutoScanRotation90Degs", AutoScanRotation90Degs),
                new XElement("StartFromCenter", StartFromCenter),
                new XElement("RepeatCount", RepeatCount),
                new XElement("RepeatStepLoweringCoefficient", RepeatStepLoweringCoefficient),
                new XElement("StigmationStep", StigmationStep),
                new XElement("BeamType", BeamType),
                new XElement("KeepScanrotation", KeepScanrotation));

            // HFW and ScanRotation are written only when set, so a missing element stands for
            // null; ReadFromXML reads them back through ReadNullableFromXML.
            if (HFW.HasValue)
            {
                xElement.Add(new XElement("HFW", HFW));
            }

            if (ScanRotation.HasValue)
            {
                xElement.Add(new XElement("ScanRotation", ScanRotation));
            }

            return xElement;
        }

        /// <summary>
        /// Initializes settings with values from XML element.
        /// </summary>
        /// <param name="xElement">XML element.</param>
        public void ReadFromXML(XElement xElement)
        {
            // Resolution, DwellTime, FrameCount, ReducedAreaLocation, IsPositionRandom,
            // AutoScanRotation90Degs and StartFromCenter are required: if one is missing, Element
            // returns null and reading it throws.
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            // Doubles are parsed with the invariant culture, matching the invariant form in which
            // XElement writes them.
            DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = int.Parse(xElement.Element("FrameCount").Value);
            // LineIntegration, RepeatCount, RepeatStepLoweringCoefficient, StigmationStep and
            // KeepScanrotation may be absent from the XML; when one is missing, the property keeps
            // its current value (the constructor default when reached through a constructor).
            XElement auxElement = xElement.Element("LineIntegration");
            if (auxElement != null)
            {
                LineIntegration = int.Parse(auxElement.Value);
            }

            // A new ReducedAreaLocation replaces the existing object, so references taken before
            // the read no longer follow this instance.
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            HFW = Utils.ReadNullableFromXML<double?>(xElement, "HFW");
            IsPositionRandom = bool.Parse(xElement.Element("IsPositionRandom").Value);
            ScanRotation = Utils.ReadNullableFromXML<double?>(xElement, "ScanRotation");
            AutoScanRotation90Degs = bool.Parse(xElement.Element("AutoScanRotation90Degs").Value);
            StartFromCenter = bool.Parse(xElement.Element("StartFromCenter").Value);
            auxElement = xElement.Element("RepeatCount");
            if (auxElement != null)
            {
                RepeatCount = int.Parse(auxElement.Value);
            }
            auxElement = xElement.Element("RepeatStepLoweringCoefficient");
            if (auxElement != null)
            {
                RepeatStepLoweringCoefficient = double.Parse(auxElement.Value, CultureInfo.InvariantCulture);
            }
            auxElement = xElement.Element("StigmationStep");
            if (auxElement != null)
            {
                StigmationStep = double.Parse(auxElement.Value, CultureInfo.InvariantCulture);
            }
            // A missing BeamType element gives Electron, not the current value.
            BeamType = Utils.ReadEnumFromXML(xElement, "BeamType", BeamType.Electron);
            auxElement = xElement.Element("KeepScanrotation");
            if (auxElement != null)
            {
                KeepScanrotation = bool.Parse(auxElement.Value);
            }
        }
    }
}

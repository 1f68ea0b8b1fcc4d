/*
 * Holds the parameters of the volume-scope auto contrast and brightness function and moves them
 * between memory, XML and other settings objects. The parameterless constructor sets every
 * default. The XML and resource constructors chain to it and then call ReadFromXML, which
 * overwrites only the values whose elements are present. WriteToXML emits each value as a child
 * element under a Version 3 attribute, and CopyFrom takes every value from another
 * IAutoContrastBrightnessSettings. Changes to TargetOffset raise TargetOffsetChanged, and two
 * read-only flags derive the optimization steps from AutoContrastBrightnessType.
 */
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using Fei.Common.Metadata;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Settings
{
    /// <summary>
    /// Auto contrast and brightness setting.
    /// </summary>
    public class AutoContrastBrightnessSettings : IAutoContrastBrightnessSettings
    {
        /// <summary>
        /// Backing field for TargetOffset, kept explicit so the setter can compare the old value
        /// with the new one before raising TargetOffsetChanged.
        /// </summary>
        private double targetOffset;

        /// <summary>
        /// Gets the type of auto function.
        /// </summary>
        [DisplayName("Type of Auto Function")]
        [System.ComponentModel.Description("Type of auto function.")]
        public AutoFunctionType Type
        {
            // Fixed for this class: it has no setter and is neither written by WriteToXML nor read
            // by ReadFromXML.
            get { return AutoFunctionType.ContrastBrightness; }
        }

        /// <summary>
        /// Gets or sets the reduced area settings.
        /// </summary>
        /// <value>
        /// The reduced area.
        /// </value>
        [DisplayName("Reduced Area Settings")]
        [System.ComponentModel.Description("Location of the reduced area used during auto contrast and brightness.")]
        public IReducedAreaSettings ReducedAreaSettings { get; set; }

        /// <summary>
        /// Gets or sets auto contrast brightness function type.
        /// </summary>
        [DisplayName("Type")]
        [System.ComponentModel.Description("Type of the auto contrast brightness function to be used.")]
        public AutoContrastBrightnessType AutoContrastBrightnessType { get; set; } 

        /// <summary>
        /// Gets or sets if calibration before each run should be forced or not.
        /// </summary>
        [DisplayName("Force detector offset calibration")]
        [System.ComponentModel.Description("Usually, the detector offset is calibrated only once. Activating this option will trigger the calibration unconditionally, making the autofunction more robust in exchange for a slightly longer runtime.")]
        public bool CalibrateBeforeEachRun { get; set; }

        /// <summary>
        /// Gets or sets the desired brightness.
        /// </summary>
        [DisplayName("Target Brightness")]
        [System.ComponentModel.Description("The desired median brightness of the image in percents. Value 0.5 indicates the exact center of the histogram.")]
        public double TargetOffset
        {
            get { return targetOffset; }
            set
            {
                // Values that DoublesAreCloseEnough treats as equal to the current one are
                // dropped, so the event fires only when the stored value actually moves, not when
                // the same number is assigned again during a copy or read.
                if (!targetOffset.DoublesAreCloseEnough(value))
                {
                    targetOffset = value;
                    // Raised after the field is updated, so handlers reading TargetOffset see the
                    // new value.
                    OnTargetOffsetChanged();
                }
            }
        }

        /// <summary>
        /// Occurs when the TargetOffset value has changed.
        /// </summary>
        public event EventHandler TargetOffsetChanged;

        /// <summary>
        /// Gets or sets the maximum white saturation.
        /// </summary>
        [DisplayName("Maximum White Clipping")]
        [System.ComponentModel.Description("Maximum percentage of white pixels which can be clipped during the automatic brightness and contrast. Value 0.01 indicates 1%.")]
        public double MaxSaturatedWhitePixelsPct { get; set; }

        /// <summary>
        /// Gets or sets the maximum black saturation.
        /// </summary>
        [DisplayName("Maximum Black Clipping")]
        [System.ComponentModel.Description("Maximum percentage of black pixels which can be clipped during the automatic brightness and contrast. Value 0.01 indicates 1%.")]
        public double MaxSaturatedBlackPixelsPct { get; set; }

        /// <summary>
        /// Gets or sets the resolution.
        /// </summary>
        public IImageResolution Resolution { get; set; }

        /// <summary>
        /// Gets or sets the dwell time.
        /// </summary>
        /// <value>
        /// The dwell time.
        /// </value>
        [DisplayName("Dwell Time")]
        [System.ComponentModel.Description("Dwell time to be used during auto contrast and brightness. Used only when possible.")]
        public double DwellTime { get; set; }

        /// <summary>
        /// Gets or sets the frame count.
        /// </summary>
        /// <value>
        /// The frame count.
        /// </value>
        [DisplayName("Number of Frames")]
        [System.ComponentModel.Description("Number of frames used during auto contrast and brightness. Used only when possible.")]
        public int FrameCount { get; set; }

        /// <summary>
        /// Gets or sets the line integration.
        /// </summary>
        /// <value>
        /// The line integration.
        /// </value>
        [DisplayName("Line Integration")]
        [System.ComponentModel.Description("Line integration used during auto contrast and brightness. Used only when possible.")]
        public int LineIntegration { get; set; }

        /// <summary>
        /// Gets or sets type of beam to perform auto function.
        /// </summary>
        /// <value>
        /// Beam type used to perform the autofunction
        /// </value>
        [DisplayName("Beam Type")]
        [System.ComponentModel.Description("Beam type used to perform the autofunction")]
        public BeamType BeamType { get; set; }

        /// <summary>
        /// The properties from here to ContrastMaximizationWhiteLevel carry no DisplayName or
        /// Description, yet the constructor sets them and CopyFrom, WriteToXML and ReadFromXML
        /// handle them like the others.
        /// </summary>
        public double MaximumMeanError { get; set; }

        public int DetectorStabilizationTime { get; set; }

        public int ContrastMaximizationMaxRoughIterations { get; set; }

        public int ContrastMaximizationMaxExactIterations { get; set; }

        public int ContrastMaximizationBlackLevel { get; set; }

        public int ContrastMaximizationWhiteLevel { get; set; }

        /// <summary>
        /// Sets the defaults that any XML-based construction starts from; an element missing from
        /// the XML leaves the matching value set here.
        /// </summary>
        public AutoContrastBrightnessSettings()
        {
            ReducedAreaSettings = new ReducedAreaSettings(true, new ReducedAreaLocation(0, 0, 1, 1));
            // The default type is ForceContrastMaximization, so both OptimizeForBrightness and
            // OptimizeGainForBrightness are false for a freshly built object.
            AutoContrastBrightnessType = AutoContrastBrightnessType.ForceContrastMaximization;
            CalibrateBeforeEachRun = false;
            // Assigning through the property moves the value from 0 to 0.5 and so raises
            // TargetOffsetChanged, but no handler can be attached yet inside the constructor.
            TargetOffset = 0.5;
            // On the 0.01-is-1% scale of these properties, 0.0004 allows 0.04% of the pixels to
            // clip at each end.
            MaxSaturatedWhitePixelsPct = 0.0004;
            MaxSaturatedBlackPixelsPct = 0.0004;
            Resolution = new ImageResolution(128, 111, 8);
            DwellTime = 0.1 * 1e-6;
            FrameCount = 10;
            LineIntegration = 1;
            MaximumMeanError = 1;
            DetectorStabilizationTime = 20;
            BeamType = BeamType.Electron;
            ContrastMaximizationMaxRoughIterations = 2;
            ContrastMaximizationMaxExactIterations = 1;
            ContrastMaximizationBlackLevel = 7680;
            ContrastMaximizationWhiteLevel = 57855;
        }

        /// <summary>
        /// Construction and initialization from XML element.
        /// </summary>
        /// <param name="xElement">source</param>
        public AutoContrastBrightnessSettings(XElement xElement): 
            this()
        {
            // Runs after this(), so it only replaces defaults for elements that are present.
            ReadFromXML(xElement);
        }

        /// <summary>
        /// Construction and initialization from file.
        /// </summary>
        /// <param name="settingFile">settings file</param>
        public AutoContrastBrightnessSettings(string settingFile) :
            this()
        {
            // Get the resource stream of editable XML file
            using (Stream st = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                // Load the XML document
                XDocument _AutoContrastBrightnessXDocument = XDocument.Load(st);
                // settingFile is the name of a manifest resource embedded in this class's
                // assembly, not a disk path; for an unknown name GetManifestResourceStream returns
                // null and XDocument.Load fails.
                XElement Root = _AutoContrastBrightnessXDocument.Root;
                ReadFromXML(Root);
            }
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="source">source to be copied</param>
        public AutoContrastBrightnessSettings(IAutoContrastBrightnessSettings source) 
        {
            // This constructor does not chain to this(), so every value comes from CopyFrom. A
            // source that is not an IAutoContrastBrightnessSettings, including null, leaves every
            // property at its type default, with ReducedAreaSettings and Resolution null.
            CopyFrom(source);
        }

        /// <summary>
        /// Copies settings from ISettings.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public bool CopyFrom(ISettings source)
        {
            // Any other ISettings makes the method return false without changing a single
            // property.
            if (source is IAutoContrastBrightnessSettings settings)
            {
                // New ReducedAreaSettings and ImageResolution objects are built from the source's
                // rather than assigning its references, so the two settings objects do not hold
                // the same instances.
                ReducedAreaSettings = new ReducedAreaSettings(settings.ReducedAreaSettings);
                AutoContrastBrightnessType = settings.AutoContrastBrightnessType;
                CalibrateBeforeEachRun = settings.CalibrateBeforeEachRun;
                // Goes through the setter, so TargetOffsetChanged fires here when the copied value
                // differs.
                TargetOffset = settings.TargetOffset;
                MaxSaturatedWhitePixelsPct = settings.MaxSaturatedWhitePixelsPct;
                MaxSaturatedBlackPixelsPct = settings.MaxSaturatedBlackPixelsPct;
                Resolution = new ImageResolution(settings.Resolution);
                DwellTime = settings.DwellTime;
                FrameCount = settings.FrameCount;
                LineIntegration = settings.LineIntegration;
                MaximumMeanError = settings.MaximumMeanError;
                DetectorStabilizationTime = settings.DetectorStabilizationTime;
                ContrastMaximizationMaxRoughIterations = settings.ContrastMaximizationMaxRoughIterations;
                ContrastMaximizationMaxExactIterations = settings.ContrastMaximizationMaxExactIterations;
                ContrastMaximizationBlackLevel = settings.ContrastMaximizationBlackLevel;
                ContrastMaximizationWhiteLevel = settings.ContrastMaximizationWhiteLevel;
                BeamType = settings.BeamType;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// An empty name gives the element the name AutoContrastBrightnessSettings. LINQ to XML
        /// writes doubles in invariant-culture form, booleans as true or false and enums by their
        /// names, which is the form ReadFromXML parses back.
        /// </summary>
        public XElement WriteToXML(string name = "")
        {
            return new XElement(name == "" ? "AutoContrastBrightnessSettings" : name,
                    new XAttribute("Version", "3"),
                    ReducedAreaSettings.WriteToXML("ReducedAreaSettings"),
                    new XElement("AutoContrastBrightnessType", AutoContrastBrightnessType),
                    new XElement("CalibrateBeforeEachRun", CalibrateBeforeEachRun),
                    new XElement("TargetOffset", TargetOffset),
                    new XElement("MaxSaturatedWhitePixelsPct", MaxSaturatedWhitePixelsPct),
                    new XElement("MaxSaturatedBlackPixelsPct", MaxSaturatedBlackPixelsPct),
                    Resolution.WriteToXML("Resolution"),
                    new XElement("DwellTime", DwellTime),
                    new XElement("FrameCount", FrameCount),
                    new XElement("LineIntegration", LineIntegration),
                    new XElement("MaximumMeanError", MaximumMeanError),
                    new XElement("DetectorStabilizationTime", DetectorStabilizationTime),
                    new XElement("ContrastMaximizationMaxRoughIterations", ContrastMaximizationMaxRoughIterations),
                    new XElement("ContrastMaximizationMaxExactIterations", ContrastMaximizationMaxExactIterations),
                    new XElement("ContrastMaximizationBlackLevel", ContrastMaximizationBlackLevel),
                    new XElement("ContrastMaximizationWhiteLevel", ContrastMaximizationWhiteLevel),
                    new XElement("BeamType", BeamType));
        }

        public void ReadFromXML(XElement xElement)
        {
            // Unlike the other entries, this runs without a presence check and passes whatever
            // Element returns, including null when the child is absent.
            ReducedAreaSettings = new ReducedAreaSettings(xElement.Element("ReducedAreaSettings"));

            XElement element = xElement.Element("AutoContrastBrightnessType");
            // The type is replaced only when its element exists; otherwise the value set before
            // the call remains.
            if (element != null) { AutoContrastBrightnessType = Utils.ReadEnumFromXML<AutoContrastBrightnessType>(xElement, "AutoContrastBrightnessType", AutoContrastBrightnessType.Automatic); }
            
            element = xElement.Element("CalibrateBeforeEachRun");
            // bool.Parse accepts true or false in any letter case and throws FormatException on
            // other text. The numeric parses below likewise throw on malformed values, and
            // properties already set earlier in this method stay changed.
            if (element != null) { CalibrateBeforeEachRun = bool.Parse(element.Value); }

            element = xElement.Element("TargetOffset");
            // The double and int parses use the invariant culture, matching the format that
            // WriteToXML produces regardless of the machine's decimal separator.
            if (element != null) { TargetOffset = double.Parse(element.Value, CultureInfo.InvariantCulture); }

            // legacy, for backeards compatibility
            element = xElement.Element("MaximumSaturation");
            // The legacy single value is read before the separate white and black elements, so
            // when a file has both forms the newer elements win. With only MaximumSaturation
            // present, e.g. 0.001, both limits become 0.001.
            if (element != null)
            {
                MaxSaturatedWhitePixelsPct = double.Parse(element.Value, CultureInfo.InvariantCulture);
                MaxSaturatedBlackPixelsPct = MaxSaturatedWhitePixelsPct;
            }

            element = xElement.Element("MaxSaturatedWhitePixelsPct");
            // Either limit can be given on its own; an absent one keeps its current value.
            if (element != null) { MaxSaturatedWhitePixelsPct = double.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("MaxSaturatedBlackPixelsPct");
            if (element != null) { MaxSaturatedBlackPixelsPct = double.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("Resolution");
            if (element != null) { Resolution = new ImageResolution(element); }

            element = xElement.Element("DwellTime");
            if (element != null) { DwellTime = double.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("FrameCount");
            if (element != null) { FrameCount = int.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("LineIntegration");
            if (element != null) { LineIntegration = int.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("MaximumMeanError");
            if (element != null) { MaximumMeanError = double.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("DetectorStabilizationTime");
            if (element != null) { DetectorStabilizationTime = int.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("ContrastMaximizationMaxRoughIterations");
            if (element != null) { ContrastMaximizationMaxRoughIterations = int.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("ContrastMaximizationMaxExactIterations");
            if (element != null) { ContrastMaximizationMaxExactIterations = int.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("ContrastMaximizationBlackLevel");
            if (element != null) { ContrastMaximizationBlackLevel = int.Parse(element.Value, CultureInfo.InvariantCulture); }

            element = xElement.Element("ContrastMaximizationWhiteLevel");
            if (element != null) { ContrastMaximizationWhiteLevel = int.Parse(element.Value, CultureInfo.InvariantCulture); }

            BeamType = Utils.ReadEnumFromXML(xElement, "BeamType", BeamType.Electron);
        }

        /// <summary>
        /// True for Automatic, ForceOffsetOptimization and
        /// ForceOffsetOptimizationWithGainOptimization, and false for ForceContrastMaximization or
        /// any other value.
        /// </summary>
        public bool OptimizeForBrightness
        {
            get => 
                (AutoContrastBrightnessType == AutoContrastBrightnessType.Automatic)                            ||
                (AutoContrastBrightnessType == AutoContrastBrightnessType.ForceOffsetOptimization)              || 
                (AutoContrastBrightnessType == AutoContrastBrightnessType.ForceOffsetOptimizationWithGainOptimization);
        }

        /// <summary>
        /// A narrower set than OptimizeForBrightness: with ForceOffsetOptimization the brightness
        /// flag is true but this one is false, while Automatic and
        /// ForceOffsetOptimizationWithGainOptimization set both.
        /// </summary>
        public bool OptimizeGainForBrightness
        {
            get =>
                (AutoContrastBrightnessType == AutoContrastBrightnessType.Automatic) ||
                (AutoContrastBrightnessType == AutoContrastBrightnessType.ForceOffsetOptimizationWithGainOptimization);
        }

        /// <summary>
        /// The null-conditional call skips the event when nobody has subscribed.
        /// </summary>
        private void OnTargetOffsetChanged()
        {
            TargetOffsetChanged?.Invoke(this, EventArgs.Empty);

        }
    }
}

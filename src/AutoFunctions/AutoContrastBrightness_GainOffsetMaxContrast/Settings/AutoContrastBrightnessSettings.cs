using System;
using System.Globalization;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.Structures;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using System.ComponentModel;
using Fei.Common.Metadata;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Settings
{
    /// <summary>
    /// Class represents AutoContrastBrightness settings.
    /// </summary>
    /// <seealso cref="AutoFunctionLibrarySem.Interfaces.Settings.IAutoContrastBrightnessSettings" />
    public class AutoContrastBrightnessSettings : IAutoContrastBrightnessSettings
    {
        /// <summary>
        /// Gets the type of the auto function.
        /// </summary>
        /// <value>
        /// The type of the auto function.
        /// </value>
        [DisplayName("Type of Auto Function")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type { get { return AutoFunctionType.ContrastBrightness; } }

        /// <summary>
        /// Gets or sets the acquisition mode.
        /// </summary>
        /// <value>
        /// The acquisition mode.
        /// </value>
        [DisplayName("Acquisition Mode")]
        [Description("Live acquisition or grab frame.")]
        public AcquisitionMode AcquisitionMode { get; set; }

        /// <summary>
        /// Gets or sets the reduced area settings.
        /// </summary>
        /// <value>
        /// The <see cref="IReducedAreaSettings"/> instance.
        /// </value>
        [DisplayName("Reduced Area Settings")]
        [Description("Location of the reduced area used during auto contrast and brightness.")]
        public IReducedAreaSettings ReducedAreaSettings { get; set; }

        /// <summary>
        /// Gets or sets the type of the auto contrast brightness.
        /// </summary>
        /// <value>
        /// The type of the auto contrast brightness.
        /// </value>
        [DisplayName("Type")]
        [Description("Type of the auto contrast brightness function to be used.")]
        public AutoContrastBrightnessType AutoContrastBrightnessType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to calibrate detector offset before each run or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if calibrate before each run; otherwise, <c>false</c>.
        /// </value>
        [DisplayName("Force detector offset calibration")]
        [Description("Usually, the detector offset is calibrated only once. Activating this option will trigger the " +
                     "calibration unconditionally, making the autofunction more robust in exchange for a slightly " +
                     "longer runtime.")]
        public bool CalibrateBeforeEachRun { get; set; }

        private double targetOffset;

        /// <summary>
        /// Gets or sets the target offset.
        /// </summary>
        /// <value>
        /// The target offset.
        /// </value>
        [DisplayName("Target Brightness")]
        [Description("The desired median brightness of the image in percents. Value 0.5 indicates the exact center of the histogram.")]
        public double TargetOffset
        {
            get { return targetOffset; }
            set
            {
                // The change event fires only when the value actually moves beyond the tolerance
                // of Utils.DoublesAreCloseEnough, so setting the same value again stays silent.
                if (!Utils.DoublesAreCloseEnough(targetOffset, value))
                {
                    targetOffset = value;
                    OnTargetOffsetChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum saturated white pixels percentage.
        /// </summary>
        /// <value>
        /// The maximum saturated white pixels percentage.
        /// </value>
        [DisplayName("Maximum White Clipping")]
        [Description("Maximum percentage of white pixels which can be clipped during the automatic brightness and contrast. " +
                     "Value 0.01 indicates 1%.")]
        public double MaxSaturatedWhitePixelsPct { get; set; }

        /// <summary>
        /// Gets or sets the maximum saturated black pixels percentage.
        /// </summary>
        /// <value>
        /// The maximum saturated black pixels percentage.
        /// </value>
        [DisplayName("Maximum Black Clipping")]
        [Description("Maximum percentage of black pixels which can be clipped during the automatic brightness and contrast. " +
                     "Value 0.01 indicates 1%.")]
        public double MaxSaturatedBlackPixelsPct { get; set; }

        /// <summary>
        /// Gets or sets the image resolution.
        /// </summary>
        /// <value>
        /// The image resolution.
        /// </value>
        /// This setting only defines preferred image resolution.
        /// In fact, the resolution used depends on the SEM system itself. Camera can automatically choose different resolution dependending upon Mag.
        public IImageResolution Resolution { get; set; }

        /// <summary>
        /// Gets or sets the dwell time.
        /// </summary>
        /// <value>
        /// The dwell time.
        /// </value>
        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used during auto contrast and brightness. Used only when possible.")]
        public double DwellTime { get; set; }

        /// <summary>
        /// Gets or sets the frame count.
        /// </summary>
        /// <value>
        /// The frame count.
        /// </value>
        [DisplayName("Number of Frames")]
        [Description("Number of frames used during auto contrast and brightness. Used only when possible.")]
        public int FrameCount { get; set; }

        /// <summary>
        /// Gets or sets the line integration.
        /// </summary>
        /// <value>
        /// The line integration.
        /// </value>
        [DisplayName("Line Integration")]
        [Description("Line integration used during auto contrast and brightness. Used only when possible.")]
        public int LineIntegration { get; set; }

        /// <summary>
        /// Gets or sets the type of the beam used for auto contrast brightness
        /// </summary>
        /// <value>
        /// The beam type.
        /// </value>
        [DisplayName("Beam Type")]
        [Description("Beam type used to perform the autofunction.")]
        public BeamType BeamType { get; set; }


        /// <summary>
        /// Gets or sets the maximum mean error.
        /// </summary>
        /// <value>
        /// The maximum mean error.
        /// </value>
        public double MaximumMeanError { get; set; }

        /// <summary>
        /// Gets or sets the detector stabilization time.
        /// </summary>
        /// <value>
        /// The detector stabilization time.
        /// </value>
        public int DetectorStabilizationTime { get; set; }

        /// <summary>
        /// Gets or sets the maximum of rough iterations used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The maximum rough iterations.
        /// </value>
        [DisplayName("Maximum of Rough Iterations (Contrast Maximization only)")]
        public int ContrastMaximizationMaxRoughIterations { get; set; }

        /// <summary>
        /// Gets or sets the maximum of exact iterations used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The maximum exact iterations.
        /// </value>
        [DisplayName("Maximum of Exact Iterations (Contrast Maximization only)")]
        public int ContrastMaximizationMaxExactIterations { get; set; }

        /// <summary>
        /// Gets or sets the black level used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The black level.
        /// </value>
        [DisplayName("Black Level (Contrast Maximization only)")]
        [Description("Pixel value deemed as black for 16bit color depth. Note: For 8bit color depth, " +
                     "the value will be divided by 256.")]
        public int ContrastMaximizationBlackLevel { get; set; }

        /// <summary>
        /// Gets or sets the white level used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The white level.
        /// </value>
        [DisplayName("White Level (Contrast Maximization only)")]
        [Description("Pixel value deemed as white for 16bit color depth. Note: For 8bit color depth, " +
                     "the value will be divided by 256.")]
        public int ContrastMaximizationWhiteLevel { get; set; }

        /// <summary>
        /// Occurs when target offset setting is changed.
        /// </summary>
        public event EventHandler TargetOffsetChanged;

        /// <summary>
        /// Gets or sets a value indicating whether to log acquired images or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if images should be logged; otherwise, <c>false</c>.
        /// </value>
        [DisplayName("Log Images")]
        [Description("Whether to log acquired images or not.")]
        public bool LogImages { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoContrastBrightnessSettings"/> class.
        /// </summary>
        public AutoContrastBrightnessSettings()
        {
            AcquisitionMode = AcquisitionMode.Live;

            // By default the reduced area covers the whole frame, from 0,0 with width and height
            // 1.
            ReducedAreaSettings = new ReducedAreaSettings(true, new ReducedAreaLocation(0.0, 0.0, 1.0, 1.0));

            AutoContrastBrightnessType = AutoContrastBrightnessType.ForceContrastMaximization;
            CalibrateBeforeEachRun = false;
            TargetOffset = 0.5;
            // 0.0004 is a fraction, meaning 0.04 % of the pixels, following the convention that
            // 0.01 means 1 %.
            MaxSaturatedWhitePixelsPct = 0.0004;
            MaxSaturatedBlackPixelsPct = 0.0004;
            Resolution = new ImageResolution(128, 111, 8);
            // 100E-9 is 100 ns if DwellTime is in seconds.
            DwellTime = 100E-9;
            FrameCount = 10;
            LineIntegration = 1;
            MaximumMeanError = 1.0;
            DetectorStabilizationTime = 20;
            BeamType = BeamType.ES;

            ContrastMaximizationMaxRoughIterations = 2;
            ContrastMaximizationMaxExactIterations = 1;
            ContrastMaximizationBlackLevel = 7680; // 30*256 (30*2^8)
            // Both levels are on the 16-bit scale and are divided by 256 for 8-bit images, so
            // 57855 becomes 225 and 7680 becomes 30.
            ContrastMaximizationWhiteLevel = 57855;

            LogImages = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoContrastBrightnessSettings"/> class.
        /// </summary>
        /// <param name="xElement">The XML element containing auto-contrast-brightness settings.</param>
        public AutoContrastBrightnessSettings(XElement xElement)
            : this()
        {
            // Fields that are missing from the XML keep the defaults already set by the chained
            // parameterless constructor.
            ReadFromXML(xElement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoContrastBrightnessSettings"/> class.
        /// </summary>
        /// <param name="settingFile">Path to the setting file.</param>
        public AutoContrastBrightnessSettings(string settingFile)
            : this()
        {
            // settingFile names an embedded resource in this assembly, not a path on disk. If no
            // such resource exists, the stream is null and XDocument.Load throws.
            using (var stream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                var xElement = XDocument.Load(stream).Root;
                ReadFromXML(xElement);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoContrastBrightnessSettings"/> class.
        /// </summary>
        /// <param name="source">The source setting.</param>
        public AutoContrastBrightnessSettings(
            IAutoContrastBrightnessSettings source)
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Copy settings from source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>True if success, false when not.</returns>
        public bool CopyFrom(
            ISettings source)
        {
            // The concrete type is tested first because only it exposes AcquisitionMode and
            // LogImages.
            var acbSource = source as AutoContrastBrightnessSettings;

            if (acbSource != null)
            {
                AcquisitionMode = acbSource.AcquisitionMode;

                // Reduced area and resolution are rebuilt as new objects so the copy shares no
                // mutable state with the source.
                ReducedAreaSettings = new ReducedAreaSettings(acbSource.ReducedAreaSettings);

                AutoContrastBrightnessType = acbSource.AutoContrastBrightnessType;
                CalibrateBeforeEachRun = acbSource.CalibrateBeforeEachRun;
                // Going through the property setter raises TargetOffsetChanged when the value
                // differs.
                TargetOffset = acbSource.TargetOffset;
                MaxSaturatedWhitePixelsPct = acbSource.MaxSaturatedWhitePixelsPct;
                MaxSaturatedBlackPixelsPct = acbSource.MaxSaturatedBlackPixelsPct;
                Resolution = new ImageResolution(acbSource.Resolution);
                DwellTime = acbSource.DwellTime;
                FrameCount = acbSource.FrameCount;
                LineIntegration = acbSource.LineIntegration;
                MaximumMeanError = acbSource.MaximumMeanError;
                DetectorStabilizationTime = acbSource.DetectorStabilizationTime;
                ContrastMaximizationMaxRoughIterations = acbSource.ContrastMaximizationMaxRoughIterations;
                ContrastMaximizationMaxExactIterations = acbSource.ContrastMaximizationMaxExactIterations;
                ContrastMaximizationBlackLevel = acbSource.ContrastMaximizationBlackLevel;
                ContrastMaximizationWhiteLevel = acbSource.ContrastMaximizationWhiteLevel;
                BeamType = acbSource.BeamType;
                LogImages = acbSource.LogImages;

                return true;
            }

            // This path covers other implementations of the interface. AcquisitionMode and
            // LogImages are left unchanged here.
            var autoFunSource = source as IAutoContrastBrightnessSettings;

            if (autoFunSource != null)
            {
                ReducedAreaSettings = new ReducedAreaSettings(autoFunSource.ReducedAreaSettings);

                AutoContrastBrightnessType = autoFunSource.AutoContrastBrightnessType;
                CalibrateBeforeEachRun = autoFunSource.CalibrateBeforeEachRun;
                TargetOffset = autoFunSource.TargetOffset;
                MaxSaturatedWhitePixelsPct = autoFunSource.MaxSaturatedWhitePixelsPct;
                MaxSaturatedBlackPixelsPct = autoFunSource.MaxSaturatedBlackPixelsPct;
                Resolution = new ImageResolution(autoFunSource.Resolution);
                DwellTime = autoFunSource.DwellTime;
                FrameCount = autoFunSource.FrameCount;
                LineIntegration = autoFunSource.LineIntegration;
                MaximumMeanError = autoFunSource.MaximumMeanError;
                DetectorStabilizationTime = autoFunSource.DetectorStabilizationTime;
                ContrastMaximizationMaxRoughIterations = autoFunSource.ContrastMaximizationMaxRoughIterations;
                ContrastMaximizationMaxExactIterations = autoFunSource.ContrastMaximizationMaxExactIterations;
                ContrastMaximizationBlackLevel = autoFunSource.ContrastMaximizationBlackLevel;
                ContrastMaximizationWhiteLevel = autoFunSource.ContrastMaximizationWhiteLevel;
                BeamType = autoFunSource.BeamType;

                return true;
            }

            // Returns false for null or for a settings object of any other kind, and nothing is
            // changed.
            return false;
        }

        /// <summary>
        /// Exports current setting to XML element with given name.
        /// </summary>
        /// <param name="name">Name of the element to be exported.</param>
        /// <returns>Returns XML element containing auto-contrast-brightness settings.</returns>
        public XElement WriteToXML(string name = "")
        {
            // The Version attribute is written here, but ReadFromXML never checks it.
            return new XElement(name == "" ? "AutoContrastBrightnessSettings" : name,
                new XAttribute("Version", "3"),
                new XElement("AcquisitionMode", AcquisitionMode),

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
                new XElement("BeamType", BeamType),
                new XElement("LogImages", LogImages)
                );
        }

        /// <summary>
        /// Reads settings from given XML element.
        /// </summary>
        /// <param name="xElement">XML element containing the settings.</param>
        public void ReadFromXML(XElement xElement)
        {
            AcquisitionMode = Utils.ReadEnumFromXML<AcquisitionMode>(
                xElement, "AcquisitionMode", AcquisitionMode.Live);

            // Unlike the other fields, this one is read without a presence check, so the element
            // is passed on even when it is null.
            ReducedAreaSettings = new ReducedAreaSettings(
                xElement.Element("ReducedAreaSettings"));
            
            var element = xElement.Element("AutoContrastBrightnessType");
            if (element != null)
            {
                // The outer null check means a missing element keeps the current value instead of
                // falling back to Automatic.
                AutoContrastBrightnessType = Utils.ReadEnumFromXML<AutoContrastBrightnessType>(
                    xElement, "AutoContrastBrightnessType", AutoContrastBrightnessType.Automatic);
            }

            element = xElement.Element("CalibrateBeforeEachRun");
            if (element != null)
            {
                // bool.Parse and the int.Parse calls below throw FormatException on malformed
                // text, which can leave the object partly updated. The int.Parse calls use the
                // current culture, while the doubles use invariant culture.
                CalibrateBeforeEachRun = bool.Parse(element.Value);
            }

            element = xElement.Element("TargetOffset");
            if (element != null)
            {
                TargetOffset = double.Parse(element.Value, CultureInfo.InvariantCulture);
            }

            // The older MaximumSaturation element sets both limits. It is read first so that the
            // specific white and black elements below override it when they are present.
            element = xElement.Element("MaximumSaturation");
            if (element != null)
            {
                MaxSaturatedBlackPixelsPct = MaxSaturatedWhitePixelsPct = double.Parse(element.Value, CultureInfo.InvariantCulture);
            }

            element = xElement.Element("MaxSaturatedWhitePixelsPct");
            if (element != null)
            {
                MaxSaturatedWhitePixelsPct = double.Parse(element.Value, CultureInfo.InvariantCulture);
            }

            element = xElement.Element("MaxSaturatedBlackPixelsPct");
            if (element != null)
            {
                MaxSaturatedBlackPixelsPct = double.Parse(element.Value, CultureInfo.InvariantCulture);
            }

            element = xElement.Element("Resolution");
            if (element != null)
            {
                Resolution = new ImageResolution(element);
            }

            element = xElement.Element("DwellTime");
            if (element != null)
            {
                DwellTime = double.Parse(element.Value, CultureInfo.InvariantCulture);
            }

            element = xElement.Element("FrameCount");
            if (element != null)
            {
                FrameCount = int.Parse(element.Value);
            }

            element = xElement.Element("LineIntegration");
            if (element != null)
            {
                LineIntegration = int.Parse(element.Value);
            }

            element = xElement.Element("MaximumMeanError");
            if (element != null)
            {
                MaximumMeanError = double.Parse(element.Value, CultureInfo.InvariantCulture);
            }

            element = xElement.Element("DetectorStabilizationTime");
            if (element != null)
            {
                DetectorStabilizationTime = int.Parse(element.Value);
            }

            element = xElement.Element("ContrastMaximizationMaxRoughIterations");
            if (element != null)
            {
                ContrastMaximizationMaxRoughIterations = int.Parse(element.Value);
            }

            element = xElement.Element("ContrastMaximizationMaxExactIterations");
            if (element != null)
            {
                ContrastMaximizationMaxExactIterations = int.Parse(element.Value);
            }

            element = xElement.Element("ContrastMaximizationBlackLevel");
            if (element != null)
            {
                ContrastMaximizationBlackLevel = int.Parse(element.Value);
            }

            element = xElement.Element("ContrastMaximizationWhiteLevel");
            if (element != null)
            {
                ContrastMaximizationWhiteLevel = int.Parse(element.Value);
            }

            // BeamType falls back to ES through the helper rather than keeping the current value.
            BeamType = Utils.ReadEnumFromXML<BeamType>(xElement, "BeamType", BeamType.ES);

            element = xElement.Element("LogImages");
            if (element != null)
            {
                LogImages = bool.Parse(element.Value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether brightness of the contrast brightness setting is set to be optimized.
        /// </summary>
        /// <value>
        /// true if brightness optimization is turned ON; otherwise, false.
        /// </value>
        public bool OptimizeForBrightness
        {
            get
            {
                // The brightness offset is optimized in every mode except ForceGainOptimization
                // and ForceContrastMaximization.
                return AutoContrastBrightnessType == AutoContrastBrightnessType.Automatic ||
                       AutoContrastBrightnessType == AutoContrastBrightnessType.ForceOffsetOptimization ||
                       AutoContrastBrightnessType == AutoContrastBrightnessType.ForceOffsetOptimizationWithGainOptimization;
            }
        }

        /// <summary>
        /// Gets a value indicating whether gain of the contrast brightness setting is set to be optimized.
        /// </summary>
        /// <value>
        /// true if gain optimization is turned ON; otherwise, false.
        /// </value>
        public bool OptimizeGainForBrightness
        {
            get
            {
                // The gain is optimized during brightness tuning only in Automatic mode and in the
                // offset-with-gain mode.
                return AutoContrastBrightnessType == AutoContrastBrightnessType.Automatic ||
                       AutoContrastBrightnessType == AutoContrastBrightnessType.ForceOffsetOptimizationWithGainOptimization;
            }
        }

        private void OnTargetOffsetChanged()
        {
            // The ?. check skips the call when no handler is attached.
            TargetOffsetChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Holds the parameters for an auto stigmator run and converts them to and from XML. The
 * parameterless constructor sets the defaults, and every other constructor chains to it first. The
 * XML constructors then overwrite values through ReadFromXML, and the copy constructor does so
 * through CopyFrom, so any value the source does not supply keeps its default. WriteToXML emits
 * the same element names that ReadFromXML looks for. The DisplayName and Description attributes
 * give each property a label and help text.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using Fei.Common.Metadata;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoFunctionLibrarySem.Interfaces.Structures;


namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope_AutoSliceAndView.Settings
{
    internal class AutoStigmatorSettings : IAutoStigmatorSettings
    {
        /// <summary>
        /// Defaults that the other constructors rely on. For example, an XML element without
        /// RepeatCount or StigmationStep leaves them at 2 and 0.0004.
        /// </summary>
        public AutoStigmatorSettings()
        {
            Resolution = new AutoFunctionLibrarySem.Infrastructure.Structures.ImageResolution(1024,884,8);
            DwellTime = 5.0E-06;
            FrameCount = 1;
            LineIntegration = 1;
            ReducedAreaLocation =
                new AutoFunctionLibrarySem.Infrastructure.Structures.ReducedAreaLocation(0, 0, 0.25, 0.29);
            // Null HFW and ScanRotation mean no value is set, and WriteToXML then leaves out their
            // elements.
            HFW = null;
            BeamType = BeamType.Electron;
			IsPositionRandom = false;
            ScanRotation = null;
            AutoScanRotation90Degs = false;
            StartFromCenter = true;
            RepeatCount = 2;
            RepeatStepLoweringCoefficient = 0.75;
            StigmationStep = 0.0004;
            KeepScanrotation = true;
        }

        /// <summary>
        /// Defaults are applied first, then ReadFromXML. A missing required element throws, because
        /// Element returns null and .Value is read on it.
        /// </summary>
        public AutoStigmatorSettings(XElement xElement) : this()
        {
            ReadFromXML(xElement);
        }

        /// <summary>
        /// settingFile is a manifest resource name looked up in this class's own assembly. If no
        /// resource has that name, the stream is null and XDocument.Load throws. The using block
        /// disposes the stream once the document is loaded.
        /// </summary>
        public AutoStigmatorSettings(string settingFile) : this()
        {
            using (Stream stream = this.GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement root = XDocument.Load(stream).Root;
                ReadFromXML(root);
            }
        }

        public AutoStigmatorSettings(IAutoStigmatorSettings source) : this()
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Returns false and changes nothing when source is null or not IAutoStigmatorSettings.
        /// Type is not copied because it is a constant.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            var setting = source as IAutoStigmatorSettings;
            if (setting != null)
            {
                // Resolution becomes a new object built from the source's resolution. The source's
                // Resolution object is not shared.
                Resolution = new ImageResolution(setting.Resolution);
                DwellTime = setting.DwellTime;
                FrameCount = setting.FrameCount;
                LineIntegration = setting.LineIntegration;
                // ReducedAreaLocation is not replaced; the existing instance is copied into, so
                // anyone holding that instance sees the new values. This relies on the constructor
                // having created it.
                ReducedAreaLocation.CopyFrom(setting.ReducedAreaLocation);
                HFW = setting.HFW;
				BeamType = setting.BeamType;
				IsPositionRandom = setting.IsPositionRandom;
				ScanRotation = setting.ScanRotation;
                AutoScanRotation90Degs = setting.AutoScanRotation90Degs;
                StartFromCenter = setting.StartFromCenter;
                RepeatCount = setting.RepeatCount;
                RepeatStepLoweringCoefficient = setting.RepeatStepLoweringCoefficient;
                StigmationStep = setting.StigmationStep;
                KeepScanrotation = setting.KeepScanrotation;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty elementName falls back to "AutoStigmatorSettings". ReadFromXML does not check
        /// the Version attribute.
        /// </summary>
        public XElement WriteToXML(String elementName)
        {
            XElement xElement = new XElement((elementName == "") ? "AutoStigmatorSettings" : elementName,
                new XAttribute("Version", "2"),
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
                new XElement("KeepScanrotation", KeepScanrotation)
            );

            // Nullable values are written only when set, so an absent HFW or ScanRotation element
            // stands for null.
            if (HFW != null)
                xElement.Add(new XElement("HFW", HFW));

            if (ScanRotation != null)
                xElement.Add(new XElement("ScanRotation", ScanRotation));

            return xElement;
        }

        /// <summary>
        /// DwellTime, FrameCount, IsPositionRandom, AutoScanRotation90Degs and StartFromCenter must
        /// be present. LineIntegration, RepeatCount, RepeatStepLoweringCoefficient, StigmationStep
        /// and KeepScanrotation are optional and keep their current values when missing. Resolution
        /// and ReducedAreaLocation are replaced with new objects built from their child elements.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            // Doubles are parsed with the invariant culture, in which XElement writes them.
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = int.Parse(xElement.Element("FrameCount").Value);
            // LineIntegration is optional, so XML that lacks it still loads.
            XElement xe = xElement.Element("LineIntegration");
            if (xe != null)
                LineIntegration = int.Parse(xe.Value);
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            HFW = Utils.ReadNullableFromXML<double?>(xElement, "HFW");
            // bool.Parse ignores case, so it accepts the "true"/"false" text that XElement writes
            // for booleans.
            IsPositionRandom = bool.Parse(xElement.Element("IsPositionRandom").Value);
            ScanRotation = Utils.ReadNullableFromXML<double?>(xElement, "ScanRotation");
            AutoScanRotation90Degs = bool.Parse(xElement.Element("AutoScanRotation90Degs").Value);
            StartFromCenter = bool.Parse(xElement.Element("StartFromCenter").Value);
            // The xe variable is reused for each optional element: it is re-fetched, then parsed
            // only when not null.
            xe = xElement.Element("RepeatCount");
            if (xe != null)
                RepeatCount = int.Parse(xe.Value);
            xe = xElement.Element("RepeatStepLoweringCoefficient");
            if (xe != null)
                RepeatStepLoweringCoefficient = double.Parse(xe.Value, CultureInfo.InvariantCulture);
            xe = xElement.Element("StigmationStep");
            if (xe != null)
                StigmationStep = double.Parse(xe.Value, CultureInfo.InvariantCulture);
            // BeamType is read through a helper that is given Electron, the same value the
            // constructor uses.
            BeamType = Utils.ReadEnumFromXML(xElement, "BeamType", BeamType.Electron);
            xe = xElement.Element("KeepScanrotation");
            if (xe!=null)
                KeepScanrotation = bool.Parse(xe.Value);
        }

        /// <summary>
        /// Type is computed rather than stored, so it is never written to XML, read or copied.
        /// </summary>
        [DisplayName("Type of autofunction")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type { get { return AutoFunctionType.Stigmator; } }

        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto stigmator.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Dwell time")]
        [Description("Dwell time to be used for auto stigmator.")]
        public double DwellTime { get; set; }

        [DisplayName("Number of Frames")]
        [Description("Number of Frames used during auto stigmator.")]
        public int FrameCount { get; set; }

        [DisplayName("Line Integration")]
        [Description("Line Integration used during auto stigmator.")]
        public int LineIntegration { get; set; }

        [DisplayName("Reduced area location")]
        [Description("Location of the reduced area used for auto stigmator.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        [DisplayName("HFW")]
        [Description("Different HFW to be used for auto stigmator.")]
        public double? HFW { get; set; }

		/// <summary>
		/// Saved and restored by WriteToXML, ReadFromXML and CopyFrom like the other flags. In
		/// ReadFromXML it is required, not optional.
		/// </summary>
		[DisplayName("Position is random")]
		[Description("Indicates whether random position of reduced area should be used every time when executed.")]
		public bool IsPositionRandom { get; set; }

        [DisplayName("Scan Rotation")]
        [Description("Scan Rotation to be used during auto stigmator.")]
        public double? ScanRotation { get; set; }

        [DisplayName("Auto Scan Rotation 90°")]
        [Description("Whether automatic scan rotation 90° should be used during auto stigmator. Rotation is performed every time when executed.")]
        public bool AutoScanRotation90Degs { get; set; }

        /// <summary>
        /// Its XML element is required by ReadFromXML, unlike RepeatCount and the values after it.
        /// </summary>
        [DisplayName("Start from center")]
        [Description("Whether the process starts from the center of the stigmation center controls or from the actual value.")]
        public bool StartFromCenter { get; set; }

        /// <summary>
        /// Defaults to 2. It is an int parsed without a culture argument.
        /// </summary>
        [DisplayName("Repeat count")]
        [Description("How many times should the stigmator tuning process be repeated. Increase if stigmator is very off on the microscope.")]
        public int RepeatCount { get; set; }

        /// <summary>
        /// Defaults to 0.75 and is parsed with the invariant culture when present.
        /// </summary>
        [DisplayName("Repeat step lowering")]
        [Description("Each repeat cycle the algorithm step is lowered by this coefficient. Lowering the value may create more exact results on well aligned tool, but lowering the value too much may cause algorithm malfunction.")]
        public double RepeatStepLoweringCoefficient { get; set; }

        /// <summary>
        /// Defaults to 0.0004. WriteToXML emits it through XElement, and ReadFromXML parses it with
        /// the invariant culture.
        /// </summary>
        [DisplayName("Stigmation step")]
        [Description("Basic step the algorithm uses while searching for the optimal stigmation value.")]
        public double StigmationStep { get; set; }

	    [DisplayName("Beam Type")]
	    [Description("Beam type")]
		public BeamType BeamType { get; set; }

        /// <summary>
        /// Unlike the other settings it has no DisplayName or Description attributes, but it is
        /// still written, read as an optional element and copied.
        /// </summary>
        public bool KeepScanrotation { get; set; }
    }
}

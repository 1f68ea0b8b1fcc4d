/*
 * Holds the parameters for one auto-stigmator run, with defaults set by the parameterless
 * constructor that every other constructor chains to before overwriting values from an XML
 * element, an embedded resource or another settings object. WriteToXML and ReadFromXML form a
 * round trip: writing emits every value but leaves out HFW and ScanRotation when they are null,
 * while reading treats several elements as optional and keeps the current value when they are
 * missing. CopyFrom copies value by value from any IAutoStigmatorSettings and reports false for
 * other settings types.
 */
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Common.Metadata;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_AutoSliceAndView.Settings
{
    internal class AutoStigmatorSettings : IAutoStigmatorSettings
    {
        /// <summary>
        /// These defaults also fill in for optional elements that ReadFromXML skips when they are
        /// absent, so changing one changes how older XML without that element is read.
        /// </summary>
        public AutoStigmatorSettings()
        {
            Resolution = new ImageResolution(1024, 884, 8);
            DwellTime = 5.0E-06;
            FrameCount = 1;
            LineIntegration = 1;
            ReducedAreaLocation = new ReducedAreaLocation(0, 0, 0.25, 0.29);
            // Null means no override; WriteToXML omits the HFW and ScanRotation elements entirely
            // while they stay null.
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
        /// Chaining to this() first matters because ReadFromXML leaves optional elements untouched,
        /// so their constructor defaults survive when the XML lacks them.
        /// </summary>
        public AutoStigmatorSettings(XElement xElement) : this()
        {
            ReadFromXML(xElement);
        }

        public AutoStigmatorSettings(string settingFile) : this()
        {
            // The argument is a manifest resource name inside this class's assembly, not a disk
            // path; a name that matches no resource yields a null stream and loading then throws.
            using (var stream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                var xElement = XDocument.Load(stream).Root;
                ReadFromXML(xElement);
            }
        }

        public AutoStigmatorSettings(IAutoStigmatorSettings source) : this()
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Returns true after overwriting every setting except Type, which is fixed; a source of
        /// another settings type leaves this object unchanged and returns false.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            if (source is IAutoStigmatorSettings src)
            {
                // A new ImageResolution is built, so later edits to the source's resolution do not
                // reach this object.
                Resolution = new ImageResolution(src.Resolution);
                DwellTime = src.DwellTime;
                FrameCount = src.FrameCount;
                LineIntegration = src.LineIntegration;
                // Unlike Resolution, the reduced area is copied into the existing instance rather
                // than replaced, so any other holder of this object's ReducedAreaLocation sees the
                // new values.
                ReducedAreaLocation.CopyFrom(src.ReducedAreaLocation);
                HFW = src.HFW;
                BeamType = src.BeamType;
                IsPositionRandom = src.IsPositionRandom;
                ScanRotation = src.ScanRotation;
                AutoScanRotation90Degs = src.AutoScanRotation90Degs;
                StartFromCenter = src.StartFromCenter;
                RepeatCount = src.RepeatCount;
                RepeatStepLoweringCoefficient = src.RepeatStepLoweringCoefficient;
                StigmationStep = src.StigmationStep;
                KeepScanrotation = src.KeepScanrotation;
                return true;
            }
            return false;
        }

        public XElement WriteToXML(string elementName)
        {
            // An empty elementName falls back to "AutoStigmatorSettings". Double content is
            // written by XElement in invariant XML format, which matches the InvariantCulture
            // parsing in ReadFromXML, and bools come out as "true" or "false", which bool.Parse
            // accepts. ReadFromXML never reads the Version attribute.
            XElement ret = new XElement(elementName == "" ? "AutoStigmatorSettings" : elementName,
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
            // Omitting the element is how a null HFW is stored, so a reader must treat absence as
            // null.
            if (HFW != null)
            {
                ret.Add(new XElement("HFW", HFW));
            }
            if (ScanRotation != null)
            {
                ret.Add(new XElement("ScanRotation", ScanRotation));
            }
            return ret;
        }

        public void ReadFromXML(XElement xElement)
        {
            // Resolution, DwellTime, FrameCount, ReducedAreaLocation, IsPositionRandom,
            // AutoScanRotation90Degs and StartFromCenter are required: a missing element makes
            // Element return null and the following .Value access throws before later values are
            // read.
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            DwellTime = Double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = Int32.Parse(xElement.Element("FrameCount").Value);
            // Optional: when absent, LineIntegration keeps whatever this object already holds,
            // which is the constructor default of 1 when called from a constructor.
            var lineIntegration = xElement.Element("LineIntegration");
            if (lineIntegration != null)
            {
                LineIntegration = Int32.Parse(lineIntegration.Value);
            }
            // Here a fresh instance replaces the reduced area, whereas CopyFrom writes into the
            // existing one.
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            HFW = Utils.ReadNullableFromXML<double?>(xElement, "HFW");
            IsPositionRandom = bool.Parse(xElement.Element("IsPositionRandom").Value);
            ScanRotation = Utils.ReadNullableFromXML<double?>(xElement, "ScanRotation");
            AutoScanRotation90Degs = bool.Parse(xElement.Element("AutoScanRotation90Degs").Value);
            StartFromCenter = bool.Parse(xElement.Element("StartFromCenter").Value);
            // RepeatCount, RepeatStepLoweringCoefficient and StigmationStep are each optional in
            // the same way, keeping 2, 0.75 and 0.0004 after construction when missing.
            var repeatCount = xElement.Element("RepeatCount");
            if (repeatCount != null)
            {
                RepeatCount = Int32.Parse(repeatCount.Value);
            }
            var repeatLoweringCoefficient = xElement.Element("RepeatStepLoweringCoefficient");
            if (repeatLoweringCoefficient != null)
            {
                RepeatStepLoweringCoefficient = double.Parse(repeatLoweringCoefficient.Value, CultureInfo.InvariantCulture);
            }
            var stigmationStep = xElement.Element("StigmationStep");
            if (stigmationStep != null)
            {
                StigmationStep = double.Parse(stigmationStep.Value, CultureInfo.InvariantCulture);
            }
            // Electron is passed as the fallback, matching the constructor default.
            BeamType = Utils.ReadEnumFromXML<BeamType>(xElement, "BeamType", BeamType.Electron);
            // The local shares the property's name, so the assignment below needs this. to reach
            // the property instead of the XElement variable.
            var KeepScanrotation = xElement.Element("KeepScanrotation");
            if (KeepScanrotation != null)
            {
                this.KeepScanrotation = bool.Parse(KeepScanrotation.Value);
            }
        }

        #region IAutoStigmatorSettings implementation

        /// <summary>
        /// Type is computed, never written to XML and never copied, so it is always Stigmator.
        /// </summary>
        [DisplayName("Type of autofunction"), Description("Type of auto function.")]
        public AutoFunctionType Type { get { return AutoFunctionType.Stigmator; } }

        [DisplayName("Resolution"), Description("Resolution to be used during auto stigmator.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Dwell time"), Description("Dwell time to be used for auto stigmator.")]
        public double DwellTime { get; set; }

        [DisplayName("Number of Frames"), Description("Number of Frames used during auto stigmator.")]
        public int FrameCount { get; set; }

        [DisplayName("Line Integration"), Description("Line Integration used during auto stigmator.")]
        public int LineIntegration { get; set; }

        [DisplayName("Reduced area location"), Description("Location of the reduced area used for auto stigmator.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        /// <summary>
        /// Null means no separate HFW is stored for the stigmator run.
        /// </summary>
        [DisplayName("HFW"), Description("Different HFW to be used for auto stigmator.")]
        public double? HFW { get; set; }

        [DisplayName("Position is random"), Description("Indicates whether random position of reduced area should be used every time when executed.")]
        public bool IsPositionRandom { get; set; }

        [DisplayName("Scan Rotation"), Description("Scan Rotation to be used during auto stigmator.")]
        public double? ScanRotation { get; set; }

        [DisplayName("Auto Scan Rotation 90°"), Description("Whether automatic scan rotation 90° should be used during auto stigmator. Rotation is performed every time when executed.")]
        public bool AutoScanRotation90Degs { get; set; }

        [DisplayName("Start from center"), Description("Whether the process starts from the center of the stigmation center controls or from the actual value.")]
        public bool StartFromCenter { get; set; }

        /// <summary>
        /// Optional in XML; the constructor default is 2.
        /// </summary>
        [DisplayName("Repeat count"), Description("How many times should the stigmator tuning process be repeated. Increase if stigmator is very off on the microscope.")]
        public int RepeatCount { get; set; }

        /// <summary>
        /// Optional in XML; the constructor default is 0.75.
        /// </summary>
        [DisplayName("Repeat step lowering"), Description("Each repeat cycle the algorithm step is lowered by this coefficient. Lowering the value may create more exact results on well aligned tool, but lowering the value too much may cause algorithm malfunction.")]
        public double RepeatStepLoweringCoefficient { get; set; }

        /// <summary>
        /// Optional in XML; the constructor default is 0.0004.
        /// </summary>
        [DisplayName("Stigmation step"), Description("Basic step the algorithm uses while searching for the optimal stigmation value.")]
        public double StigmationStep { get; set; }

        /// <summary>
        /// Written by name through the enum's string form and read back with Electron as fallback.
        /// </summary>
        [DisplayName("Beam Type"), Description("Beam type used to perform the autofunction")]
        public BeamType BeamType { get; set; }

        /// <summary>
        /// Optional in XML with a default of true; the description states that setting it to false
        /// changes scan rotation during the run.
        /// </summary>
        [DisplayName("Keep Scanrotation"), Description("Can simulate XT platform stigmator that changes scanrotation, by setting value to false")]
        public bool KeepScanrotation { get; set; }
        #endregion
    }
}

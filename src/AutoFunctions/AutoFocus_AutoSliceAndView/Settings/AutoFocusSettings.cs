using System;
using System.Windows;
using System.Xml.Linq;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Globalization;
using Fei.Applications.SAL;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Infrastructure.Utilities;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.Settings
{
    /// <summary>
    /// Auto focus settings
    /// </summary>
    public class AutoFocusSettings : IXmlSettings
    {
        #region IXmlSettings members
        /// <summary>
        /// Gets the type of auto function.
        /// </summary>
        /// <value>
        /// The type of auto function.
        /// </value>
        [DisplayName(@"Type of Autofunction")]
        [Description(@"Type of autofunction.")]
        public AutoFunctionType Type { get { return AutoFunctionType.Focus; } }

        /// <summary>
        /// Gets or sets a value indicating whether [use live]. Determines if we will use grab frame or live
        /// acquisition during the auto focus process.
        /// </summary>
        /// <value><c>true</c> if [use live]; otherwise, <c>false</c>.</value>
        [DisplayName(@"Acquisition Mode")]
        [Description(@"Live acquisition or grab frame.")]
        public AcquisitionMode AcquisitionMode { get; set; }

        /// <summary>
        /// Type of dwell time to use during the auto focus cycle.
        /// </summary>
        /// <value>Dwell time used during the auto focus cycle.</value>
        [DisplayName(@"Dwell Time")]
        [Description(@"Dwell time to be used for auto focus.")]
        public Time DwellTime { get; set; }

        /// <summary>
        /// Gets or sets the number of frames to acquire during one iteration of auto focus cycle.
        /// </summary>
        /// <value>
        /// Number of frames.
        /// </value>
        [DisplayName(@"Number of Frames")]
        [Description(@"Number of frames used during auto focus.")]
        public int FrameCount { get; set; }

        /// <summary>
        /// Gets or sets the line integration.
        /// </summary>
        /// <value>
        /// The line integration.
        /// </value>
        [DisplayName(@"Line Integration")]
        [Description(@"Line integration used during auto focus.")]
        public int LineIntegration { get; set; }

        /// <summary>
        /// Gets or sets the resolution used when auto focus cycle is executed.
        /// </summary>
        /// <value>The resolution.</value>
        [DisplayName(@"Resolution")]
        [Description(@"Resolution to be used during auto focus.")]
        public ScanResolution Resolution { get; set; }

        /// <summary>
        /// The bounds that define the area parameters for which the evaluation of
        /// image quality is done.
        /// </summary>
        /// <value>The reduced area.</value>
        [DisplayName(@"Reduced Area")]
        [Description(@"Location of the reduced area used for auto focus.")]
        public Rect ReducedArea { get; set; }

        /// <summary>
        /// Gets or sets the color bits setting.
        /// </summary>
        /// <value>Color bits (8 or 16).</value>
        [DisplayName(@"Color Depth")]
        [Description(@"Number of bits per pixel - 8 or 16.")]
        public int ColorDepth { get; set; }

        /// <summary>
        /// WD sampling step.
        /// </summary>
        /// <value>The wd increment.</value>
        [DisplayName(@"WD Sampling Step")]
        [Description(@"Initial and the most fine step used by the algorithm while searching for the optimal focus.")]
        public Length WdStep { get; set; }

        /// <summary>
        /// Number of WD sampling steps during one sweep. 
        /// </summary>
        /// <value>
        /// The number of samples used for WD optimum search.
        /// </value>
        [DisplayName(@"Number of Sampling Steps")]
        [Description(@"Number of WD sampling steps during one sweep.")]
        public int SampleCount { get; set; }

        /// <summary>
        /// Gets or sets the beam type.
        /// </summary>
        /// <value>
        /// The type of the beam.
        /// </value>
        [DisplayName(@"Beam Type")]
        [Description(@"Beam Type")]
        public BeamType BeamType { get; set; }

        /// <summary>
        /// Gain whether to log images or not.
        /// </summary>
        /// <value>
        /// <c>True</c> to log, <c>false</c> otherwise.
        /// </value>
        [DisplayName(@"Log Images")]
        [Description("Whether to log acquired images or not.")]
        public bool LogImages { get; set; }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoFocusSettings"/> class.
        /// </summary>
        public AutoFocusSettings()
        {
            // These defaults also apply to XML loading, because the XElement and resource
            // constructors chain here before reading. Elements that ReadFromXML treats as optional
            // keep these values.
            this.AcquisitionMode = AcquisitionMode.Live;
            this.DwellTime = new Time(3, Fei.Common.Types.SIPrefix.Micro);
            this.FrameCount = 1;
            this.LineIntegration = 1;
            this.Resolution = ScanResolution.Preset_1024x884;
            // The area covers x 0.4–0.6 and y 0.45–0.55, which is centred on (0.5, 0.5).
            this.ReducedArea = new Rect(new Point(0.4, 0.45), new Size(0.2, 0.1));
            this.ColorDepth = 8;
            this.WdStep = new Length(1, Fei.Common.Types.SIPrefix.Micro);
            this.SampleCount = 12;
            this.BeamType = BeamType.Electron;
            this.LogImages = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoFocusSettings"/> class.
        /// </summary>
        /// <param name="xElement">XML element defining auto focus column settings.</param>
        public AutoFocusSettings(XElement xElement) : this()
        {
            this.ReadFromXML(xElement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoFocusSettings"/> class.
        /// </summary>
        /// <param name="settingFile">The setting file.</param>
        public AutoFocusSettings(String settingFile) : this()
        {
            // settingFile is an embedded manifest resource name, not a disk path. When no such
            // resource exists the stream is null and XDocument.Load throws.
            using (Stream stream = this.GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XDocument xdoc = XDocument.Load(stream);

                XElement xElement = xdoc.Root;
                this.ReadFromXML(xElement);
            }
        }

        /// <summary>
        /// This constructor does not chain to this(), so every value comes from CopyFrom. A null
        /// source leaves all properties at their type defaults.
        /// </summary>
        public AutoFocusSettings(AutoFocusSettings source) 
        {
            CopyFrom(source);
        }

        #region IXmlSettings methods
        /// <summary>
        /// Copies values from source object settings.
        /// </summary>
        /// <param name="source">Source object to get settings values from.</param>
        /// <returns>True - if source is compatible source, false otherwise.</returns>
        public bool CopyFrom(ISettings source)
        {
            // Any other ISettings type returns false and leaves this instance unchanged.
            AutoFocusSettings settings = source as AutoFocusSettings;
            if (settings != null)
            {
                this.AcquisitionMode = settings.AcquisitionMode;
                this.DwellTime = settings.DwellTime;
                this.FrameCount = settings.FrameCount;
                this.LineIntegration = settings.LineIntegration;
                // Resolution is cloned, so changes to this copy's resolution object do not reach
                // the source.
                this.Resolution = (ScanResolution)settings.Resolution.Clone();
                this.ReducedArea = new Rect(settings.ReducedArea.Location, settings.ReducedArea.Size);
                this.ColorDepth = settings.ColorDepth;
                this.WdStep = settings.WdStep;
                this.SampleCount = settings.SampleCount;
                this.BeamType = settings.BeamType;
                this.LogImages = settings.LogImages;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves data into xml element.
        /// </summary>
        /// <param name="name">Name of xml element</param>
        /// <returns>
        /// Xml element
        /// </returns>
        public XElement WriteToXML(string name = "")
        {
            // An empty name gives the element name "AutoFocusSettings". DwellTime and WdStep are
            // written as bare numbers. ReadFromXML rebuilds them with the one-argument Time and
            // Length constructors, so a round trip depends on those constructors using the same
            // unit as Value.
            XElement element = new XElement(
                name == "" ? "AutoFocusSettings" : name,
                new XAttribute("Version", "1"),
                new XElement("AcquisitionMode", this.AcquisitionMode),
                new XElement("DwellTime", this.DwellTime.Value),
                new XElement("FrameCount", this.FrameCount),
                new XElement("LineIntegration", this.LineIntegration),                
                Utils.WriteToXML(this.Resolution, "Resolution"),
                Utils.WriteToXML(this.ReducedArea, "ReducedArea"),
                new XElement("ColorDepth", this.ColorDepth),
                new XElement("WdStep", this.WdStep.Value),
                new XElement("SampleCount", this.SampleCount),
                new XElement("BeamType", this.BeamType),
                new XElement("LogImages", this.LogImages));
            return element;
        }

        /// <summary>
        /// Reads data from xml element and sets the values.
        /// </summary>
        /// <param name="xElement">Xml element containing values.</param>
        public void ReadFromXML(XElement xElement)
        {
            // AcquisitionMode and BeamType get a fallback of Live and Electron. DwellTime,
            // FrameCount, ColorDepth, SampleCount and LogImages are required: a missing element
            // makes .Value throw NullReferenceException.
            this.AcquisitionMode = Utils.ReadEnumFromXML<AcquisitionMode>
                        (xElement, "AcquisitionMode", AcquisitionMode.Live);
            this.DwellTime = new Time(double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture));
            this.FrameCount = int.Parse(xElement.Element("FrameCount").Value);
            var element  = xElement.Element("LineIntegration");
            if (element != null)
            {
                // When the element is absent, LineIntegration keeps its current value, which is 1
                // when reached through the chained constructors.
                this.LineIntegration = int.Parse(element.Value);
            }
            this.Resolution = Utils.ReadScanResolutionFromXML(xElement, "Resolution");
            this.ReducedArea = Utils.ReadRectFromXML(xElement, "ReducedArea");            
            this.ColorDepth = int.Parse(xElement.Element("ColorDepth").Value);
            element = xElement.Element("WdStep");
            if (element != null)
            {
                // When the element is absent, WdStep keeps its current value, which is 1 µm when
                // reached through the chained constructors.
                this.WdStep = new Length(double.Parse(element.Value, CultureInfo.InvariantCulture));
            }
            this.SampleCount = int.Parse(xElement.Element("SampleCount").Value);
            this.BeamType = Utils.ReadEnumFromXML<BeamType>(xElement, "BeamType", BeamType.Electron);
            // bool.Parse ignores case, so it accepts the "true"/"false" text that WriteToXML
            // produces.
            this.LogImages = bool.Parse(xElement.Element("LogImages").Value);
        }
        #endregion
    }
}

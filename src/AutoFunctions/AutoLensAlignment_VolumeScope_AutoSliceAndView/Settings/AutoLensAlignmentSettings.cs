/*
 * Holds the acquisition and search parameters for the lens alignment auto function and moves them
 * between code, XML and another settings object. Every constructor first runs the parameterless
 * one, so defaults are in place before XML or a source object overwrites them. That ordering is
 * what lets ReadFromXML leave absent optional elements untouched. WriteToXML emits every stored
 * property, so its output can be read back by ReadFromXML. CopyFrom takes all values from any
 * IAutoLensAlignmentSettings.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView.Settings
{
    public class AutoLensAlignmentSettings : IAutoLensAlignmentSettings
    {
        /// <summary>
        /// These defaults are the values a new object starts from, and the other constructors rely
        /// on them through this() before they read XML or copy from a source.
        /// </summary>
        public AutoLensAlignmentSettings()
        {
            Resolution = new ImageResolution(1024, 884, 8);
            DwellTime = 0.000003;
            FrameCount = 1;
            LineIntegration = 1;

            // CopyFrom writes into this existing instance instead of replacing it, so it has to be
            // created here before CopyFrom can run on a new object.
            ReducedAreaLocation = new ReducedAreaLocation(0, 0, 0.25, 0.29);
            WobblingType = AutoLensAlignmentWobblingType.WD;
            HVSetStabilizationTimeMS = 800;
            MinHVStep = 0.125;// equivalent to 64 units
            MaxStepCountForHVStepSearch = 4;
            MinLAStepLimitsFractionHV = 50;
            MinWDStep = 115;// value in pixels which is transformed to meters according to the current WD
        }

        public AutoLensAlignmentSettings(XElement xElement)
            : this()
        {
            // Optional elements that are missing from the XML keep the constructor defaults set by
            // this().
            ReadFromXML(xElement);
        }

        public AutoLensAlignmentSettings(string settingFile)
            : this()
        {
            // The name must match an embedded resource in the assembly that declares the runtime
            // type of this object, which for a subclass is the subclass's assembly.
            using (var s = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                var element = XDocument.Load(s).Root;
                ReadFromXML(element);
            }
        }

        public AutoLensAlignmentSettings(IAutoLensAlignmentSettings source)
            : this()
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Returns false and changes nothing when source is not an IAutoLensAlignmentSettings, and
        /// also when it is null, since the as cast yields null in both cases.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            var settings = source as IAutoLensAlignmentSettings;
            if (settings == null)
            {
                return false;
            }

            // Resolution gets a new object built from the source's resolution rather than the
            // source's reference, whereas ReducedAreaLocation below is updated in place.
            Resolution = new ImageResolution(settings.Resolution);
            DwellTime = settings.DwellTime;
            FrameCount = settings.FrameCount;
            LineIntegration = settings.LineIntegration;
            ReducedAreaLocation.CopyFrom(settings.ReducedAreaLocation);
            WobblingType = settings.WobblingType;
            HVSetStabilizationTimeMS = settings.HVSetStabilizationTimeMS;
            MinHVStep = settings.MinHVStep;
            MaxStepCountForHVStepSearch = settings.MaxStepCountForHVStepSearch;
            MinLAStepLimitsFractionHV = settings.MinLAStepLimitsFractionHV;
            MinWDStep = settings.MinWDStep;
            return true;
        }

        public XElement WriteToXML(string elementName)
        {
            // An empty name falls back to the default element name. The Version attribute is
            // written, but ReadFromXML does not check it. Doubles passed to XElement are formatted
            // independently of culture, which matches the invariant-culture parsing in
            // ReadFromXML.
            return new XElement(elementName == "" ? "AutoLensAlignmentSettings" : elementName,
                new XAttribute("Version", "1"),
                Resolution.WriteToXML("Resolution"),
                new XElement("DwellTime", DwellTime),
                new XElement("FrameCount", FrameCount),
                new XElement("LineIntegration", LineIntegration),
                ReducedAreaLocation.WriteToXML("ReducedAreaLocation"),
                new XElement("WobblingType", WobblingType),
                new XElement("HVSetStabilizationTimeMS", HVSetStabilizationTimeMS),
                new XElement("MinHVStep", MinHVStep),
                new XElement("MaxStepCountForHVStepSearch", MaxStepCountForHVStepSearch),
                new XElement("MinLAStepLimitsFractionHV", MinLAStepLimitsFractionHV),
                new XElement("MinWDStep", MinWDStep)
            );
        }

        /// <summary>
        /// Resolution, DwellTime, FrameCount and ReducedAreaLocation are required: without them
        /// this throws. The other elements are optional and keep their current values when absent.
        /// Floating-point numbers are parsed with the invariant culture.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = int.Parse(xElement.Element("FrameCount").Value);
            var tempElement = xElement.Element("LineIntegration");
            if (tempElement != null)
            {
                LineIntegration = int.Parse(tempElement.Value);
            }
            // Unlike CopyFrom, this replaces the ReducedAreaLocation object, so code still holding
            // the previous instance does not see the values read here.
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            tempElement = xElement.Element("WobblingType");
            if (tempElement != null)
            {
                // The presence check above decides whether WobblingType changes at all; the helper
                // is given WD as its fallback value.
                WobblingType = xElement.ReadEnumFromXML<AutoLensAlignmentWobblingType>("WobblingType", AutoLensAlignmentWobblingType.WD);
            }
            tempElement = xElement.Element("HVSetStabilizationTimeMS");
            if (tempElement != null)
            {
                HVSetStabilizationTimeMS = int.Parse(tempElement.Value);
            }
            tempElement = xElement.Element("MinHVStep");
            if (tempElement != null)
            {
                MinHVStep = double.Parse(tempElement.Value, CultureInfo.InvariantCulture);
            }
            tempElement = xElement.Element("MaxStepCountForHVStepSearch");
            if (tempElement != null)
            {
                MaxStepCountForHVStepSearch = int.Parse(tempElement.Value);
            }
            tempElement = xElement.Element("MinLAStepLimitsFractionHV");
            if (tempElement != null)
            {
                MinLAStepLimitsFractionHV = double.Parse(tempElement.Value, CultureInfo.InvariantCulture);
            }
            tempElement = xElement.Element("MinWDStep");
            if (tempElement != null)
            {
                MinWDStep = double.Parse(tempElement.Value, CultureInfo.InvariantCulture);
            }


        }

        /// <summary>
        /// Fixed for this class and absent from both the XML and CopyFrom, so settings data cannot
        /// change it.
        /// </summary>
        [DisplayName("Type of autofunction"), Description("Type of auto function.")]
        public AutoFunctionType Type { get { return AutoFunctionType.LensAlignment; } }

        [DisplayName("Resolution"), Description("Resolution to be used during auto lens alignment.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Dwell time"), Description("Dwell time to be used for auto lens alignment.")]
        public double DwellTime { get; set; }

        [DisplayName("Number of Frames"), Description("Number of Frames used during auto lens alignment.")]
        public int FrameCount { get; set; }

        [DisplayName("Line Integration"), Description("Line Integration used during auto lens alignment.")]
        public int LineIntegration { get; set; }

        [DisplayName("Reduced area location"), Description("Location of the reduced area used for auto lens alignment.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        [DisplayName("Modulation type"), Description("Type of modulation used for lens aligment.")]
        public AutoLensAlignmentWobblingType WobblingType { get; set; }

        public int HVSetStabilizationTimeMS { get; set; }

        public double MinHVStep { get; set; }

        public int MaxStepCountForHVStepSearch { get; set; }

        public double MinLAStepLimitsFractionHV { get; set; }

        [DisplayName("Minimal WD Step"),
        Description("Value in pixels (will be transformed to meters according to the current WD sensitivity) which indicates initial WD step for the noticeable WD step search phase")]
        public double MinWDStep { get; set; }
    }
}

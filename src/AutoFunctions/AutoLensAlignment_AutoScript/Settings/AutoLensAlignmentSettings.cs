/*
 * Holds the tunable parameters for automatic lens alignment and moves them between defaults, XML
 * and other settings objects. The parameterless constructor sets every default, and each other
 * constructor chains to it before reading, so any value absent from the input keeps its default.
 * ReadFromXML reads Resolution, DwellTime, FrameCount and ReducedAreaLocation without a null
 * check, but the other elements are read only when present, so files that lack the later elements
 * still load. WriteToXML emits every serialized property under a Version attribute, using the same
 * element names that ReadFromXML looks up.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript.Settings
{
    public class AutoLensAlignmentSettings : IAutoLensAlignmentSettings
    {
        [DisplayName("Type of autofunction")]
        [Description("Type of autofunction.")]
        public AutoFunctionType Type => AutoFunctionType.LensAlignment;

        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto lens alignment.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Dwell time")]
        [Description("Dwell time to be used for auto lens alignment.")]
        public double DwellTime { get; set; }

        [DisplayName("Number of Frames")]
        [Description("Number of Frames used during auto lens alignment.")]
        public Int32 FrameCount { get; set; }

        [DisplayName("Line Integration")]
        [Description("Line Integration used during auto lens alignment.")]
        public Int32 LineIntegration { get; set; }

        [DisplayName("Reduced area location")]
        [Description("Location of the reduced area used for auto lens alignment.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        [DisplayName("Modulation type")]
        [Description("Type of modulation used for lens alignment.")]
        public AutoLensAlignmentWobblingType WobblingType { get; set; }

        public int HVSetStabilizationTimeMS { get; set; }
        public double MinHVStep { get; set; }
        public int MaxStepCountForHVStepSearch { get; set; }
        public double MinLAStepLimitsFractionHV { get; set; }

        [DisplayName("Minimal WD Step")]
        [Description("Value in pixels (will be transformed to meters according to the current WD sensitivity) which indicates initial WD step for the noticeable WD step search phase")]
        public double MinWDStep { get; set; }

        public AutoLensAlignmentSettings()
        {
            Resolution = new ImageResolution(1024, 884, 8);
            DwellTime = 3e-6;
            FrameCount = 1;
            LineIntegration = 1;
            ReducedAreaLocation = new ReducedAreaLocation(0, 0, 0.25, 0.29);
            // WD is also the fallback value handed to ReadEnumFromXML when the WobblingType
            // element is read.
            WobblingType = AutoLensAlignmentWobblingType.WD;

            HVSetStabilizationTimeMS = 800;
            MinHVStep = 0.125;
            MaxStepCountForHVStepSearch = 4;
            MinLAStepLimitsFractionHV = 50;
            MinWDStep = 115;
        }

        /// <summary>
        /// The defaults are set first, so this XML only needs to hold the elements it wants to
        /// override among the optional ones.
        /// </summary>
        public AutoLensAlignmentSettings(XElement xElement) : this()
        {
            ReadFromXML(xElement);
        }

        /// <summary>
        /// settingFile is the name of an embedded manifest resource in the assembly that defines
        /// the runtime type, not a disk path; if no resource has that name, the stream is null and
        /// XDocument.Load throws.
        /// </summary>
        public AutoLensAlignmentSettings(string settingFile) : this()
        {
            using (Stream stream = this.GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement settingXML = XDocument.Load(stream).Root;
                ReadFromXML(settingXML);
            }
        }

        public AutoLensAlignmentSettings(IAutoLensAlignmentSettings source) : this()
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Accepts any ISettings but copies only from an IAutoLensAlignmentSettings; for any other
        /// source it returns false and leaves this object unchanged. Resolution is replaced by a
        /// new object built from the source, while the existing ReducedAreaLocation object is kept
        /// and its CopyFrom is called, so holders of that object keep the same reference.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            var sourceAsAutoLensAlignmentSettings = source as IAutoLensAlignmentSettings;

            if (sourceAsAutoLensAlignmentSettings != null)
            {
                Resolution = new ImageResolution(sourceAsAutoLensAlignmentSettings.Resolution);
                DwellTime = sourceAsAutoLensAlignmentSettings.DwellTime;
                FrameCount = sourceAsAutoLensAlignmentSettings.FrameCount;
                LineIntegration = sourceAsAutoLensAlignmentSettings.LineIntegration;
                ReducedAreaLocation.CopyFrom(sourceAsAutoLensAlignmentSettings.ReducedAreaLocation);
                WobblingType = sourceAsAutoLensAlignmentSettings.WobblingType;
                HVSetStabilizationTimeMS = sourceAsAutoLensAlignmentSettings.HVSetStabilizationTimeMS;
                MinHVStep = sourceAsAutoLensAlignmentSettings.MinHVStep;
                MaxStepCountForHVStepSearch = sourceAsAutoLensAlignmentSettings.MaxStepCountForHVStepSearch;
                MinLAStepLimitsFractionHV = sourceAsAutoLensAlignmentSettings.MinLAStepLimitsFractionHV;
                MinWDStep = sourceAsAutoLensAlignmentSettings.MinWDStep;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An empty name falls back to the class name, so WriteToXML("") yields an
        /// AutoLensAlignmentSettings element with Version="1". LINQ to XML formats the numeric
        /// contents culture-invariantly, and WobblingType is written as its enum name.
        /// </summary>
        public XElement WriteToXML(string elementName)
        {
            XElement settingXML = new XElement(elementName == "" ? "AutoLensAlignmentSettings" : elementName,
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

            return settingXML;
        }

        public void ReadFromXML(XElement xElement)
        {
            // This element and the next three are required; if one is missing, its lookup yields
            // null and the read fails.
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            // Decimal values are parsed with the invariant culture, matching the format in which
            // they are written.
            DwellTime = Double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);    
            FrameCount = Int32.Parse(xElement.Element("FrameCount").Value);

            // LineIntegration is optional. When this method is called directly on an existing
            // object, a missing optional element keeps the current value rather than the default.
            XElement xElementLineIntegration = xElement.Element("LineIntegration");
            if (xElementLineIntegration != null)
            {
                LineIntegration = Int32.Parse(xElementLineIntegration.Value);
            }

            // Unlike CopyFrom, this step replaces the ReducedAreaLocation object instead of
            // updating the existing one.
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));

            XElement xElementTemp = xElement.Element("WobblingType");
            if (xElementTemp != null)
            {
                // The helper receives the parent element and the element name, not xElementTemp,
                // with WD as its default.
                WobblingType = Utils.ReadEnumFromXML<AutoLensAlignmentWobblingType>(xElement, "WobblingType", AutoLensAlignmentWobblingType.WD);
            }

            // The remaining optional elements follow the same pattern, reusing xElementTemp for
            // each lookup.
            xElementTemp = xElement.Element("HVSetStabilizationTimeMS");
            if (xElementTemp != null)
            {
                HVSetStabilizationTimeMS = Int32.Parse(xElementTemp.Value);
            }

            xElementTemp = xElement.Element("MinHVStep");
            if (xElementTemp != null)
            {
                MinHVStep = Double.Parse(xElementTemp.Value, CultureInfo.InvariantCulture);
            }

            xElementTemp = xElement.Element("MaxStepCountForHVStepSearch");
            if (xElementTemp != null)
            {
                MaxStepCountForHVStepSearch = Int32.Parse(xElementTemp.Value);
            }

            xElementTemp = xElement.Element("MinLAStepLimitsFractionHV");
            if (xElementTemp != null)
            {
                MinLAStepLimitsFractionHV = Double.Parse(xElementTemp.Value, CultureInfo.InvariantCulture);
            }

            xElementTemp = xElement.Element("MinWDStep");
            if (xElementTemp != null)
            {
                MinWDStep = Double.Parse(xElementTemp.Value, CultureInfo.InvariantCulture);
            }
        }
    }
}

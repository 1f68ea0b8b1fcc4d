/*
 * Holds the imaging and search parameters for a lens-alignment auto function and moves them to and
 * from XML. The parameterless constructor sets every default, and the other three constructors
 * chain to it before overwriting values from an XML element, an embedded resource or another
 * settings object. WriteToXML emits each value as a child element. ReadFromXML requires the
 * Resolution, DwellTime, FrameCount and ReducedAreaLocation elements; any other element that is
 * missing leaves the value already set, which is normally the default.
 */
using System.ComponentModel;
using System.Globalization;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Settings
{
    public class AutoLensAlignmentSettings:IAutoLensAlignmentSettings
    {
        [DisplayName("Type of Auto Function")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type
        {
            // Fixed by the class rather than stored, so it is neither copied nor written to or
            // read from XML.
            get { return AutoFunctionType.LensAlignment; }
        }
        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto lens alignment.")]
        public IImageResolution Resolution { get; set; }
        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto lens alignment.")]
        public double DwellTime { get; set; }
        [DisplayName("Number of Frames")]
        [Description("Number of frames used during auto lens alignment.")] 
        public int FrameCount { get; set; }
        [DisplayName("Line Integration")]
        [Description("Line integration used during auto lens alignment.")]
        public int LineIntegration { get; set; }     
         [DisplayName("Reduced Area Location")]
        [Description("Location of the reduced area used for auto lens alignment.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }
      
        [DisplayName("Modulation Type")]
        [Description("Type of modulation used for lens alignment.")]
        public AutoLensAlignmentWobblingType WobblingType { get; set; }

        /// <summary>
        /// These four have no display attributes. In XML each is optional, so a missing element
        /// keeps its constructor default (800, 0.125, 4 and 50).
        /// </summary>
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
            WobblingType = AutoLensAlignmentWobblingType.WD;
            HVSetStabilizationTimeMS = 800;
            // Writing 1.0 keeps the division in floating point; 1/8 would be integer division and
            // give 0.
            MinHVStep = 1.0/8;
            MaxStepCountForHVStepSearch = 4;
            MinLAStepLimitsFractionHV = 50;
            MinWDStep = 115;
        }

        /// <summary>
        /// The chained this() supplies defaults first, so optional elements absent from xElement
        /// keep them.
        /// </summary>
        public AutoLensAlignmentSettings(XElement xElement)
            : this()
        {
            ReadFromXML(xElement);
        }

        public AutoLensAlignmentSettings(string settingFile)
            : this()
        {
            // settingFile is a manifest resource name in the assembly that defines this type, not
            // a path on disk. GetManifestResourceStream returns null when no resource has that
            // name, and XDocument.Load then throws.
            using (var sr = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                var xElement = XDocument.Load(sr).Root;
                ReadFromXML(xElement);
            }
        }

        public AutoLensAlignmentSettings(IAutoLensAlignmentSettings source)
            : this()
        {
            CopyFrom(source);
        }

        /// <summary>
        /// Returns false and changes nothing when source is null or is not an
        /// IAutoLensAlignmentSettings, because the 'as' cast yields null in both cases.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            var ss = source as IAutoLensAlignmentSettings;

            if (ss != null)
            {                
                // Builds a new ImageResolution from the source's value instead of storing the
                // source's reference.
                Resolution = new ImageResolution(ss.Resolution);
                DwellTime = ss.DwellTime;
                FrameCount = ss.FrameCount;
                LineIntegration = ss.LineIntegration;                      
                // Calls CopyFrom on the instance this object already holds instead of taking the
                // source's reference, unlike ReadFromXML, which replaces it.
                ReducedAreaLocation.CopyFrom(ss.ReducedAreaLocation);             
                WobblingType = ss.WobblingType;
                HVSetStabilizationTimeMS = ss.HVSetStabilizationTimeMS;
                MinHVStep = ss.MinHVStep;
                MaxStepCountForHVStepSearch = ss.MaxStepCountForHVStepSearch;
                MinLAStepLimitsFractionHV = ss.MinLAStepLimitsFractionHV;
                MinWDStep = ss.MinWDStep;
                
                return true;
            }
            return false;
        }

        public XElement WriteToXML(string elementName)
        {
            // An empty elementName falls back to "AutoLensAlignmentSettings". The Version
            // attribute is written here but ReadFromXML never reads it.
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
        /// Element returns null for a missing child, so a missing DwellTime or FrameCount makes
        /// .Value throw a NullReferenceException. Every later field is guarded by a null check.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            // Parsing uses the invariant culture, matching the invariant form in which XElement
            // writes numbers.
            DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = int.Parse(xElement.Element("FrameCount").Value);
            var sel = xElement.Element("LineIntegration");
            if (sel != null) LineIntegration = int.Parse(sel.Value);           
            
            // Replaces the whole ReducedAreaLocation object, so a reference taken earlier no
            // longer reflects this object's settings.
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            sel = xElement.Element("WobblingType");
            // The null check only tests that the element is present. The value itself is read
            // again by name through Utils.ReadEnumFromXML, with WD as the fallback.
            if (sel != null) WobblingType = Utils.ReadEnumFromXML<AutoLensAlignmentWobblingType>(xElement, "WobblingType", AutoLensAlignmentWobblingType.WD);

            sel = xElement.Element("HVSetStabilizationTimeMS"); if (sel != null) HVSetStabilizationTimeMS = int.Parse(sel.Value);
            sel = xElement.Element("MinHVStep"); if (sel != null) MinHVStep = double.Parse(sel.Value, CultureInfo.InvariantCulture); ;
            sel = xElement.Element("MaxStepCountForHVStepSearch"); if (sel != null) MaxStepCountForHVStepSearch = int.Parse(sel.Value);
            sel = xElement.Element("MinLAStepLimitsFractionHV"); if (sel != null) MinLAStepLimitsFractionHV = double.Parse(sel.Value, CultureInfo.InvariantCulture);
            sel = xElement.Element("MinWDStep"); if (sel != null) MinWDStep = double.Parse(sel.Value, CultureInfo.InvariantCulture);
        }

        
    }


}

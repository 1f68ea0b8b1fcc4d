/*
 * Holds the tunable parameters of an auto focus centering run and moves them between four sources:
 * built-in defaults, an XML element, an XML resource embedded in the assembly, and another
 * settings object. Every non-default constructor first chains to the parameterless one, so all
 * properties hold defaults before anything overwrites them. WriteToXML and ReadFromXML use the
 * same element names, so the element one writes is the element the other expects. Copying builds
 * new Resolution and PositiveImageShiftToFCShiftDirection objects but writes ReducedAreaLocation
 * values into the instance already held.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Settings
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Xml.Linq;
    using Infrastructure.Structures;
    using Interfaces.Settings;
    using Interfaces.Structures;
    using Interfaces.Types;

    public class AutoFocusCenteringSettings : IAutoFocusCenteringSettings
    {
        #region Properties

        [DisplayName("Type of Auto Function")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type
        {
            // Type has no setter, so it is never written to XML, read back or copied; it is fixed
            // for this class.
            get
            {
                return AutoFunctionType.FocusCentering;
            }
        }

        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto focus centering.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto focus centering.")]
        public double DwellTime { get; set; }

        [DisplayName("Number of Frames")]
        [Description("Number of frames used during auto focus centering.")]
        public int FrameCount { get; set; }

        [DisplayName("Line Integration")]
        [Description("Line integration used during auto focus centering.")]
        public int LineIntegration { get; set; }

        [DisplayName("Reduced Area Location")]
        [Description("Location of the reduced area used for auto focus centering.")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }

        [DisplayName("Skip for lens modulator")]
        [Description("If checked, the whole autofunction is skipped whenever lens modulator (WD wobbling) is the default modulator for auto focus centering.")]
        public bool SkipWhenLensModulatorIsDefaultForLensAlignment { get; set; }

        public int WDSetStabilizationTimeMS { get; set; }
        public double MinWDStep { get; set; }
        public double TargetWDStepSearchImageShift { get; set; }
        public int MaxStepCountForWDStepSearch { get; set; }
        public double WDStepSearchAllowedShiftDeviation { get; set; }
        public IDoublePair PositiveImageShiftToFCShiftDirection { get; set; }
        public double MinFCStepLimitsFraction { get; set; }
        public int MaxStepCount { get; set; }
        public double MaxError { get; set; }
        public double OpticsClipRepeatPctChange { get; set; }
        public int OpticsClipRepeatCount { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Only to be used by populator! Do not use in your code!
        /// </summary>
        public AutoFocusCenteringSettings()
        {
            // These defaults survive only where nothing later overwrites them: ReadFromXML sets
            // every settable property, while a failed CopyFrom leaves them all in place.
            Resolution = new ImageResolution(1024, 884, 8);
            DwellTime = 3E-6;
            FrameCount = 1;
            LineIntegration = 1;
            // This instance must exist because CopyFrom copies into it rather than replacing it;
            // assigning null through the setter would make a later CopyFrom fail.
            ReducedAreaLocation = new ReducedAreaLocation(0, 0, 0.25, 0.29);
            SkipWhenLensModulatorIsDefaultForLensAlignment = true;

            WDSetStabilizationTimeMS = 70;
            MinWDStep = 115;
            TargetWDStepSearchImageShift = 10;
            MaxStepCountForWDStepSearch = 5;
            WDStepSearchAllowedShiftDeviation = 0.45;
            PositiveImageShiftToFCShiftDirection = new DoublePair(-1, 1);
            MinFCStepLimitsFraction = 100;
            MaxStepCount = 8;
            MaxError = 1.0;
            OpticsClipRepeatPctChange = 0.63;
            OpticsClipRepeatCount = 3;
        }

        /// <summary>
        /// Initializes the settings by reading then form the provided xml element.
        /// </summary>
        /// <param name="xElement"></param>
        public AutoFocusCenteringSettings(XElement xElement)
          : this()
        {
            // xElement is the settings element itself, whose direct children hold the values,
            // which is the shape WriteToXML returns.
            ReadFromXML(xElement);
        }

        /// <summary>
        /// Initializes the settings by reading then from the provided xml file.
        /// </summary>
        /// <param name="settingFile">xml settings file (including namespace)</param>
        public AutoFocusCenteringSettings(string settingFile)
          : this()
        {
            // The resource is looked up in the assembly of the runtime type, so settingFile must
            // be a manifest resource name there. GetManifestResourceStream returns null for an
            // unknown name, and the load then fails.
            using (Stream streamXmlCfg = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                // Root must be the settings element, with the value elements as its direct
                // children.
                var xSettingsRoot = XDocument.Load(streamXmlCfg).Root;
                ReadFromXML(xSettingsRoot);
            }
        }

        /// <summary>
        /// Initializes the settings by cloning the given source iamge settings.
        /// </summary>
        /// <param name="source"></param>
        public AutoFocusCenteringSettings(IAutoFocusCenteringSettings source)
          : this()
        {
            // The bool from CopyFrom is ignored; a null source fails the cast inside it, and the
            // object keeps its defaults without any error.
            CopyFrom(source);
        }

        #endregion

        #region Interface members
        /// <summary>
        /// Tries to copy from the provided settings, also makes a deep copy of all image-resolution specific properties.
        /// </summary>
        /// <param name="source">source object</param>
        /// <returns>true if succesfully copied, false in case of error</returns>
        public bool CopyFrom(ISettings source)
        {
            // The as-cast yields null both for a null source and for any ISettings that is not
            // auto focus centering settings. Both return false and change nothing.
            var src = source as IAutoFocusCenteringSettings;
            if (src != null)
            {
                // A new ImageResolution is built from the source's, so this object does not share
                // the source's reference.
                Resolution = new ImageResolution(src.Resolution);
                DwellTime = src.DwellTime;
                FrameCount = src.FrameCount;
                LineIntegration = src.LineIntegration;
                // Unlike Resolution and the direction pair, this writes into the existing
                // ReducedAreaLocation, so anything else holding that instance sees the new values.
                ReducedAreaLocation.CopyFrom(src.ReducedAreaLocation);
                SkipWhenLensModulatorIsDefaultForLensAlignment = src.SkipWhenLensModulatorIsDefaultForLensAlignment;
                WDSetStabilizationTimeMS = src.WDSetStabilizationTimeMS;
                MinWDStep = src.MinWDStep;
                TargetWDStepSearchImageShift = src.TargetWDStepSearchImageShift;
                MaxStepCountForWDStepSearch = src.MaxStepCountForWDStepSearch;
                WDStepSearchAllowedShiftDeviation = src.WDStepSearchAllowedShiftDeviation;
                // As with Resolution, a new DoublePair is created instead of sharing the source's
                // instance.
                PositiveImageShiftToFCShiftDirection = new DoublePair(src.PositiveImageShiftToFCShiftDirection);
                MinFCStepLimitsFraction = src.MinFCStepLimitsFraction;
                MaxStepCount = src.MaxStepCount;
                MaxError = src.MaxError;
                OpticsClipRepeatPctChange = src.OpticsClipRepeatPctChange;
                OpticsClipRepeatCount = src.OpticsClipRepeatCount;
                return true;
            }
            return false;
        }

        public XElement WriteToXML(string elementName)
        {
            // An empty elementName falls back to the class name. The Version attribute is written
            // here but ReadFromXML never checks it. Doubles and bools are stored through LINQ to
            // XML's culture-independent conversion, which the invariant-culture parsing in
            // ReadFromXML mirrors.
            return new XElement(elementName == "" ? "AutoFocusCenteringSettings" : elementName,
              new XAttribute("Version", "1"),
              Resolution.WriteToXML("Resolution"),
              new XElement("DwellTime", DwellTime),
              new XElement("FrameCount", FrameCount),
              new XElement("LineIntegration", LineIntegration),
              ReducedAreaLocation.WriteToXML("ReducedAreaLocation"),
              new XElement("SkipWhenLensModulatorIsDefaultForLensAlignment", SkipWhenLensModulatorIsDefaultForLensAlignment),
              new XElement("WDSetStabilizationTimeMS", WDSetStabilizationTimeMS),
              new XElement("MinWDStep", MinWDStep),
              new XElement("TargetWDStepSearchImageShift", TargetWDStepSearchImageShift),
              new XElement("MaxStepCountForWDStepSearch", MaxStepCountForWDStepSearch),
              new XElement("WDStepSearchAllowedShiftDeviation", WDStepSearchAllowedShiftDeviation),
              PositiveImageShiftToFCShiftDirection.WriteToXML("PositiveImageShiftToFCShiftDirection"),
              new XElement("MinFCStepLimitsFraction", MinFCStepLimitsFraction),
              new XElement("MaxStepCount", MaxStepCount),
              new XElement("MaxError", MaxError),
              new XElement("OpticsClipRepeatPctChange", OpticsClipRepeatPctChange),
              new XElement("OpticsClipRepeatCount", OpticsClipRepeatCount)
            );
        }

        /// <summary>
        /// Every element is required. A missing one throws NullReferenceException at .Value, and a
        /// malformed value throws FormatException, leaving earlier properties already overwritten.
        /// Decimal values are parsed with the invariant culture, matching the format WriteToXML
        /// writes.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            // Resolution, ReducedAreaLocation and the direction pair are rebuilt from child
            // elements through their own XElement constructors, pairing with the WriteToXML calls
            // of the same types.
            Resolution = new ImageResolution(xElement.Element("Resolution"));
            DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            FrameCount = int.Parse(xElement.Element("FrameCount").Value);
            LineIntegration = int.Parse(xElement.Element("LineIntegration").Value);
            // Unlike CopyFrom, this replaces the ReducedAreaLocation instance, so references held
            // elsewhere to the old one are no longer updated.
            ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
            // bool.Parse ignores case, so it accepts the lowercase "true" and "false" that
            // XElement writes for a bool.
            SkipWhenLensModulatorIsDefaultForLensAlignment = bool.Parse(xElement.Element("SkipWhenLensModulatorIsDefaultForLensAlignment").Value);
            WDSetStabilizationTimeMS = int.Parse(xElement.Element("WDSetStabilizationTimeMS").Value);
            MinWDStep = double.Parse(xElement.Element("MinWDStep").Value, CultureInfo.InvariantCulture);
            TargetWDStepSearchImageShift = double.Parse(xElement.Element("TargetWDStepSearchImageShift").Value, CultureInfo.InvariantCulture);
            MaxStepCountForWDStepSearch = int.Parse(xElement.Element("MaxStepCountForWDStepSearch").Value);
            WDStepSearchAllowedShiftDeviation = double.Parse(xElement.Element("WDStepSearchAllowedShiftDeviation").Value, CultureInfo.InvariantCulture);
            PositiveImageShiftToFCShiftDirection = new DoublePair(xElement.Element("PositiveImageShiftToFCShiftDirection"));
            MinFCStepLimitsFraction = double.Parse(xElement.Element("MinFCStepLimitsFraction").Value, CultureInfo.InvariantCulture);
            MaxStepCount = int.Parse(xElement.Element("MaxStepCount").Value);
            MaxError = double.Parse(xElement.Element("MaxError").Value, CultureInfo.InvariantCulture);
            OpticsClipRepeatPctChange = double.Parse(xElement.Element("OpticsClipRepeatPctChange").Value, CultureInfo.InvariantCulture);
            OpticsClipRepeatCount = int.Parse(xElement.Element("OpticsClipRepeatCount").Value);
        }

        #endregion
    }
}

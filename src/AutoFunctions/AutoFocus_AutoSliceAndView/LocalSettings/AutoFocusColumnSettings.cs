/*
 * Holds local settings for a focus auto function, with defaults set by property initializers, and
 * converts them to and from XML. ReadFromXML only overwrites values whose elements exist.
 * WriteToXML writes every value, so its output reads back into the same values.
 */
using System.Globalization;
using System.Xml.Linq;
using static AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.Utilities.ImageQuality;
using AutoFunctionLibrarySem.Interfaces.LocalSettings;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.LocalSettings
{
    public class AutoFocusColumnSettings : ILocalSettings
    {
        #region Public properties, ILocalSettings interface

        /// <summary>
        /// Always Focus, whatever the other values are.
        /// </summary>
        public AutoFunctionType Type
        {
            get { return AutoFunctionType.Focus; }
        }

        /// <summary>
        /// Defaults apply to every constructor; the XML and copy constructors only overwrite them.
        /// </summary>
        public int Levels { get; set; } = 1;
        public double SensitivityRatio { get; set; } = 3d;
        public double MinimumRelativePeakHeight { get; set; } = 0.9;

        public double MinimumDistributionWidth { get; set; } = 1;

        public int HardwareDelay { get; set; } = 20;

        public int WaitFrames { get; set; }
        public SharpnessCriteriaType SharpnessCriteriaType { get; set; }

        #endregion Public properties, ILocalSettings interface

        #region Constructors

        public AutoFocusColumnSettings()
        {
        }

        public AutoFocusColumnSettings(XElement xElement)
            : this()
        {
            ReadFromXML(xElement);
        }

        public AutoFocusColumnSettings(AutoFocusColumnSettings source)
        {
            CopyFrom(source);
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Copies only from another AutoFocusColumnSettings and returns true; for any other type,
        /// or null, nothing changes and it returns false.
        /// </summary>
        public bool CopyFrom(ILocalSettings source)
        {
            var cfInstance = source as AutoFocusColumnSettings;
            if (cfInstance != null)
            {
                Levels = cfInstance.Levels;
                SensitivityRatio = cfInstance.SensitivityRatio;
                MinimumRelativePeakHeight = cfInstance.MinimumRelativePeakHeight;
                MinimumDistributionWidth = cfInstance.MinimumDistributionWidth;
                HardwareDelay = cfInstance.HardwareDelay;
                WaitFrames = cfInstance.WaitFrames;
                SharpnessCriteriaType = cfInstance.SharpnessCriteriaType;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example with defaults: "Levels = 1; SensitivityRatio = 3; ..." ending with the
        /// SharpnessCriteriaType name.
        /// </summary>
        public override string ToString()
        {
            return
                    $"{nameof(Levels)} = {Levels}; " +
                    $"{nameof(SensitivityRatio)} = {SensitivityRatio}; " +
                    $"{nameof(MinimumRelativePeakHeight)} = {MinimumRelativePeakHeight}; " +
                    $"{nameof(MinimumDistributionWidth)} = {MinimumDistributionWidth}; " +
                    $"{nameof(HardwareDelay)} = {HardwareDelay}; " +
                    $"{nameof(WaitFrames)} = {WaitFrames}; " +
                    $"{nameof(SharpnessCriteriaType)} = {SharpnessCriteriaType}";
        }

        /// <summary>
        /// A missing element keeps the current value. Doubles parse with the invariant culture, but
        /// the int values use the current culture. An unknown SharpnessCriteriaType name throws,
        /// and so does a value that cannot be parsed. The Version attribute is not read.
        /// </summary>
        public void ReadFromXML(XElement xElement)
        {
            if (xElement.Element(nameof(Levels)) != null)
                Levels = int.Parse(xElement.Element(nameof(Levels)).Value);

            if (xElement.Element(nameof(SensitivityRatio)) != null)
                SensitivityRatio = double.Parse(xElement.Element(nameof(SensitivityRatio)).Value, CultureInfo.InvariantCulture);

            if (xElement.Element(nameof(MinimumRelativePeakHeight)) != null)
                MinimumRelativePeakHeight = double.Parse(xElement.Element(nameof(MinimumRelativePeakHeight)).Value, CultureInfo.InvariantCulture);

            if (xElement.Element(nameof(MinimumDistributionWidth)) != null)
                MinimumDistributionWidth = double.Parse(xElement.Element(nameof(MinimumDistributionWidth)).Value, CultureInfo.InvariantCulture);

            if (xElement.Element(nameof(HardwareDelay)) != null)
                HardwareDelay = int.Parse(xElement.Element(nameof(HardwareDelay)).Value);

            if (xElement.Element(nameof(WaitFrames)) != null)
                WaitFrames = int.Parse(xElement.Element(nameof(WaitFrames)).Value);

            if (xElement.Element(nameof(SharpnessCriteriaType)) != null)
                SharpnessCriteriaType = (SharpnessCriteriaType)System.Enum.Parse(typeof(SharpnessCriteriaType), xElement.Element(nameof(SharpnessCriteriaType)).Value);
        }

        public XElement WriteToXML(string elementName)
        {
            // An empty element name falls back to the class name; null is not checked and is
            // passed straight to XElement.
            return new XElement(elementName == "" ? nameof(AutoFocusColumnSettings) : elementName,
                new XAttribute("Version", "1"),
                new XElement(nameof(Levels), Levels),
                new XElement(nameof(SensitivityRatio), SensitivityRatio),
                new XElement(nameof(MinimumRelativePeakHeight), MinimumRelativePeakHeight),
                new XElement(nameof(MinimumDistributionWidth), MinimumDistributionWidth),
                new XElement(nameof(HardwareDelay), HardwareDelay),
                new XElement(nameof(WaitFrames), WaitFrames),
                new XElement(nameof(SharpnessCriteriaType), SharpnessCriteriaType));
        }

        #endregion Public methods
    }
}

/*
 * Holds the tunable autofocus parameters and moves them between instances and XML. ReadFromXML
 * overwrites only the properties whose child element is present, so the initializer defaults, or
 * values set earlier, survive for any missing element. WriteToXML always emits every property, so
 * its output read back by ReadFromXML restores the same values. CopyFrom is the shared path for
 * the copy constructor and for callers holding only an ILocalSettings reference.
 */
using System.Globalization;
using System.Xml.Linq;
using static AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Utilities.ImageQuality;
using AutoFunctionLibrarySem.Interfaces.LocalSettings;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.LocalSettings
{ public class AutoFocusLocalSettings : ILocalSettings
    {
        /// <summary>
        /// Fixed to Focus; it is neither copied nor written to XML, so it cannot drift between
        /// instances.
        /// </summary>
        public AutoFunctionType Type => AutoFunctionType.Focus;

        /// <summary>
        /// Has no initializer, so it keeps the enum's default value until ReadFromXML or CopyFrom
        /// assigns it.
        /// </summary>
        public SharpnessCriteriaType SharpnessCriteriaType { get; set; }

        /// <summary>
        /// Number of acquired values in the range (focus step, LDM), by default: 8.
        /// </summary>
        public int Steps { get; set; } = 8;

        /// <summary>
        /// Number of searching cycles, by default: 1.
        /// </summary>
        public int Levels { get; set; } = 1;

        /// <summary>
        /// Ratio between LDM and focus step range, by default: 2.
        /// </summary>
        public double SensitivityRatio { get; set; } = 2;

        public double MinimumRelativePeakHeight { get; set; } = 0.9;

        public double MinimumDistributionWidth { get; set; } = 1;

        public int HardwareDelay { get; set; } = 20;

        public int WaitFrames { get; set; } = 1;

    /// <summary>
    /// Maximum allowed change in working distance during autofocus, by default: 0.0001.
    /// </summary>
    public double MaxWdChange { get; set; } = 0.0001;

    /// <summary>
    /// Maximum step size when adjusting working distance, by default: 0.0001.
    /// </summary>
    public double MaxWdSearchingStep { get; set; } = 0.0001;

    public AutoFocusLocalSettings()
        {
        }

        /// <summary>
        /// Chaining to this() first means any element absent from the XML leaves the property at
        /// its declared default, for example Steps stays 8.
        /// </summary>
        public AutoFocusLocalSettings(XElement xElement):this()
        {
            ReadFromXML(xElement);
        }

        /// <summary>
        /// Property initializers still run here, so a null or mismatched source makes CopyFrom
        /// return false and leaves every default in place.
        /// </summary>
        public AutoFocusLocalSettings(AutoFocusLocalSettings source)
        {
            CopyFrom(source);
        }

        public bool CopyFrom(ILocalSettings source)
        {
            // The as-cast yields null both for a null source and for any other ILocalSettings
            // implementation, and then nothing is changed.
            var data = source as AutoFocusLocalSettings;
            if (data != null)
            {
                Steps = data.Steps;
                Levels = data.Levels;
                SensitivityRatio = data.SensitivityRatio;
                MinimumRelativePeakHeight = data.MinimumRelativePeakHeight;
                MinimumDistributionWidth = data.MinimumDistributionWidth;
                HardwareDelay = data.HardwareDelay;
                WaitFrames = data.WaitFrames;
                SharpnessCriteriaType = data.SharpnessCriteriaType;
                MaxWdChange = data.MaxWdChange;
                MaxWdSearchingStep = data.MaxWdSearchingStep;
                return true;
            }

            return false;
        }

        public void ReadFromXML(XElement xElement)
        {
            if (xElement.Element("Steps") != null)
            {
                // Integers are parsed with the current culture, while the doubles below use the
                // invariant culture, so "0.9" is read with a dot regardless of machine locale.
                // Malformed text throws, and properties assigned before the failing element keep
                // their new values.
                Steps = int.Parse(xElement.Element("Steps").Value);
            }
            if (xElement.Element("Levels") != null)
            {
                Levels = int.Parse(xElement.Element("Levels").Value);
            }
            if (xElement.Element("SensitivityRatio") != null)
            {
                SensitivityRatio = double.Parse(xElement.Element("SensitivityRatio").Value, CultureInfo.InvariantCulture);
            }
            if (xElement.Element("MinimumRelativePeakHeight") != null)
            {
                MinimumRelativePeakHeight = double.Parse(xElement.Element("MinimumRelativePeakHeight").Value, CultureInfo.InvariantCulture);
            }
            if (xElement.Element("MinimumDistributionWidth") != null)
            {
                MinimumDistributionWidth = double.Parse(xElement.Element("MinimumDistributionWidth").Value, CultureInfo.InvariantCulture);
            }
            if (xElement.Element("HardwareDelay") != null)
            {
                HardwareDelay = int.Parse(xElement.Element("HardwareDelay").Value);
            }
            if (xElement.Element("WaitFrames") != null)
            {
                WaitFrames = int.Parse(xElement.Element("WaitFrames").Value);
            }
            if (xElement.Element("SharpnessCriteriaType") != null)
            {
                // Enum.Parse is case-sensitive here and matches the member name that WriteToXML
                // emits; an unknown name throws ArgumentException.
                SharpnessCriteriaType = (SharpnessCriteriaType)
                    System.Enum.Parse(typeof(SharpnessCriteriaType), xElement.Element("SharpnessCriteriaType").Value);
            }
            if (xElement.Element("MaxWdChange") != null)
            {
                MaxWdChange = double.Parse(xElement.Element("MaxWdChange").Value, CultureInfo.InvariantCulture);
            }

            if (xElement.Element("MaxWdSearchingStep") != null)
            {
                MaxWdSearchingStep = double.Parse(xElement.Element("MaxWdSearchingStep").Value, CultureInfo.InvariantCulture);
            }
        }

        public XElement WriteToXML(string elementName)
        {
            // An empty name falls back to "AutoFocusLocalSettings". XElement renders doubles in
            // invariant form and the enum by its name, which matches the parsing in ReadFromXML.
            // The Version attribute is written but never checked on read.
            return new XElement(elementName == "" ? "AutoFocusLocalSettings" : elementName,
                new XAttribute("Version", "1"),
                new XElement("Steps", Steps),
                new XElement("Levels", Levels),
                new XElement("SensitivityRatio", SensitivityRatio),
                new XElement("MinimumRelativePeakHeight", MinimumRelativePeakHeight),
                new XElement("MinimumDistributionWidth", MinimumDistributionWidth),
                new XElement("HardwareDelay", HardwareDelay),
                new XElement("WaitFrames", WaitFrames),
                new XElement("SharpnessCriteriaType", SharpnessCriteriaType),
                new XElement("MaxWdChange", MaxWdChange),
                new XElement("MaxWdSearchingStep", MaxWdSearchingStep)
                );
        }
    }
}

/*
 * Holds the tunable parameters of the stigmator-centering auto function and converts them to and
 * from XML. Values start from the property initializers, and then a constructor either reads an
 * XML element over them or copies another settings object. Every property has a private setter, so
 * outside changes go through SetProperty, which assigns by reflection and then hands the whole XML
 * form to the creator; CopyFrom and ReadFromXML change values without saving. WriteToXML writes
 * every value, null ones as empty elements, and ReadFromXML turns those empty elements back into
 * null, so nullable values survive a write and a read.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces.LocalSettings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoFunctionLibrarySem.Infrastructure.Structures;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.LocalSettings;

internal class AutoStigmatorCenteringLocalSettings : IAutoStigmatorCenteringLocalSettings
{
    /// <summary>
    /// Receiver of the saved XML; it may be null, in which case Save does nothing and changes stay
    /// only in this object.
    /// </summary>
    private readonly AutoStigmatorCenteringCreator creator;

    public AutoStigmatorCenteringLocalSettings(AutoStigmatorCenteringCreator creator)
    {
        this.creator = creator;
    }

    /// <summary>
    /// Starts from the initializer defaults and then overlays only the elements that the XML
    /// actually contains.
    /// </summary>
    public AutoStigmatorCenteringLocalSettings(XElement xElement, AutoStigmatorCenteringCreator creator) : this(creator)
    {
        ReadFromXML(xElement);
    }

    /// <summary>
    /// A null source fails the type test in CopyFrom, so the object keeps its defaults.
    /// </summary>
    public AutoStigmatorCenteringLocalSettings(IAutoStigmatorCenteringLocalSettings source,
        AutoStigmatorCenteringCreator creator) : this(creator)
    {
        CopyFrom(source);
    }

    public AutoFunctionType Type => AutoFunctionType.StigmatorCentering;

    public bool AlignX { get; private set; } = true;
    public bool AlignY { get; private set; } = true;
    public int StigSetStabilizationTimeMS { get; private set; } = 10;
    public double MinStigStep { get; private set; } = 100;
    public double TargetStigStepSearchImageShift { get; private set; } = 10;
    public int MaxStepCountForStigStepSearch { get; private set; } = 5;
    public double StigStepSearchAllowedShiftDeviation { get; private set; } = 0.5;
    /// <summary>
    /// Although it starts as a pair, this can become null through CopyFrom or an empty XML element,
    /// so code that reads it must allow for null.
    /// </summary>
    public IDoublePair PositiveImageShiftToSCChangeDirection { get; private set; } = new DoublePair(1, -1);
    public double MinSCStepLimitsFraction { get; private set; } = 500;
    public int MaxStepCount { get; private set; } = 8;
    public double MaxError { get; private set; } = 1;
    public double OpticsClipRepeatPctChange { get; private set; } = 0.63;
    public int OpticsClipRepeatCount { get; private set; } = 3;
    /// <summary>
    /// Three-state flag: true by default, null when read from an empty element or copied as null.
    /// </summary>
    public bool? StigmatorCenteringAutorotated { get; private set; } = true;
    public bool UseZeroAutoRotationAngle { get; private set; }
    /// <summary>
    /// Null until set; null is written as an empty element and read back as null.
    /// </summary>
    public double? StigmatorCenteringAngleRads { get; private set; }
    public bool AutoDetectStigmatorCenteringAngle { get; private set; }
    public int MaxStepCountForAngleSearch { get; private set; } = 10;

    /// <summary>
    /// Looks the name up among this type's public properties and assigns through the setter found
    /// by reflection, which reaches the private setters here. An unknown name makes GetProperty
    /// return null, so the SetValue call throws and nothing is saved. After a successful assignment
    /// the full settings XML is saved, e.g. SetProperty("MaxStepCount", 12) writes all properties
    /// with MaxStepCount 12.
    /// </summary>
    public void SetProperty(string propertyName, object newValue)
    {
        GetType().GetProperty(propertyName).SetValue(this, newValue);
        Save();
    }

    /// <summary>
    /// Serializes the current state under the default element name and passes it on; this is
    /// skipped when there is no creator.
    /// </summary>
    private void Save()
    {
        creator?.SaveSettings(WriteToXML());
    }

    /// <summary>
    /// Copies field by field only when source implements the stigmator-centering settings
    /// interface; any other source, or null, leaves this object untouched. The direction pair is
    /// rebuilt as a new DoublePair so this object holds its own instance, and nothing is saved
    /// here.
    /// </summary>
    public bool CopyFrom(ILocalSettings source)
    {
        if (source is IAutoStigmatorCenteringLocalSettings iSettings) {
            AlignX                              = iSettings.AlignX;
            AlignY                              = iSettings.AlignY;
            StigSetStabilizationTimeMS          = iSettings.StigSetStabilizationTimeMS;
            MinStigStep                         = iSettings.MinStigStep;
            TargetStigStepSearchImageShift      = iSettings.TargetStigStepSearchImageShift;
            MaxStepCountForStigStepSearch       = iSettings.MaxStepCountForStigStepSearch;
            StigStepSearchAllowedShiftDeviation = iSettings.StigStepSearchAllowedShiftDeviation;
            PositiveImageShiftToSCChangeDirection = iSettings.PositiveImageShiftToSCChangeDirection != null
                ? new DoublePair(iSettings.PositiveImageShiftToSCChangeDirection)
                : null;
            MinSCStepLimitsFraction      = iSettings.MinSCStepLimitsFraction;
            MaxStepCount                 = iSettings.MaxStepCount;
            MaxError                     = iSettings.MaxError;
            OpticsClipRepeatPctChange    = iSettings.OpticsClipRepeatPctChange;
            OpticsClipRepeatCount        = iSettings.OpticsClipRepeatCount;
            StigmatorCenteringAutorotated = iSettings.StigmatorCenteringAutorotated;
            StigmatorCenteringAngleRads  = iSettings.StigmatorCenteringAngleRads;
            UseZeroAutoRotationAngle     = iSettings.UseZeroAutoRotationAngle;
            AutoDetectStigmatorCenteringAngle = iSettings.AutoDetectStigmatorCenteringAngle;
            MaxStepCountForAngleSearch   = iSettings.MaxStepCountForAngleSearch;
        }

        return false;
    }

    /// <summary>
    /// Each element is optional: a missing element keeps the current value, so partial XML falls
    /// back to the defaults or earlier values. Doubles are parsed with the invariant culture to
    /// match how XElement writes them, while bools and ints use the plain Parse overloads. A
    /// malformed or empty value for a non-nullable property throws FormatException, and any
    /// properties read before it stay changed.
    /// </summary>
    public void ReadFromXML(XElement xElement)
    {
        XElement alignX = xElement.Element("AlignX");
        if (alignX != null) AlignX = bool.Parse(alignX.Value);

        XElement alignY = xElement.Element("AlignY");
        if (alignY != null) AlignY = bool.Parse(alignY.Value);

        XElement stabilizationTimeMs = xElement.Element("StigSetStabilizationTimeMS");
        if (stabilizationTimeMs != null) StigSetStabilizationTimeMS = int.Parse(stabilizationTimeMs.Value);

        XElement minStigmatorStep = xElement.Element("MinStigStep");
        if (minStigmatorStep != null) MinStigStep = double.Parse(minStigmatorStep.Value, CultureInfo.InvariantCulture);

        XElement targetStigStepSearchImageShift = xElement.Element("TargetStigStepSearchImageShift");
        if (targetStigStepSearchImageShift != null)
            TargetStigStepSearchImageShift = double.Parse(targetStigStepSearchImageShift.Value, CultureInfo.InvariantCulture);

        XElement maxStepCountForStigStepSearch = xElement.Element("MaxStepCountForStigStepSearch");
        if (maxStepCountForStigStepSearch != null)
            MaxStepCountForStigStepSearch = int.Parse(maxStepCountForStigStepSearch.Value);

        XElement stigStepSearchAllowedShiftDeviation = xElement.Element("StigStepSearchAllowedShiftDeviation");
        if (stigStepSearchAllowedShiftDeviation != null)
            StigStepSearchAllowedShiftDeviation = double.Parse(stigStepSearchAllowedShiftDeviation.Value, CultureInfo.InvariantCulture);

        // An empty element stands for null, which is how WriteToXML stores a missing pair;
        // otherwise the pair is built from the element.
        XElement positiveImageShift2SCChangeDir = xElement.Element("PositiveImageShiftToSCChangeDirection");
        if (positiveImageShift2SCChangeDir != null)
            PositiveImageShiftToSCChangeDirection = string.IsNullOrEmpty(positiveImageShift2SCChangeDir.Value)
                ? null
                : new DoublePair(positiveImageShift2SCChangeDir);

        XElement minSCStepLimitsFraction = xElement.Element("MinSCStepLimitsFraction");
        if (minSCStepLimitsFraction != null) MinSCStepLimitsFraction = double.Parse(minSCStepLimitsFraction.Value, CultureInfo.InvariantCulture);

        XElement maxStepCount = xElement.Element("MaxStepCount");
        if (maxStepCount != null) MaxStepCount = int.Parse(maxStepCount.Value);

        XElement maxError = xElement.Element("MaxError");
        if (maxError != null) MaxError = double.Parse(maxError.Value, CultureInfo.InvariantCulture);

        XElement opticsClipRepeatPctChange = xElement.Element("OpticsClipRepeatPctChange");
        if (opticsClipRepeatPctChange != null) OpticsClipRepeatPctChange = double.Parse(opticsClipRepeatPctChange.Value, CultureInfo.InvariantCulture);

        XElement opticsClipRepeatCount = xElement.Element("OpticsClipRepeatCount");
        if (opticsClipRepeatCount != null) OpticsClipRepeatCount = int.Parse(opticsClipRepeatCount.Value);

        // Empty text means null, which gives the flag its third state; any other text must be a
        // bool literal such as true or False.
        XElement centeringAutorotation = xElement.Element("StigmatorCenteringAutorotated");
        if (centeringAutorotation != null)
            StigmatorCenteringAutorotated =
                string.IsNullOrEmpty(centeringAutorotation.Value) ? null : bool.Parse(centeringAutorotation.Value);

        XElement useZeroAutoRotationAngle = xElement.Element("UseZeroAutoRotationAngle");
        if (useZeroAutoRotationAngle != null) UseZeroAutoRotationAngle = bool.Parse(useZeroAutoRotationAngle.Value);

        // The (double?) cast gives both branches of the conditional the nullable type, so empty
        // text becomes null.
        XElement stigmatorCenteringAngleRads = xElement.Element("StigmatorCenteringAngleRads");
        if (stigmatorCenteringAngleRads != null)
            StigmatorCenteringAngleRads = string.IsNullOrEmpty(stigmatorCenteringAngleRads.Value)
                ? (double?)null
                : double.Parse(stigmatorCenteringAngleRads.Value, CultureInfo.InvariantCulture);

        XElement autoDetectStigmatorCenteringAngle = xElement.Element("AutoDetectStigmatorCenteringAngle");
        if (autoDetectStigmatorCenteringAngle != null)
            AutoDetectStigmatorCenteringAngle = bool.Parse(autoDetectStigmatorCenteringAngle.Value);

        XElement maxStepCntForAngleSearch = xElement.Element("MaxStepCountForAngleSearch");
        if (maxStepCntForAngleSearch != null)
            MaxStepCountForAngleSearch = int.Parse(maxStepCntForAngleSearch.Value);
    }

    /// <summary>
    /// A null or empty elementName selects the default element name. Nullable properties whose
    /// value is null become empty elements, which ReadFromXML maps back to null. The Version
    /// attribute is written, but ReadFromXML does not look at it.
    /// </summary>
    public XElement WriteToXML(string elementName = null)
    {
        XElement xStigmatorLocalSettings = new XElement(
            string.IsNullOrEmpty(elementName) ? "AutoStigmatorCenteringLocalSettings" : elementName,
            new XAttribute("Version", "1"),
            new XElement("AlignX", AlignX),
            new XElement("AlignY", AlignY),
            new XElement("StigSetStabilizationTimeMS", StigSetStabilizationTimeMS),
            new XElement("MinStigStep", MinStigStep),
            new XElement("TargetStigStepSearchImageShift", TargetStigStepSearchImageShift),
            new XElement("MaxStepCountForStigStepSearch", MaxStepCountForStigStepSearch),
            new XElement("StigStepSearchAllowedShiftDeviation", StigStepSearchAllowedShiftDeviation),
            new XElement("MinSCStepLimitsFraction", MinSCStepLimitsFraction),
            new XElement("MaxStepCount", MaxStepCount),
            new XElement("MaxError", MaxError),
            new XElement("OpticsClipRepeatPctChange", OpticsClipRepeatPctChange),
            new XElement("OpticsClipRepeatCount", OpticsClipRepeatCount),
            PositiveImageShiftToSCChangeDirection?.WriteToXML("PositiveImageShiftToSCChangeDirection") ??
            new XElement("PositiveImageShiftToSCChangeDirection"),
           new XElement("StigmatorCenteringAutorotated", StigmatorCenteringAutorotated),
            new XElement("UseZeroAutoRotationAngle", UseZeroAutoRotationAngle),
            new XElement("StigmatorCenteringAngleRads", StigmatorCenteringAngleRads),
            new XElement("AutoDetectStigmatorCenteringAngle", AutoDetectStigmatorCenteringAngle),
            new XElement("MaxStepCountForAngleSearch", MaxStepCountForAngleSearch)
        );
        return xStigmatorLocalSettings;
    }

    /// <summary>
    /// Lists every public property found by reflection, including Type, as one "Name: value" line
    /// ending in CRLF, and shows null values as NULL; e.g. an unset angle gives
    /// "StigmatorCenteringAngleRads: NULL".
    /// </summary>
    public string LogProperties()
    {
        StringBuilder s = new StringBuilder();
        foreach (PropertyInfo pi in typeof(AutoStigmatorCenteringLocalSettings).GetProperties())
        {
            s.Append(string.Format("{0}: {1}\r\n", pi.Name, pi.GetValue(this) ?? "NULL"));
        }
        return s.ToString();
    }
}

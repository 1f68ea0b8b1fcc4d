/*
 * Holds the parameters of the auto source tilt function and moves them between settings objects
 * and XML. Every constructor except the copy constructor applies the defaults first, so XML that
 * lacks an optional element keeps the default for it. The copy constructor fills the properties
 * only through CopyFrom. WriteToXML and ReadFromXML use the same element names.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using System.Xml.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope.Settings
{
    public class AutoSourceTiltSettings : IAutoSourceTiltSettings
    {
        #region Properties

        #region Common
        [DisplayName("Type of Auto Function")]
        [Description("Type of auto function.")]
        public AutoFunctionType Type
        {
            // This is a fixed value with no setter, so neither CopyFrom nor the XML carries it.
            get { return AutoFunctionType.SourceTilt; }
        }
        #endregion

        #region Auto Source Tilt specific

        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto source tilt.")]
        public IImageResolution Resolution { get; set; }

        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto source tilt.")]
        public double DwellTime { get; set; }

        /// <summary>
        /// The property grid shows this as Contrast, but the XML stores it under Gain, just as
        /// Offset is shown as Brightness.
        /// </summary>
        [DisplayName("Contrast")]
        [Description("Combination of contrast and brightness should be set so that clear spot is visible with chosen scanning conditions in crossover mode.")]
        public double Gain { get; set; }

        [DisplayName("Brightness")]
        [Description("Combination of contrast and brightness should be set so that clear spot is visible with chosen scanning conditions in crossover mode.")]
        public double Offset { get; set; }

        public double MaxErrorPctSize { get; set; }
        #endregion

        #endregion

        #region Construction

        public AutoSourceTiltSettings()
        {
            this.Resolution = new ImageResolution(768, 512, 8);
            // Defaults are 768 x 512 at 8 bits, a dwell of 3E-7, gain 100, offset 41 and 0.05 for
            // MaxErrorPctSize.
            this.DwellTime = 3E-7;
            this.Gain = 100.0;
            this.Offset = 41.0;
            this.MaxErrorPctSize = 0.05;
        }

        public AutoSourceTiltSettings(string settingFile)
            : this()
        {
            // settingFile names an embedded manifest resource of this assembly, not a path on
            // disk, and the root element of that resource is read over the defaults.
            using (Stream inStream = GetType().Assembly.GetManifestResourceStream(settingFile))
            {
                XElement xElement = XDocument.Load(inStream).Root;
                ReadFromXML(xElement);
            }
        }

        public AutoSourceTiltSettings(XElement xElement)
            : this()
        {
            ReadFromXML(xElement);
        }

        /// <summary>
        /// This constructor does not chain to the default one. A null source makes CopyFrom return
        /// false, which leaves every property at its type default, with Resolution null.
        /// </summary>
        public AutoSourceTiltSettings(IAutoSourceTiltSettings source)
        {
            CopyFrom(source);
        }
        #endregion

        #region Functions

        #region Common
        public bool CopyFrom(ISettings source)
        {
            // A settings object that is not IAutoSourceTiltSettings is rejected with false, and
            // this instance is left unchanged.
            var solSettings = source as IAutoSourceTiltSettings;

            if (solSettings != null)
            {
                // A new ImageResolution object is built from the source's, so this instance does
                // not hold the source's resolution object.
                this.Resolution = new ImageResolution(solSettings.Resolution);
                this.DwellTime = solSettings.DwellTime;
                this.Gain = solSettings.Gain;
                this.Offset = solSettings.Offset;
                this.MaxErrorPctSize = solSettings.MaxErrorPctSize;
                return true;
            }
            return false;
        }

        #endregion

        #region XML IO
        public XElement WriteToXML(string elementName)
        {
            // An empty name falls back to AutoSourceTiltSettings. The Version attribute is
            // written, but ReadFromXML never checks it.
            return new XElement(elementName == "" ? "AutoSourceTiltSettings" : elementName,
                new XAttribute("Version", "2"),
                Resolution.WriteToXML("Resolution"),
                new XElement("DwellTime", this.DwellTime),
                new XElement("Gain", this.Gain),
                new XElement("Offset", this.Offset),
                new XElement("MaxErrorPctSize", this.MaxErrorPctSize)
                );
        }

        public void ReadFromXML(XElement xElement)
        {
            // Resolution and DwellTime are required: a missing DwellTime element makes Element
            // return null, and the Value access then throws. The three later elements are
            // optional, and a missing one keeps the current value.
            this.Resolution = new ImageResolution(xElement.Element("Resolution"));
            // The values are parsed with the invariant culture, matching how WriteToXML writes
            // them, so the decimal separator does not depend on the machine.
            this.DwellTime = double.Parse(xElement.Element("DwellTime").Value, CultureInfo.InvariantCulture);
            if (xElement.Element("Gain") != null)
                this.Gain = double.Parse(xElement.Element("Gain").Value, CultureInfo.InvariantCulture);
            if (xElement.Element("Offset") != null)
                this.Offset = double.Parse(xElement.Element("Offset").Value, CultureInfo.InvariantCulture);
            if (xElement.Element("MaxErrorPctSize") != null)
                this.MaxErrorPctSize= double.Parse(xElement.Element("MaxErrorPctSize").Value, CultureInfo.InvariantCulture);
        }
        #endregion

        #endregion
    }
}

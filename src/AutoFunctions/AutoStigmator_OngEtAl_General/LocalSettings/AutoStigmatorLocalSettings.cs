/*
 * Holds four axis-swap and sign options for the stigmator and converts them to and from XML with
 * an XmlSerializer of this same type. ReadFromXML deserializes into a fresh instance and then
 * pulls its values into this one through CopyFrom. Because of that, any new property must also be
 * added to CopyFrom, or it is lost when reading.
 */
using AutoFunctionLibrarySem.Interfaces.LocalSettings;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.LocalSettings
{
    public class AutoStigmatorLocalSettings : ILocalSettings
    {
        #region Poperties

        /// <summary>
        /// Swap X-axis polarities.
        /// </summary>
        public bool SwapXPolarity { get; set; }

        /// <summary>
        /// Swap X- and Y-axes.
        /// </summary>
        public bool SwapAxes { get; set; } = true;

        /// <summary>
        /// Swap Y-axis polarities.
        /// </summary>
        public bool SwapYPolarity { get; set; } = true;

        /// <summary>
        /// Sign for applying auto rotation corrections.
        /// </summary>
        public int SignForApplyingAutorotation { get; set; } = -1;

        #endregion

        #region Constructor

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. The property initializers
        /// then give SwapAxes and SwapYPolarity true, SwapXPolarity false, and
        /// SignForApplyingAutorotation -1.
        /// </summary>
        public AutoStigmatorLocalSettings() { }

        public AutoStigmatorLocalSettings(XElement xElement) : this()
        {
            ReadFromXML(xElement);
        }

        #endregion

        #region ILocalSettings

        /// <summary>
        /// Copies all four values only when source is this exact type. Any other ILocalSettings, or
        /// null, leaves this object unchanged and returns false.
        /// </summary>
        public bool CopyFrom(ILocalSettings source)
        {
            if (source is AutoStigmatorLocalSettings settings)
            {
                this.SwapAxes                    = settings.SwapAxes;
                this.SwapXPolarity               = settings.SwapXPolarity;
                this.SwapYPolarity               = settings.SwapYPolarity;
                this.SignForApplyingAutorotation = settings.SignForApplyingAutorotation;
                return true;
            }
            return false;
        }

        public void ReadFromXML(XElement xElement)
        {
            var xmlSerializer = new XmlSerializer(typeof(AutoStigmatorLocalSettings));
            // Elements absent from the XML keep the initializer defaults of the new instance, and
            // those defaults then overwrite this object's values.
            var newLocalSettings = (AutoStigmatorLocalSettings)xmlSerializer.Deserialize(xElement.CreateReader());
            this.CopyFrom(newLocalSettings);
        }

        public XElement WriteToXML(string elementName)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (TextWriter textWriter = new StreamWriter(memoryStream))
                {
                    var xmlSerializer = new XmlSerializer(typeof(AutoStigmatorLocalSettings));
                    xmlSerializer.Serialize(textWriter, this);
                    // elementName is not used, so the root element's name comes from the
                    // serializer.
                    return XElement.Parse(Encoding.ASCII.GetString(memoryStream.ToArray()));
                }
            }
        }
        #endregion
    }
}

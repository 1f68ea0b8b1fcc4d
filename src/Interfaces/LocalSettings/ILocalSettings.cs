using System.Xml.Linq;

namespace AutoFunctionLibrarySem.Interfaces.LocalSettings
{
    /// <summary>
    /// Interface for auto function local settings.
    /// Local settings of an auto function are used internally to properly run an auto function.
    /// </summary>
    public interface ILocalSettings
    {
        /// <summary>
        /// Copy settings from source.
        /// </summary>
        /// <param name="source">The source.</param>
        bool CopyFrom(ILocalSettings source);

        /// <summary>
        /// Reads the local settings from given XML element.
        /// </summary>
        /// <param name="xElement">XML element containing the local settings.</param>
        void ReadFromXML(XElement xElement);

        /// <summary>
        /// Writes the local settings into XML element with given name.
        /// </summary>
        /// <param name="elementName">Name of the XML element to be exported.</param>
        /// <returns>XML element with named given in the argument containing local settings.</returns>
        XElement WriteToXML(string elementName);
    }
}

/*
 * Extends ISettings with XML persistence: writing produces an element under a caller-chosen name,
 * and reading loads from an element.
 */
#region Usings

using System.Xml.Linq;

using AutoFunctionLibrarySem.Interfaces.Settings;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Settings;

public interface IXmlSettings : ISettings
{
    XElement WriteToXML(string elementName);
    void ReadFromXML(XElement xElement);
}

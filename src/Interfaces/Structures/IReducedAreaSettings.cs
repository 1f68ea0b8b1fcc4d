/*
 * Pairs a Use flag with a reduced-area location so both are persisted together through XML.
 */
#region Usings

using System.Xml.Linq;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Structures;

public interface IReducedAreaSettings
{
    bool Use { get; set; }
    IReducedAreaLocation ReducedAreaLocation { get; set; }
    XElement WriteToXML(string elementName);
    void ReadFromXML(XElement xElement);
}

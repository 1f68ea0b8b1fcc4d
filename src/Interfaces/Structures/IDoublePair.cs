/*
 * Holds a read-only pair of doubles with XML persistence. Because X and Y have no setters,
 * ReadFromXML is the only way this interface lets a caller change them.
 */
#region Usings

using System.Xml.Linq;

using AutoFunctionLibrarySem.Interfaces.Structures;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Structures;

public interface IDoublePair
{
    double X { get; }
    double Y { get; }

    XElement WriteToXML(string elementName);

    void ReadFromXML(XElement xElement);
}

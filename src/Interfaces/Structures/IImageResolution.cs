/*
 * Holds image width, height and bit depth with XML persistence. NumOfPixels has no setter, unlike
 * the other three.
 */
using System.Xml.Linq;

using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.Interfaces.Structures;

public interface IImageResolution
{
    int Width { get; set; }
    int Height { get; set; }
    int BitDepth { get; set; }
    int NumOfPixels { get; }

    XElement WriteToXML(string elementName);

    void ReadFromXML(XElement xElement);
}

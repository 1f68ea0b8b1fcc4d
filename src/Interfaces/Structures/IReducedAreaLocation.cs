/*
 * Describes a rectangle by four settable edges, with Width and Height get-only. The per-edge Set
 * methods return a bool, while Set assigns all four edges at once. CopyWithOffset returns a
 * location, whereas CopyFrom changes this one in place.
 */
#region Usings

using System;
using System.Xml.Linq;

using AutoFunctionLibrarySem.Interfaces.Structures;

#endregion

namespace AutoFunctionLibrarySem.Interfaces.Structures;

public interface IReducedAreaLocation
{
    double Left { get; set; }
    double Top { get; set; }
    double Right { get; set; }
    double Bottom { get; set; }
    double Width { get; }
    double Height { get; }
    bool SetLeft(double left);
    bool SetTop(double top);
    bool SetRight(double right);
    bool SetBottom(double bottom);

    void Set(double left, double top, double right, double bottom);

    /// <summary>
    /// Listeners subscribe here to learn when the location is modified.
    /// </summary>
    event EventHandler Changed;

    IReducedAreaLocation CopyWithOffset(double x, double y);
    void CopyFrom(IReducedAreaLocation source);

    XElement WriteToXML(string elementName);
    void ReadFromXML(XElement xElement);
}

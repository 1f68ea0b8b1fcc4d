/*
 * Holds a two-component double vector with arithmetic operators, a Euclidean length and XML
 * round-tripping via X and Y child elements. Operators return new instances, while CopyValueFrom
 * and the setters change the instance in place.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.Infrastructure.Structures
{
	public class DoublePair : IDoublePair
	{
		public double X { get; set; }
		public double Y { get; set; }

		public DoublePair()
		{
		}

		public DoublePair(XElement xElement) : this()
		{
			ReadFromXML(xElement);
		}

		public DoublePair(double x, double y)
		{
			X = x;
			Y = y;
		}

		public DoublePair(DoublePair other) : this(other.X, other.Y)
		{
		}

		public DoublePair(IDoublePair other) : this(other.X, other.Y)
		{
		}

		public override string ToString()
		{
			return $"X={X}, Y={Y}";
		}

		/// <summary>
		/// Formats each component separately with the current culture, so ToString("F2") on (1.234,
		/// 5) gives "X=1.23, Y=5.00".
		/// </summary>
		public string ToString(string fmt)
		{
			var x = X.ToString(fmt);
			var y = Y.ToString(fmt);
			return $"X={x}, Y={y}";
		}

		public double Length()
		{
			return Math.Sqrt(X * X + Y * Y);
		}

		/// <summary>
		/// The lowercase members are aliases for Length, X and Y.
		/// </summary>
		public double length
		{
			get { return Length(); }
		}

		public double x
		{
			get { return X; }
			set { X = value; }
		}

		public double y
		{
			get { return Y; }
			set { Y = value; }
		}

		public void CopyValueFrom(DoublePair second)
		{
			X = second.X;
			Y = second.Y;
		}

		public static DoublePair operator +(DoublePair input1, DoublePair input2)
		{
			return new DoublePair(input1.X + input2.X, input1.Y + input2.Y);
		}

		public static DoublePair operator -(DoublePair input1, DoublePair input2)
		{
			return new DoublePair(input1.X - input2.X, input1.Y - input2.Y);
		}

		public static DoublePair operator *(DoublePair input1, double c)
		{
			return new DoublePair(input1.X * c, input1.Y * c);
		}

		public static DoublePair operator *(double c, DoublePair input1)
		{
			return new DoublePair(input1.X * c, input1.Y * c);
		}

		/// <summary>
		/// Dividing by zero follows double rules and gives infinities or NaN rather than throwing.
		/// </summary>
		public static DoublePair operator /(DoublePair input1, double c)
		{
			return new DoublePair(input1.X / c, input1.Y / c);
		}

		/// <summary>
		/// An empty name falls back to the tag DoublePair. XElement writes the doubles in invariant
		/// form, which matches the invariant parsing in ReadFromXML.
		/// </summary>
		public XElement WriteToXML(string elementName)
		{
			string tagName = elementName == "" ? "DoublePair" : elementName;
			XElement record = new XElement(tagName);
			record.Add(new XElement("X", X));
			record.Add(new XElement("Y", Y));
			return record;
		}

		/// <summary>
		/// A missing X or Y child throws NullReferenceException. X is set before Y is parsed, so a
		/// bad Y value leaves X already changed.
		/// </summary>
		public void ReadFromXML(XElement xElement)
		{
			var elem = xElement.Element("X");
			X = double.Parse(elem.Value, CultureInfo.InvariantCulture);
			elem = xElement.Element("Y");
			Y = double.Parse(elem.Value, CultureInfo.InvariantCulture);
		}
	}
}

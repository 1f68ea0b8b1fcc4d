using System;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.Infrastructure.Structures
{
	public class ImageResolution : IImageResolution
	{
		public int Width { get; set; }
		public int Height { get; set; }
		public int BitDepth { get; set; }

		public int NumOfPixels
		{
			get
			{
				// int multiplication; very large dimensions can overflow without an error in the
				// default unchecked context.
				return Width * Height;
			}
		}

		public ImageResolution()
		{
		}

		public ImageResolution(int width, int height, int bitDepth)
		{
			Width = width;
			Height = height;
			BitDepth = bitDepth;
		}

		public ImageResolution(IImageResolution source)
			: this(source.Width, source.Height, source.BitDepth)
		{
		}

		/// <summary>
		/// Zero-initialised first, so if reading throws partway the fields already read keep their
		/// parsed values.
		/// </summary>
		public ImageResolution(XElement xElement) : this(0, 0, 0)
		{
			ReadFromXML(xElement);
		}

		public XElement WriteToXML(string elementName)
		{
			var record = new XElement((elementName == "" ? "ImageResolution" : elementName),
				new XAttribute("Version", "1"), // Version for future read/write compatibility
				new XElement("Width", Width),
				new XElement("Height", Height),
				new XElement("BitDepth", BitDepth)
			);

			return record;
		}

		public void ReadFromXML(XElement xElement)
		{
			var el = xElement.Element("Width");
			// Ints are parsed in the current culture, unlike the doubles elsewhere; the Version
			// attribute is not checked.
			Width = int.Parse(el.Value);
			el = xElement.Element("Height");
			Height = int.Parse(el.Value);
			el = xElement.Element("BitDepth");
			BitDepth = int.Parse(el.Value);
		}

		/// <summary>
		/// Returns Width over Height.
		/// Example: image with resolution 1024 x 700 returns a value 1.4628.
		/// </summary>
		/// <returns></returns>
		public double WidthOverHeight()
		{
			// Height 0 gives Infinity or NaN instead of throwing, because the division is done in
			// double.
			return Width / (double)Height;
		}

		/// <summary>
		/// Returns Height over Width.
		/// Example: image with resolution 1024 x 700 returns a value 0.6836.
		/// </summary>
		/// <returns></returns>
		public double HeightOverWidth()
		{
			return Height / (double)Width;
		}

		public override string ToString()
		{
			return Width + "x" + Height;
		}

		/// <summary>
		/// Equality uses only Width and Height; BitDepth is ignored, so resolutions with different
		/// bit depths compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			// If parameter is null return false.
			if (obj == null)
			{
				return false;
			}

			// If parameter cannot be cast to ImageResolution return false.
			if (!(obj is ImageResolution p))
			{
				return false;
			}

			// Call to equals typed on object type.
			return Width == p.Width && Height == p.Height;
		}

		public bool Equals(ImageResolution other)
		{
			// If parameter is null return false:
			if (ReferenceEquals(other, null))
			{
				return false;
			}

			// Call to equals typed on object type.
			return Width == other.Width && Height == other.Height;
		}

		public override int GetHashCode()
		{
			// XOR makes w×h and h×w hash alike, which is allowed because the hash stays consistent
			// with Equals.
			return Width ^ Height;
		}
		
		public static bool operator ==(ImageResolution first, ImageResolution second)
		{
			// If both are null, or both are same instance, return true.
			if (ReferenceEquals(first, second))
			{
				return true;
			}

			// If one is null, but not both, return false.
			if (((object)first == null) || ((object)second == null))
			{
				return false;
			}

			return first.Equals(second);
		}

		public static bool operator !=(ImageResolution first, ImageResolution second)
		{
			return !(first == second);
		}
	}
}

/*
 * Models a rectangle in normalized image coordinates, with each edge within 0 to 1 inclusive, left
 * strictly below right and top strictly below bottom. Set rejects invalid input by throwing, while
 * the single-edge setters reject it by returning false, and every accepted change raises Changed.
 * ReducedAreaSettings pairs such a rectangle with a Use flag, and both types round-trip through
 * XML, with the settings element nesting the location's element.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.Infrastructure.Structures
{
	public class ReducedAreaLocation : IReducedAreaLocation
	{
		/// <summary>
		/// Raised after any accepted change: once per Set call and once per successful single-edge
		/// setter. Rejected changes raise nothing.
		/// </summary>
		public event EventHandler Changed;

		private double left;
		private double top;
		private double right;
		private double bottom;

		public double Left
		{
			get { return left; }
			set { SetLeft(value); }
		}

		public double Top
		{
			get { return top; }
			set { SetTop(value); }
		}

		public double Right
		{
			get { return right; }
			set { SetRight(value); }
		}

		public double Bottom
		{
			get { return bottom; }
			set { SetBottom(value); }
		}

		public double Width
		{
			get
			{
				return Right - Left;
			}
		}

		public double Height
		{
			get
			{
				return Bottom - Top;
			}
		}

		public enum LocationChangePosition
		{
			Center,
			LeftTop,
			RightTop,
			LeftBottom,
			RightBottom
		}

		/// <summary>
		/// The default is the full frame, from 0,0 to 1,1.
		/// </summary>
		public ReducedAreaLocation() : this(0.0, 0.0, 1.0, 1.0)
		{
		}

		public ReducedAreaLocation(XElement xElement) : this()
		{
			ReadFromXML(xElement);
		}

		public ReducedAreaLocation(double left, double top, double right, double bottom)
		{
			Set(left, top, right, bottom);
		}

		public ReducedAreaLocation(IReducedAreaLocation source)
			: this(source.Left, source.Top, source.Right, source.Bottom)
		{
		}

		private void OnChanged()
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}

		public void Set(ReducedAreaLocation source)
		{
			Set(source.Left, source.Top, source.Right, source.Bottom);
		}

		/// <summary>
		/// All checks run before any field is written, so the rectangle changes as a whole or not
		/// at all. For example, Set(0.2, 0.1, 0.2, 0.5) throws because left equals right.
		/// </summary>
		public void Set(double newLeft, double newTop, double newRight, double newBottom)
		{
			if (!IsInRange(newLeft) || !IsInRange(newTop) || !IsInRange(newRight) || !IsInRange(newBottom))
			{
				throw new ArgumentException("Some of the arguments is outside the allowed range <0.0, 1.0>");
			}
			if(newLeft >= newRight || newTop >= newBottom)
			{
				throw new ArgumentException("Left should always be < right and top < bottom.");
			}

			left = newLeft;
			top = newTop;
			right = newRight;
			bottom = newBottom;

			OnChanged();
		}

		/// <summary>
		/// Validates against the current Right, so moving an edge past the opposite one needs the
		/// right order. From (0, 0, 0.3, 1), SetLeft(0.5) fails, but SetRight(0.8) followed by
		/// SetLeft(0.5) succeeds. The property setters discard the returned flag.
		/// </summary>
		public bool SetLeft(double newLeft)
		{
			if (!IsInRange(newLeft))
				return false;

			if (!(newLeft < Right))
				return false;

			left = newLeft;
			OnChanged();

			return true;
		}
		public bool SetTop(double newTop)
		{
			if (!IsInRange(newTop))
				return false;

			if (!(newTop < Bottom))
				return false;

			top = newTop;
			OnChanged();

			return true;
		}

		public bool SetRight(double newRight)
		{
			if (!IsInRange(newRight))
				return false;

			if (!(Left < newRight))
				return false;

			right = newRight;
			OnChanged();

			return true;
		}

		public bool SetBottom(double newBotom)
		{
			if (!IsInRange(newBotom))
				return false;

			if (!(Top < newBotom))
				return false;

			bottom = newBotom;
			OnChanged();

			return true;
		}

		/// <summary>
		/// Returns a new location, leaves this one unchanged and keeps the size. Offsetting (0.2,
		/// 0, 0.6, 1) by (0.5, 0) gives a right edge of 1.1, so it throws.
		/// </summary>
		public IReducedAreaLocation CopyWithOffset(double x, double y)
		{
			var newLeft = Left + x;
			var newRight = Right + x;
			var newTop = Top + y;
			var newBottom = Bottom + y;

			if (!IsInRange(newLeft) || !IsInRange(newTop) || !IsInRange(newRight) || !IsInRange(newBottom))
			{
				throw new ArgumentException("Offsetting reduced area location would move it outside the allowed range <0.0, 1.0>.\r\n"
					+ $"Offset : ({x},{y}). Locations -> New locations (Left, Right, Top, Bottom) : ({Left}, {Right}, {Top}, {Bottom}) -> ({newLeft}, {newRight}, {newTop}, {newBottom})");
			}

			return new ReducedAreaLocation(newLeft, newTop, newRight, newBottom);
		}

		public void CopyFrom(IReducedAreaLocation source)
		{
			Set(source.Left, source.Top, source.Right, source.Bottom);
		}

		/// <summary>
		/// Keeps the width and height and moves the rectangle to the chosen spot. LeftTop matches
		/// none of the branches and uses the initial 0,0. For a width of 0.4, Center gives left 0.3
		/// and right 0.7.
		/// </summary>
		public void ChangeLocation(LocationChangePosition locationChangePosition)
		{
			var width = Width;
			var height = Height;

			double left = 0.0, top = 0.0;

			if (locationChangePosition == LocationChangePosition.Center)
			{
				left = ((1.0 - width) / 2.0);
				top = ((1.0 - height) / 2.0);
			}
			else if (locationChangePosition == LocationChangePosition.RightTop)
			{
				left = 1.0 - width;
			}
			else if (locationChangePosition == LocationChangePosition.LeftBottom)
			{
				top = 1.0 - height;
			}
			else if (locationChangePosition == LocationChangePosition.RightBottom)
			{
				left = 1.0 - width;
				top = 1.0 - height;
			}

			Set(left, top, left + width, top + height);
		}

		/// <summary>
		/// Both bounds are inclusive, so an edge may sit exactly on 0 or 1. NaN fails both
		/// comparisons and is rejected.
		/// </summary>
		private static bool IsInRange(double value)
		{
			return (value >= 0 && value <= 1);
		}

		// Special format of this to string function PRELIMINARILY (trial basis) as it is used
		// in InputParams to produce autofunction diagnostics - so not to polute the log too much
		public override string ToString()
		{
			return Left + "," + Top + "," + Right + "," + Bottom;
		}

		public XElement WriteToXML(string elementName)
		{
			var record = new XElement((elementName == "" ? "ReducedAreaLocation" : elementName),
				new XAttribute("Version", "1"), // Version for future read/write compatibility
				new XElement("Left", Left),
				new XElement("Top", Top),
				new XElement("Right", Right),
				new XElement("Bottom", Bottom)
			);

			return record;
		}

		/// <summary>
		/// A valid stored area is applied as a whole. Otherwise the values go through the property
		/// setters one at a time against the current values, so invalid or misordered values are
		/// skipped silently.
		/// </summary>
		public void ReadFromXML(XElement xElement)
		{
			var el = xElement.Element("Left");
			var newLeft = double.Parse(el.Value, CultureInfo.InvariantCulture);
			el = xElement.Element("Top");
			var newTop = double.Parse(el.Value, CultureInfo.InvariantCulture);
			el = xElement.Element("Right");
			var newRight = double.Parse(el.Value, CultureInfo.InvariantCulture);
			el = xElement.Element("Bottom");
			var newBottom = double.Parse(el.Value, CultureInfo.InvariantCulture);

			if (IsInRange(newLeft) && IsInRange(newTop) && IsInRange(newRight) && IsInRange(newBottom)
				&& newLeft < newRight && newTop < newBottom)
			{
				Set(newLeft, newTop, newRight, newBottom);
				return;
			}

			// Each setter is checked against the values already held, in this order. Starting from
			// (0, 0, 1, 1) with stored values (0.5, 0, 0.4, 1), Left becomes 0.5 but Right 0.4 is
			// rejected, giving (0.5, 0, 1, 1).
			Left = newLeft;
			Top = newTop;
			Right = newRight;
			Bottom = newBottom;
		}
	}

	public class ReducedAreaSettings : IReducedAreaSettings
	{
		public bool Use { get; set; }
		public IReducedAreaLocation ReducedAreaLocation { get; set; }

		/// <summary>
		/// The default has no location, so one must be assigned before WriteToXML, which calls into
		/// it.
		/// </summary>
		public ReducedAreaSettings() : this(false, null)
		{
		}

		/// <summary>
		/// Copies the location into a new instance, so edits to the copy do not reach the source.
		/// </summary>
		public ReducedAreaSettings(IReducedAreaSettings source)
			: this(source.Use, source.ReducedAreaLocation == null ? null : new ReducedAreaLocation(source.ReducedAreaLocation))
		{
		}

		public ReducedAreaSettings(bool use, ReducedAreaLocation reducedAreaLocation)
		{
			Use = use;
			ReducedAreaLocation = reducedAreaLocation;
		}

		public ReducedAreaSettings(XElement xElement) : this()
		{
			ReadFromXML(xElement);
		}

		// Special format of this to string function PRELIMINARILY (trial basis) as it is used
		// in InputParams to produce autofunction diagnostics - so not to polute the log too much
		public override string ToString()
		{
			// A null location adds nothing after the semicolon.
			return Use + ";" + ReducedAreaLocation;
		}

		public XElement WriteToXML(string elementName)
		{
			var record = new XElement((elementName == "" ? "ReducedAreaSettings" : elementName),
				new XAttribute("Version", "1"), // Version for future read/write compatibility
				new XElement("Use", Use),
				ReducedAreaLocation.WriteToXML("ReducedAreaLocation")
			);

			return record;
		}

		/// <summary>
		/// Replaces the location with a new instance rather than updating the old one, so handlers
		/// attached to the previous location's Changed event are not carried over.
		/// </summary>
		public void ReadFromXML(XElement xElement)
		{
			var el = xElement.Element("Use");
			Use = bool.Parse(el.Value);
		 
			ReducedAreaLocation = new ReducedAreaLocation(xElement.Element("ReducedAreaLocation"));
		}
	}
}

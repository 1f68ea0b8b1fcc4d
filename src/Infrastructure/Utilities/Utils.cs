using System;
using System.Globalization;
using System.Windows;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using Fei.Applications.SAL;
using System.Xml.Linq;

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
	public static class Utils
	{
		public static bool AreVoltagesTheSame(double voltage1, double voltage2)
		{
			// The precision of 1 digit on Voltage property was chosen arbitrarily, basically based on an assumption, that nobody bother to check with such small voltages.
			// In other words, users can set the voltages in SEM user interface with the precision of 2 digits, but using the 2 digit numbers in auto functions
			// is almost always unnecessary ... meaning, that auto function uses the 3 digit number. Usually, when a tool also checks the voltage and other parameters,
			// if possible, it works with rounded voltages to 1 digit. However, sometimes the voltage and other parameters have to be compared with full precision.
			voltage1 = Math.Round(voltage1, 1, MidpointRounding.AwayFromZero);
			voltage2 = Math.Round(voltage2, 1, MidpointRounding.AwayFromZero);
			return DoublesAreCloseEnough(voltage1, voltage2);
		}

		/// <summary>
		/// Both depths are rounded to StackDepthFractionalDigits decimals before comparing, so
		/// values that differ only beyond that digit count as the same.
		/// </summary>
		public static bool AreStackDepthsTheSame(double depth1, double depth2)
		{
			depth1 = GetRoundedStackDepth(depth1);
			depth2 = GetRoundedStackDepth(depth2);
			return DoublesAreCloseEnough(depth1, depth2);
		}

		/// <summary>
		/// Rounding to 12 decimals makes currents in the picoampere range comparable, because
		/// differences below 1e-12 are dropped before the exact comparison.
		/// </summary>
		public static bool AreBeamCurrentsTheSame(double current1, double current2)
		{
			current1 = Math.Round(current1, 12, MidpointRounding.AwayFromZero);
			current2 = Math.Round(current2, 12, MidpointRounding.AwayFromZero);
			return DoublesAreCloseEnough(current1, current2);
		}

		public static bool AreHfwsToUseTheSame(double hfw1, double hwf2)
		{
			// Rounding is needed when comparing parameter values across sem console, in-sem data base and tdb.
			// See the function AreBeamCurrentsTheSame.
			hfw1 = Math.Round(hfw1, 10, MidpointRounding.AwayFromZero);
			hwf2 = Math.Round(hwf2, 10, MidpointRounding.AwayFromZero);
			return DoublesAreCloseEnough(hfw1, hwf2);
		}

		/// <summary>
		/// Shared by GetRoundedStackDepth and AreStackDepthsTheSame, so changing it changes both at
		/// once.
		/// </summary>
		public static int StackDepthFractionalDigits
		{
			get { return 10; }
		}

		public static double GetRoundedStackDepth(double depth)
		{
			return Math.Round(depth, StackDepthFractionalDigits, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Relative comparison with a default tolerance of 1e-20, which is below double resolution
		/// for nonzero values, so this only accepts values that are equal or differ in the last bit
		/// at most. Callers round first to make near-equal inputs identical.
		/// </summary>
		public static bool DoublesAreCloseEnough(this double d1, double d2)
		{
			// Question: should we use accuracy relative to each other or to lesser of the numbers?
			// Answer: see the used implementation. It seems to work well for us.
			double accuracy = 1e-20;
			return CompareDoublesWithAccurancy(d1, d2, accuracy);
		}

		public static bool DoublesAreCloseEnough(double d1, double d2, double accuracy)
		{
			return CompareDoublesWithAccurancy(d1, d2, accuracy);
		}

		/// <summary>
		/// The difference is divided by the smaller magnitude, so the tolerance is relative to the
		/// lesser number. Example: 100 and 101 with accuracy 0.01 give 1/100 = 0.01, which is
		/// close. When either value is zero the tolerance applies as an absolute difference
		/// instead.
		/// </summary>
		private static bool CompareDoublesWithAccurancy(double d1, double d2, double accuracy)
		{
			bool areClose = true;
			double absD1MinusD2 = Math.Abs(d1 - d2);
			double absD1 = Math.Abs(d1);
			double absD2 = Math.Abs(d2);
			double min = Math.Min(absD1, absD2);
			if (min != 0)
			{
				if ((absD1MinusD2/Math.Abs(min)) > accuracy)
				{
					areClose = false;
				}
			}
			else
			{
				if (absD1MinusD2 > accuracy)
				{
					areClose = false;
				}
			}
			// NaN makes every comparison above false, so it would pass as close; this check forces
			// false for any NaN input.
			if (areClose)
			{
				if (Double.IsNaN(d1) || Double.IsNaN(d2))
				{
					areClose = false;
				}
			}
			return areClose;
		}

		/// <summary>
		/// Two nulls count as equal and one null against a value counts as different; only when
		/// both have a value are they compared numerically.
		/// </summary>
		public static bool NullableDoublesAreCloseEnough(double? d1, double? d2)
		{
			if((!d1.HasValue && d2.HasValue) || ( d1.HasValue && !d2.HasValue))
			{
				return false;
			}
			else if (!d1.HasValue && !d2.HasValue)
			{
				return true;
			}
			return DoublesAreCloseEnough(d1.Value, d2.Value);
		}

		public static bool DoublePairsAreCloseEnough(DoublePair pair1, DoublePair pair2)
		{
			// Question: should we use accuracy relative to each other or to lesser of the numbers?
			// Answer: see the used implementation. It sounds like commonly used semantics.
			return DoublesAreCloseEnough(pair1.X, pair2.X) &&
				   DoublesAreCloseEnough(pair1.Y, pair2.Y);
		}

		private const string ScanResolutionWidthElementName = "Width";
		private const string ScanResolutionHeightElementName = "Height";
		private const string RectLeftElementName = "Left";
		private const string RectTopElementName = "Top";
		private const string RectRightElementName = "Right";
		private const string RectBottomElementName = "Bottom";

		public static T ReadNullableFromXML<T>(this XElement xElement, string elementName) where T : new()
		{
			var element = xElement.Element(elementName);
			// T must be a Nullable type, because a non-nullable T makes GetUnderlyingType return
			// null and ChangeType throw. A missing element yields null, and the parse follows the
			// current culture.
			return element != null ? (T)Convert.ChangeType(element.Value, Nullable.GetUnderlyingType(typeof(T))) : default(T);
		}

		public static T ReadEnumFromXML<T>(this XElement xElement, string elementName, T defaultValue = default(T)) where T : new()
		{
			var element = xElement.Element(elementName);
			// Parsing ignores case; an element with an unknown name throws instead of falling back
			// to defaultValue.
			return element != null ? (T)Enum.Parse(typeof(T), element.Value, ignoreCase: true) : defaultValue;
		}

		public static ScanResolution ReadScanResolutionFromXML(XElement xElement, string elementName)
		{
			var resolutionElement = xElement.Element(elementName);
			// Integers are parsed in the current culture; a missing element throws
			// NullReferenceException.
			var width = int.Parse(resolutionElement.Element(ScanResolutionWidthElementName).Value);
			var height = int.Parse(resolutionElement.Element(ScanResolutionHeightElementName).Value);
			return new ScanResolution(width, height);
		}

		public static XElement WriteToXML(this ScanResolution resolution, string elementName)
		{
			var scanResolution = new XElement(elementName);
			scanResolution.Add(new XElement(ScanResolutionWidthElementName, resolution.Width));
			scanResolution.Add(new XElement(ScanResolutionHeightElementName, resolution.Height));
			return scanResolution;
		}

		public static Rect ReadRectFromXML(XElement xElement, string elementName)
		{
			var rectElement = xElement.Element(elementName);
			// Invariant culture matches the culture-neutral text XElement writes for doubles, so
			// the round trip does not depend on locale.
			var left = double.Parse(rectElement.Element(RectLeftElementName).Value, CultureInfo.InvariantCulture);
			var top = double.Parse(rectElement.Element(RectTopElementName).Value, CultureInfo.InvariantCulture);
			var right = double.Parse(rectElement.Element(RectRightElementName).Value, CultureInfo.InvariantCulture);
			var bottom = double.Parse(rectElement.Element(RectBottomElementName).Value, CultureInfo.InvariantCulture);
			var point1 = new Point(left, top);
			var point2 = new Point(right, bottom);
			// Rect built from two points normalises the corners, so if the stored values have
			// right < left they are swapped and the XML does not round-trip exactly.
			return new Rect(point1, point2);
		}

		public static XElement WriteToXML(this Rect reducedArea, string elementName)
		{
			var rect = new XElement(elementName);
			rect.Add(new XElement(RectLeftElementName, reducedArea.Left));
			rect.Add(new XElement(RectTopElementName, reducedArea.Top));
			rect.Add(new XElement(RectRightElementName, reducedArea.Right));
			rect.Add(new XElement(RectBottomElementName, reducedArea.Bottom));
			return rect;
		}
	}
}

// Stand-in of the microscope SDK (Fei.Common.*): not the vendor's code. Quantities, units and points as
// the library calls them; values are kept in SI units.
using System;
using Fei.Common.Types;

namespace Fei.Common.Types
{
    /// <summary>Decimal prefixes; the member value is the power of ten.</summary>
    public enum SIPrefix
    {
        nano = -9,
        Micro = -6,
    }
}

namespace Fei.Common.Quantities
{
    /// <summary>A value in SI base units; equal when the values are equal.</summary>
    public abstract class Quantity : IComparable
    {
        protected Quantity() { }
        protected Quantity(double value) { Value = value; }
        protected Quantity(double value, SIPrefix prefix) { Value = value * Math.Pow(10, (int)prefix); }

        public double Value { get; set; }

        protected abstract string Unit { get; }

        public int CompareTo(object obj) => Value.CompareTo(((Quantity)obj).Value);
        public override bool Equals(object obj) => obj is Quantity q && q.GetType() == GetType() && q.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => FormattableString.Invariant($"{Value:G6} {Unit}");
    }

    public class Length : Quantity
    {
        public Length() { }
        public Length(double value) : base(value) { }
        public Length(double value, SIPrefix prefix) : base(value, prefix) { }
        protected override string Unit => "m";
        public double GetValue(LengthUnit unit) => Value;
        public static implicit operator double(Length q) => q.Value;
        public static implicit operator Length(double value) => new Length(value);
        public static Length operator /(Length a, double b) => new Length(a.Value / b);
    }

    public class Time : Quantity
    {
        public Time() { }
        public Time(double value) : base(value) { }
        public Time(double value, SIPrefix prefix) : base(value, prefix) { }
        protected override string Unit => "s";
        public static implicit operator double(Time q) => q.Value;
        public static implicit operator Time(double value) => new Time(value);
    }

    public class Voltage : Quantity
    {
        public Voltage() { }
        public Voltage(double value) : base(value) { }
        public Voltage(double value, SIPrefix prefix) : base(value, prefix) { }
        protected override string Unit => "V";
        public double GetValue(VoltageUnit unit) => Value;
        public static implicit operator double(Voltage q) => q.Value;
        public static implicit operator Voltage(double value) => new Voltage(value);
        public static Voltage operator *(Voltage a, double b) => new Voltage(a.Value * b);
    }

    public enum AngleUnit { Radian, Degree, Rad = Radian, radian = Radian, degree = Degree }

    public enum LengthUnit { Meter }

    public enum VoltageUnit { Volt }

    /// <summary>An angle kept in radians.</summary>
    public class Angle : Quantity
    {
        public Angle() { }
        public Angle(double radians) : base(radians) { }
        public Angle(double value, AngleUnit unit) : base(unit == AngleUnit.Degree ? value * Math.PI / 180 : value) { }
        protected override string Unit => "rad";

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degree ? Value * 180 / Math.PI : Value;

        /// <summary>The same direction in [0, 2pi), so -22.5° becomes 337.5°.</summary>
        public Angle GetNormalizedAngle(bool validateDomain = true)
        {
            var v = Math.IEEERemainder(Value, 2 * Math.PI);
            if (v < 0) v += 2 * Math.PI;
            return new Angle(v);
        }

        public static implicit operator double(Angle q) => q.Value;
        public static implicit operator Angle(double value) => new Angle(value);
    }

    /// <summary>A pair of quantities.</summary>
    public struct Point<T> where T : Quantity
    {
        public Point(T x, T y) { X = x; Y = y; }
        public T X { get; set; }
        public T Y { get; set; }
        public static implicit operator System.Windows.Point(Point<T> p) => new System.Windows.Point(p.X.Value, p.Y.Value);
        public override string ToString() => $"({X}; {Y})";
    }
}

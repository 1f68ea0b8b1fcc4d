/*
 * Helpers that turn raw numbers into display strings for distance, voltage, angle and byte counts.
 * Distance and voltage strip the sign first, pick a unit from the magnitude and prepend the minus
 * sign to the result.
 */
using System;
using AutoFunctionLibrarySem.Infrastructure;

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    public static class Formatting
    {
        public static string DistanceToString(this double value)
        {
            var minus = "";
            if (value < 0)
            {
                value *= -1;
                minus = "-";
            }
            if (value >= 1)
            {
                // Whole values, as judged by Utils.DoublesAreCloseEnough on the fractional part,
                // print without decimals. Example: 2.0 gives 2 m, 2.5 gives 2.500000000 m.
                if (Utils.DoublesAreCloseEnough(0, value - (int)value))
                {
                    return $"{minus}{value:0 m}";
                }
                return $"{minus}{value:0.000000000 m}";
            }
            // Example: 0.0025 gives 2.500000 mm and -0.003 gives -3 mm.
            if (value >= 0.001)
            {
                var mm = value * 1000;
                if (Utils.DoublesAreCloseEnough(0, mm - (int)mm))
                {
                    return $"{minus}{mm:0 mm}";
                }
                return $"{minus}{mm:0.000000 mm}";
            }
            if (value >= 0.000001)
            {
                var um = value * 1000000;
                if (Utils.DoublesAreCloseEnough(0, um - (int)um))
                {
                    return $"{minus}{um:0 µm}";
                }
                return $"{minus}{um:0.000 µm}";
            }
            // Anything below one micrometre, zero included, is rounded to whole nanometres.
            // Example: 5e-7 gives 500 nm.
            return $"{minus}{value * 1000000000:0 nm}";
        }

        public static string VoltageToString(double value)
        {
            var minus = "";
            if (value < 0)
            {
                value *= -1;
                minus = "-";
            }
            // Example: 1500.5 gives 1.5005 kV, while 1500 gives 1500 V because the whole-number
            // test here is on the volts value.
            if (value >= 1000)
            {
                var kV = value / 1000;
                if (Utils.DoublesAreCloseEnough(0, value - (int)value))
                {
                    return $"{minus}{value:0 V}";
                }
                return $"{minus}{kV:0.0000 kV}";
            }
            // Below 1000 V one decimal is shown: 12 gives 12.0 V.
            return $"{minus}{value:0.0 V}";
        }

        public static string RadiansAsDegrees(double value)
        {
            // Example: Math.PI gives 180.00.
            return $"{value / System.Math.PI * 180.0:0.00}";
        }

        public static string BytesToReadable(long bytes)
        {
            // Get absolute value
            long absolute_i = System.Math.Abs(bytes);
            // Determine the suffix and readable value
            if (absolute_i < 1024)
                return bytes + " B";
            // Thresholds are powers of 1024 tested on the absolute value, while the printed number
            // keeps its sign. Example: 1536 gives 1.50 kB, -2048 gives -2.00 kB. Math.Abs throws
            // OverflowException for long.MinValue.
            if (absolute_i < 1048576)
                return String.Format("{0} kB", (bytes / 1024d).ToString("0.00"));
            if (absolute_i < 1073741824)
                return String.Format("{0} MB", (bytes / 1048576d).ToString("0.00"));
            if (absolute_i < 1099511627776)
                return String.Format("{0} GB", (bytes / 1073741824d).ToString("0.00"));

            // Everything from 1024 GB upward stays in TB.
            return String.Format("{0} TB", (bytes / 1099511627776d).ToString("0.00"));
        }
    }
}

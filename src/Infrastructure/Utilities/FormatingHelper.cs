/*
 * Formats a distance in metres or a time in seconds as text with a unit prefix chosen from the
 * absolute value, so negative inputs keep their sign. Within each decade range of a unit the
 * number of decimals drops as the integer part grows, keeping the width roughly steady. DigitCount
 * sets the decimals for the smallest decade of a unit, and the one-argument overloads use 2.
 * string.Format uses the current culture's decimal separator.
 */
namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    public static class FormatingHelper
    {
        public static string DistanceFormat(double dist)
        {
            return DistanceFormat(dist, 2);
        }

        /// <summary>
        /// DigitCount = number of digits in output string
        /// </summary>
        public static string DistanceFormat(double dist, int DigitCount)
        {
            // Three precisions, DigitCount-2, DigitCount-1 and DigitCount decimals, used for
            // three-, two- and one-digit integer parts respectively.
            string FormatDecimalPlace = (DigitCount - 2).ToString();
            string FormatDecimalPlace2 = (DigitCount - 1).ToString();
            string FormatDecimalPlace3 = DigitCount.ToString();
            double Dist = dist;
            double Coeff = System.Math.Abs(dist);
            // Below one nanometre the value is shown in picometres with DigitCount-2 decimals.
            // Example: 5e-10 with DigitCount 2 gives 500 pm.
            if (Coeff < 0.000000001)
            {
                Dist = dist / 0.000000000001;
                return string.Format("{0:F" + FormatDecimalPlace + "} pm", Dist);
            }
            else if (Coeff < 0.00000001)
            {
                // Example: 5e-9 with DigitCount 2 lands here and gives 5.00 nm, while 3.5e-7 lands
                // two branches later and gives 350 nm.
                Dist = dist / 0.000000001;
                return string.Format("{0:F" + FormatDecimalPlace3 + "} nm", Dist);
            }
            else if (Coeff < 0.0000001)
            {
                Dist = dist / 0.000000001;
                return string.Format("{0:F" + FormatDecimalPlace2 + "} nm", Dist);
            }
            else if (Coeff < 0.000001)
            {
                Dist = dist / 0.000000001;
                return string.Format("{0:F" + FormatDecimalPlace + "} nm", Dist);
            }
            else if (Coeff < 0.00001)
            {
                Dist = dist / 0.000001;
                return string.Format("{0:F" + FormatDecimalPlace3 + "} um", Dist);
            }
            else if (Coeff < 0.0001)
            {
                Dist = dist / 0.000001;
                return string.Format("{0:F" + FormatDecimalPlace2 + "} um", Dist);
            }
            else if (Coeff < 0.001)
            {
                Dist = dist / 0.000001;
                return string.Format("{0:F" + FormatDecimalPlace + "} um", Dist);
            }
            else if (Coeff < 0.01)
            {
                Dist = dist / 0.001;
                return string.Format("{0:F" + FormatDecimalPlace3 + "} mm", Dist);
            }
            else if (Coeff < 0.1)
            {
                Dist = dist / 0.001;
                return string.Format("{0:F" + FormatDecimalPlace2 + "} mm", Dist);
            }
            else if (Coeff < 1)
            {
                // From 0.1 m up to 1 m the value is shown in centimetres with DigitCount-1
                // decimals. Example: 0.25 gives 25.0 cm.
                Dist = dist / 0.01;
                return string.Format("{0:F" + FormatDecimalPlace2 + "} cm", Dist);
            }
            else
            {
                // One metre and above stays in metres with DigitCount decimals. Example: 3.2 gives
                // 3.20 m.
                Dist = dist;
                return string.Format("{0:F" + FormatDecimalPlace3 + "} m", Dist);
            }
        }

        public static string TimeFormat(double time)
        {
            return TimeFormat(time, 2);
        }

        /// <summary>
        /// DigitCount = number of digits in output string
        /// </summary>
        public static string TimeFormat(double time, int DigitCount)
        {
            string FormatDecimalPlace = (DigitCount - 2).ToString();
            string FormatDecimalPlace2 = (DigitCount - 1).ToString();
            string FormatDecimalPlace3 = DigitCount.ToString();
            double Time = time;
            double Coeff = System.Math.Abs(time);
            // Same decade scheme as DistanceFormat but with no space before the unit. Example:
            // 2e-6 with DigitCount 2 gives 2.00us.
            if (Coeff < 0.000000001)
            {
                Time = time / 0.000000000001;
                return string.Format("{0:F" + FormatDecimalPlace + "}ps", Time);
            }
            else if (Coeff < 0.00000001)
            {
                Time = time / 0.000000001;
                return string.Format("{0:F" + FormatDecimalPlace3 + "}ns", Time);
            }
            else if (Coeff < 0.0000001)
            {
                Time = time / 0.000000001;
                return string.Format("{0:F" + FormatDecimalPlace2 + "}ns", Time);
            }
            else if (Coeff < 0.000001)
            {
                Time = time / 0.000000001;
                return string.Format("{0:F" + FormatDecimalPlace + "}ns", Time);
            }
            else if (Coeff < 0.00001)
            {
                Time = time / 0.000001;
                return string.Format("{0:F" + FormatDecimalPlace3 + "}us", Time);
            }
            else if (Coeff < 0.0001)
            {
                Time = time / 0.000001;
                return string.Format("{0:F" + FormatDecimalPlace2 + "}us", Time);
            }
            else if (Coeff < 0.001)
            {
                Time = time / 0.000001;
                return string.Format("{0:F" + FormatDecimalPlace + "}us", Time);
            }
            else if (Coeff < 0.01)
            {
                Time = time / 0.001;
                return string.Format("{0:F" + FormatDecimalPlace3 + "}ms", Time);
            }
            else if (Coeff < 0.1)
            {
                Time = time / 0.001;
                return string.Format("{0:F" + FormatDecimalPlace2 + "}ms", Time);
            }
            else if (Coeff < 1)
            {
                // From 0.1 s up to 1 s. Example: 0.25 gives 250ms.
                Time = time / 0.001;
                return string.Format("{0:F" + FormatDecimalPlace + "}ms", Time);
            }
            else if (Coeff < 10)
            {
                // Whole seconds from here on; below 10 s with DigitCount decimals, so 2.5 gives
                // 2.50s, and from 10 s to 60 s one fewer, so 12.5 gives 12.5s.
                Time = time;
                return string.Format("{0:F" + FormatDecimalPlace3 + "}s", Time);
            }
            else if (Coeff < 60)
            {
                Time = time;
                return string.Format("{0:F" + FormatDecimalPlace2 + "}s", Time);
            }
            else
            {
                // Times of 60 s and more are not split into minutes. Example: 75 gives 75.00s.
                Time = time;
                return string.Format("{0:F" + FormatDecimalPlace3 + "}s", Time);
            }
        }
    }
}

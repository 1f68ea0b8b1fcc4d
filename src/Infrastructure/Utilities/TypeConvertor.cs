/*
 * Extension methods that move points, rectangles and grey levels between this library's own
 * structures and System.Windows or Fei.Common.Quantities types.
 */
using System;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using System.Windows;
using Fei.Common.Quantities;

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    public static class TypeConvertor
    {
        public static DoublePair ToDoublePair(this Point point) => new DoublePair(point.X, point.Y);

        public static Point ToWindowsPoint(this DoublePair point) => new Point(point.X, point.Y);

        public static Point<T> ToCommonPoint<T>(this DoublePair point) where T : Quantity, new()
        {
            // T needs a public constructor taking one double; the new() constraint alone does not
            // ensure it, and Activator.CreateInstance throws MissingMethodException without one.
            return new Point<T>((T)Activator.CreateInstance(typeof(T), point.X), (T)Activator.CreateInstance(typeof(T), point.Y));
        }

        public static Rect ToWindowsRect(this IReducedAreaLocation reducedAreaLocation)
        {
            var result = new Rect();
            result.Location = new Point(reducedAreaLocation.Left, reducedAreaLocation.Top);
            // Right must not be below Left, nor Bottom below Top, since System.Windows.Size
            // rejects negative sizes.
            result.Size = new Size(reducedAreaLocation.Right - reducedAreaLocation.Left, reducedAreaLocation.Bottom - reducedAreaLocation.Top);
            return result;
        }

        public static System.Drawing.Rectangle GetReducedAreaLocationInPixels(this IReducedAreaLocation reducedAreaLocation, IImageResolution imageResolution)
        {
            // Fractional edges scale to the last pixel index and are truncated; both edges are
            // inclusive, hence the +1 below. Example: width 1024, Left 0.5, Right 1 gives left
            // 511, right 1023 and width 513.
            var left = (int)((imageResolution.Width - 1) * reducedAreaLocation.Left);
            var top = (int)((imageResolution.Height - 1) * reducedAreaLocation.Top);
            var right = (int)((imageResolution.Width - 1) * reducedAreaLocation.Right);
            var bottom = (int)((imageResolution.Height - 1) * reducedAreaLocation.Bottom);

            var width = right - left + 1;
            var height = bottom - top + 1;
            return new System.Drawing.Rectangle(left, top, width, height);
        }

        public static double GetGrays(double relativeGray, int bytes)
        {
            var result = relativeGray * 255.0;
            if (bytes == 2)
            {
                result *= 255.0;
            }
            return result;
        }

        public static double GetGrays2(this double relativeGray, int bytes)
        {
            var result = GetGrays(relativeGray, bytes);
            // Example: 0.5 with bytes 1 gives 127.5, squared to 16256.25.
            return result * result;
        }
    }
}

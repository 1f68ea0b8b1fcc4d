using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Structures;
using System;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    /// <summary>
    /// Keeps reduced areas square and at least a minimum side, logging every change so the caller
    /// can see how the area was altered.
    /// </summary>
    internal static class ReducedAreaLimitter
    {
        /// <summary>
        /// Assures that the reduced area is square. 
        /// Note: if the RA is not square, method checks and modifies the raLocation imput parameter.
        /// </summary>
        /// <param name="resolution">Current image resolution</param>
        /// <param name="raLocation">Reduced Area location. If the Reduced area is not square, the raLocation is modified.</param>
        /// <param name="autoFunctionName">The AF name</param>
        public static void CheckAndFixSquareReducedArea(IImageResolution resolution, IReducedAreaLocation raLocation, string autoFunctionName)
        {
            var raCurrentInPixels = TypeConvertor.GetReducedAreaLocationInPixels(raLocation, resolution);
            if (raCurrentInPixels.Width != raCurrentInPixels.Height)
            {
                // The square uses the shorter side, so the area only ever shrinks and never grows
                // past the image edge. For example, 300x200 px becomes 200x200 px.
                var squareSidePx = Math.Min(raCurrentInPixels.Width, raCurrentInPixels.Height);
                // Fractions map onto the 0..(size-1) pixel range. With a width of 1024 and Left
                // 0.5, this gives pixel 511.
                int pxLeft = (int)((resolution.Width - 1) * raLocation.Left);
                int pxTop = (int)((resolution.Height - 1) * raLocation.Top);
                var newLeft = raLocation.Left;
                var newTop = raLocation.Top;
                // Left and Top stay fixed, so the square is anchored at the top-left corner. Right
                // is the pixel index squareSidePx-1 past the left edge, scaled back to a fraction.
                var newRight = (double)(pxLeft + squareSidePx - 1) / (resolution.Width - 1);
                var newBottom = (double)(pxTop + squareSidePx - 1) / (resolution.Height - 1);
                raLocation.Set(newLeft, newTop, newRight, newBottom);

                // The size is read back after Set so the log shows the size actually produced by
                // the conversion, which rounding could make differ from squareSidePx.
                var raModifiedInPixels = TypeConvertor.GetReducedAreaLocationInPixels(raLocation, resolution);
                LogWarning(autoFunctionName, $"Acquisition area has to be square, but was {raCurrentInPixels.Width}x{raCurrentInPixels.Height}." +
                    $" Changing its size to {raModifiedInPixels.Width}x{raModifiedInPixels.Height}.");
            }
        }

        /// <summary>
        /// Assures that the Reduced area is square and has at least a given side size.
        /// Note: if the RA is not square, method checks and modifies the raLocation imput parameter.
        /// </summary>
        /// <param name="resolution">Current image resolution</param>
        /// <param name="raLocation">Reduced Area location. If the Reduced area is not square, the raLocation is modified.</param>
        /// <param name="autoFunctionName">The AF name</param>
        /// <param name="squareSizeMinLimit_px">Min square size</param>
        /// <exception cref="ArgumentException">Reduced area is smaller than side minimal</exception>
        public static void CheckAndFixSquareReducedAreaAndMinimalSize(IImageResolution resolution, IReducedAreaLocation raLocation, string autoFunctionName, int squareSizeMinLimit_px = 100)
        {
            var raCurrentInPixels = TypeConvertor.GetReducedAreaLocationInPixels(raLocation, resolution);

            // Only the shorter side is checked, because squaring later cuts the area down to that
            // side.
            if (Math.Min(raCurrentInPixels.Width, raCurrentInPixels.Height) < squareSizeMinLimit_px)
            {
                var errorMessage = $"Acquisition area has to be square and at least {squareSizeMinLimit_px} px," +
                    $" but it is {raCurrentInPixels.Width}x{raCurrentInPixels.Height}. \r\nPlease, modify the area.";
                LogWarning(autoFunctionName, errorMessage);
                // The warning is logged before the throw, so the reason is recorded even if the
                // caller swallows the exception. raLocation is left unchanged.
                throw new ArgumentException(autoFunctionName + ": " + errorMessage);
            }

            // Squaring runs only after the size check passes, so a rejected area is never
            // modified.
            CheckAndFixSquareReducedArea(resolution, raLocation, autoFunctionName);
        }

        private static void LogInformation(string autoFunctionName, string messageFormat, params object[] args)
        {
            string message = string.Format(messageFormat, args);
            Logger.Log(Severity.Info, autoFunctionName + " - " + message);
        }
        private static void LogWarning(string autoFunctionName, string messageFormat, params object[] args)
        {
            string message = string.Format(messageFormat, args);
            Logger.Log(Severity.Warning, autoFunctionName + " - " + message);
        }
        private static void LogError(string autoFunctionName, string messageFormat, params object[] args)
        {
            string message = string.Format(messageFormat, args);
            Logger.Log(Severity.Error, autoFunctionName + " - " + message);
        }
    }
}

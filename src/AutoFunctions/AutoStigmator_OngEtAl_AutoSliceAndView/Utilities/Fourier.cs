using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_AutoSliceAndView.Utilities
{
    /// <summary>
    /// Fourier images for the over- and under-focus comparison.
    /// </summary>
    internal static class Fourier
    {
        /// <summary>
        /// Fourier image of an 8-bit image: Hann window, log(1 + |F|^2), DC in the middle, scaled
        /// to 0..255 in an 8-bit image.
        /// </summary>
        public static RawImage ComputeLogPlus1ScaledFFTWithHannWindow(RawImage image)
        {
            return AutoStigmator_OngEtAl.Utilities.FourierHelper.FftLogPlus1ScaledWithHannWindow(image);
        }
    }
}

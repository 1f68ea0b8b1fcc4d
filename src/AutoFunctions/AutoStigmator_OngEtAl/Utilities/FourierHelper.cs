namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Utilities
{
    using System;

    using Fei.ImageProcessing.RawImageImplementation;
    using Fei.Imaging;
    using OpenCvSharp;


    /// <summary>
    /// static class that provides fourrier transformations of images
    /// </summary>
    public static class FourierHelper
    {
        /// <summary>
        /// Fourier image of an 8-bit image: Hann window, log(1 + |F|^2), DC in the middle, scaled
        /// to 0..255 in an 8-bit image.
        /// </summary>
        public static RawImage FftLogPlus1ScaledWithHannWindow(RawImage image)
        {
            using (Mat imageMat = RawImageConverter.ToMat(image))
            using (Mat fftMat = AutoStigmator_OngEtAl_General.Utilities.FourierHelper.FftLogPlus1ScaledWithHannWindow(imageMat))
            {
                Cv2.Normalize(fftMat, fftMat, 0d, 255d, NormTypes.MinMax);
                fftMat.ConvertTo(fftMat, MatType.CV_8UC1);
                return RawImageConverter.ToRawImage(fftMat);
            }
        }

        /// <summary>
        /// Hann window weight, 0 at both ends and 1 in the middle. A sequenceLength of 1 divides by
        /// zero.
        /// </summary>
        private static double Hann(int sampleValue, int sequenceLength) => 0.5 * (1 - Math.Cos(2 * Math.PI * sampleValue / (sequenceLength - 1)));
    }
}

using System;
using Fei.ImageProcessing.RawImageImplementation;
using Fei.Imaging;
using OpenCvSharp;
using System.Threading.Tasks;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Utilities
{
    public static class FourierHelper
    {
        public static void MultiFftLogPlus1ScaledWithHannWindow(
            RawImage overFocusImage, RawImage underFocusImage,
            out RawImage overFocusFft, out RawImage underFocusFft)
        {
            Mat overFocusFftMat = null;
            Mat underFocusFftMat = null;
            try
            {
                using (Mat overFocusImageMat = RawImageConverter.ToMat(overFocusImage))
                using (Mat underFocusImageMat = RawImageConverter.ToMat(underFocusImage))
                {
                    // The two transforms are independent and each writes only its own output
                    // variable.
                    Parallel.Invoke(
                        () => overFocusFftMat = FftLogPlus1ScaledWithHannWindow(overFocusImageMat),
                        () => underFocusFftMat = FftLogPlus1ScaledWithHannWindow(underFocusImageMat)
                        );

                    // Both spectra share one min/max so their bright-pixel counts stay comparable.
                    // Normalizing each one separately would erase the over/under-focus difference.
                    MultiNormalize(overFocusFftMat, underFocusFftMat, 0d, 255d);

                    overFocusFftMat.ConvertTo(overFocusFftMat, MatType.CV_8UC1);
                    underFocusFftMat.ConvertTo(underFocusFftMat, MatType.CV_8UC1);

                    overFocusFft = RawImageConverter.ToRawImage(overFocusFftMat);
                    underFocusFft = RawImageConverter.ToRawImage(underFocusFftMat);
                }
            }
            finally
            {
                // The finally block disposes the intermediate Mats even if conversion throws,
                // since the RawImages are built from them rather than owning them.
                overFocusFftMat?.Dispose();
                underFocusFftMat?.Dispose();
            }
        }

        public static Mat FftLogPlus1ScaledWithHannWindow(Mat inputImage)
        {
            // make both dimensions even
            int cols = inputImage.Cols - ((inputImage.Cols + 1) % 2);
            int rows = inputImage.Rows - ((inputImage.Rows + 1) % 2);

            using (Mat subImgRef = inputImage[0, rows, 0, cols])
            using (Mat dftInput = new Mat())
            {
                // subImgRef is a view into the caller's Mat, so the in-place steps after the
                // conversion are not meant to alter the input image.
                subImgRef.ConvertTo(subImgRef, MatType.CV_32FC1);

                // Remove mean to avoid DC spike in the middle and multiply by Hann window
                double mean = subImgRef.Mean().Val0;
                Cv2.Subtract(subImgRef, mean, subImgRef);
                // In case of pure noise images, the Hann window enhances FFT quite a lot.
                MultipleByHann(subImgRef);

                Cv2.Dft(subImgRef, dftInput, DftFlags.ComplexOutput, 0);
                var planes = Cv2.Split(dftInput);
                var realPart = planes[0];
                var imaginaryPart = planes[1];
                var magnitudes = new Mat();
                Cv2.Magnitude(realPart, imaginaryPart, magnitudes);
                // The squared magnitude gives the power spectrum.
                Cv2.Multiply(magnitudes, magnitudes, magnitudes);
                FftShift(magnitudes);

                // Example: a 1023x1023 DFT scales by 1/(1023*1023).
                float multiplyBy = (1f / magnitudes.Height) / dftInput.Width;
                Multiply(magnitudes, multiplyBy);

                // "Contrast stretching" the FFT. Reported to help the fit where all segments are nearly identical.
                magnitudes.MinMaxIdx(out double minimum, out double maximum);
                Cv2.Subtract(magnitudes, minimum, magnitudes);                   // Displaces background into 0..(max-min) range
                // Subtracting -1 adds 1, so the minimum becomes log(1) = 0 and no value reaches
                // log(0).
                Cv2.Subtract(magnitudes, -1d, magnitudes);                       // Thanks to this, the Log conversion works better already - spreads whole range
                Cv2.Log(magnitudes, magnitudes);
                return magnitudes;
            }
        }

        internal static void MultiNormalize(Mat image1, Mat image2, double targetMin, double targetMax)
        {
            // First we want to normalize images in a dependent way, so that we can see differences
            // between std dev indexing easily.
            // In the next step, we will work wuth 8-bit unsigned images, so conversion to that is inevitable.

            // We normalize the raw data instead of dynamically setting 0 as black and the max value as white - we need on same scale.
            Cv2.MinMaxLoc(image1, out double min1, out double max1);
            Cv2.MinMaxLoc(image2, out double min2, out double max2);
            double minVal = Math.Min(min1, min2);
            double maxVal = Math.Max(max1, max2);
            // If both images are constant, maxVal equals minVal and mult becomes infinite.
            double mult = (targetMax - targetMin) / (maxVal - minVal);
            Cv2.Subtract(image1, minVal - targetMin, image1);
            Cv2.Subtract(image2, minVal - targetMin, image2);
            image1.ConvertTo(image1, MatType.CV_32FC1);
            image2.ConvertTo(image2, MatType.CV_32FC1);

            using (Mat multiplier = new Mat(image1.Size(), MatType.CV_32FC1, new Scalar(mult)))
            {
                Cv2.Multiply(image1, multiplier, image1, dtype: -1);
                Cv2.Multiply(image2, multiplier, image2, dtype: -1);
            }

            image1.ConvertTo(image1, MatType.CV_8UC1);
            image2.ConvertTo(image2, MatType.CV_8UC1);
        }

        private static void FftShift(Mat image)
        {
            int cx = image.Cols / 2;
            int cy = image.Rows / 2;

            // Handles even/odd dimensions
            int width = cx + image.Cols % 2;
            int height = cy + image.Rows % 2;

            using (var q0 = image.Clone(new Rect(0, 0, width, height))) // top-left area of the image
            using (var q1 = image.Clone(new Rect(width, height, cx, cy))) // bottom-right area of the image
            using (var q2 = image.Clone(new Rect(0, height, width, cy))) // bottom-left area of the image
            using (var q3 = image.Clone(new Rect(width, 0, cx, height))) // top-right area of the image
            {
                // swap quadrants (Top-Left with Bottom-Right)
                image[new Rect(cx, cy, width, height)] = q0;
                image[new Rect(0, 0, cx, cy)] = q1;
                // swap quadrant (Top-Right with Bottom-Left)                                               
                image[new Rect(cx, 0, width, cy)] = q2;
                image[new Rect(0, cy, cx, height)] = q3;
            }
        }

        // Multiplies each pixel of a float image by a single value in place.
        private static void Multiply(Mat image, float value)
        {
            using (var img = new Mat<float>(image))
            {
                var indexer = img.GetIndexer();
                int width = image.Width;
                int height = image.Height;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        indexer[y, x] *= value;
                    }
                }
            }
        }

        private static void MultipleByHann(Mat image)
        {
            using (var hann = new Mat())
            {
                Cv2.CreateHanningWindow(hann, image.Size(), image.Type());
                Cv2.Multiply(image, hann, image);
            }
        }
    }
}

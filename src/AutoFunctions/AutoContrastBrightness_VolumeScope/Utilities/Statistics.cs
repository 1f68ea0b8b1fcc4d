/*
 * Builds a 256-bin intensity histogram of an image and derives statistics from it, plus helpers
 * that find clip thresholds in a one-dimensional histogram. GetPPKsHistogramFromAdornedImage
 * clears a fresh HistogramDescriptor and has cpuHistogram fill channel 0 directly from the image
 * memory. It then passes over that channel for the occupied range, clipping flags, median, mean
 * and higher moments. Only channel 0 is filled or read; the other three columns stay zero.
 */
using System;
using Fei.Imaging;
namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Utilities
{
    public static class Statistics
    {
        /// <summary>
        /// Gets histogram form AdornedImage. Uses ppks.
        /// </summary>
        /// <param name="image">source</param>
        /// <returns>histogram descriptor</returns>
        public static HistogramDescriptor GetPPKsHistogramFromAdornedImage(AdornedImage image)
        {
            HistogramDescriptor descriptor = new HistogramDescriptor();
            int numHistBins = descriptor.BinCount;
            int numHistChannels = descriptor.ChannelCount;

            //clear 
            for (int i = 0; i < numHistBins; i++)
                for (int j = 0; j < numHistChannels; j++)
                {
                    descriptor.histogram[i, j] = 0;
                }

            cpuHistogram.Histogram(image, descriptor.histogram);

            descriptor.NonZeroBinCount = 0;
            Boolean minBinNotYetFound = true;
            descriptor.MinBinIndex = 0;
            descriptor.MaxBinIndex = descriptor.BinCount - 1;
            descriptor.MaxHistogramValue = 1;
            int pixelCount = 0;
            float sum = 0;
            for (int i = 0; i < numHistBins; i++)
            {
                int nonzeroHistValue = descriptor.histogram[i, 0];
                if (descriptor.MaxHistogramValue < nonzeroHistValue)
                {
                    descriptor.MaxHistogramValue = nonzeroHistValue;
                }   
                pixelCount += nonzeroHistValue;
                sum = sum + (float)nonzeroHistValue * i;

                if (nonzeroHistValue != 0)
                {
                    descriptor.NonZeroBinCount += 1;
                    if (minBinNotYetFound)
                    {
                        descriptor.MinBinIndex = i;
                        minBinNotYetFound = false;
                    }
                }
            }
            for (int i = numHistBins - 1; i >= 0; i--)
            {
                if (descriptor.histogram[i, 0] != 0)
                {
                    descriptor.MaxBinIndex = i;
                    break;
                }
            }
            // Integer limit of one fiftieth of the average bin height. A 128 by 111 image has
            // 14208 pixels, and 14208 / 12800 = 1, so more than one pixel in bin 0 or bin 255 sets
            // the matching clipping flag.
            int histLimit = pixelCount / (numHistBins * 50);

            descriptor.MinClipping = false;
            descriptor.MaxClipping = false;
            descriptor.MinClipCount = descriptor.histogram[0, 0];
            descriptor.MaxClipCount = descriptor.histogram[numHistBins - 1, 0];
            descriptor.TotalClipCount = descriptor.histogram[numHistBins - 1, 0] + descriptor.histogram[0, 0];
            if (descriptor.histogram[0, 0] > histLimit)
                descriptor.MinClipping = true;
            if (descriptor.histogram[numHistBins - 1, 0] > histLimit)
                descriptor.MaxClipping = true;

            int comp = 0;
            for (int i = 0; i < numHistBins; i++)
            {
                comp += descriptor.histogram[i, 0];
                if (comp > pixelCount / 2)
                {
                    descriptor.Median = i;
                    break;
                }
            }

            // With no counted pixels, e.g. an image that is neither 8- nor 16-bit, Mean, Median,
            // the moments and SumBins stay 0, MinBinIndex is 0 and MaxBinIndex is 255.
            if (pixelCount == 0)
                return descriptor;
            sum /= pixelCount;
            descriptor.Mean = sum;

            float sigma2 = 0;
            float sigma3 = 0;
            float sigma4 = 0;

            for (int i = 0; i < numHistBins; i++)
            {
                float tmp1 = i - sum;
                float tmp2 = tmp1 * tmp1;
                float tmp3 = tmp2 * descriptor.histogram[i, 0];
                sigma2 += tmp3;
                sigma3 += tmp3 * tmp1;
                sigma4 += tmp3 * tmp2;
            }

            // Standard deviation. Sigma3 below is the signed cube root of the third central moment
            // and Sigma4 the fourth root of the fourth, so all three are on the same scale as the
            // intensities.
            descriptor.Sigma2 = (float)Math.Sqrt(sigma2 / pixelCount);

            descriptor.Sigma3 = (float)(Math.Pow(Math.Abs(sigma3) / pixelCount, 1.0 / 3.0));
            if (sigma3 < 0)
            {
                descriptor.Sigma3 = -descriptor.Sigma3;
            }

            descriptor.Sigma4 = (float)(Math.Sqrt(Math.Sqrt(sigma4 / pixelCount)));

            descriptor.SumBins = pixelCount;
            return descriptor;
        }

        private class cpuHistogram
        {
            public static unsafe void Histogram(AdornedImage src, int[,] histogram)
            {

                // Images whose Bits is neither 8 nor 16 leave the histogram untouched.
                if (src.Image.Descriptor.Bits == 8)
                {
                    using (var accessor = src.Image.GetReadAccess<byte>())
                    {
                        // Walks Width * Height consecutive samples starting at the first row
                        // pointer.
                        Histogram8((byte*)accessor.Ptr(0).ToPointer(), histogram, src.Image.Descriptor.Width * src.Image.Descriptor.Height);
                    }
                }  
                if (src.Image.Descriptor.Bits == 16)
                {
                    using (var accessor = src.Image.GetReadAccess<ushort>())
                    {
                        // The pointer is advanced one byte into the 16-bit buffer and Histogram16
                        // steps two bytes per sample. On a little-endian machine each sample's
                        // high byte therefore picks the bin: a value of 0x1234 is counted in bin
                        // 0x12.
                        Histogram16((byte*)IntPtr.Add(accessor.Ptr(0), 1).ToPointer(), histogram, src.Image.Descriptor.Width * src.Image.Descriptor.Height);
                    }
                }        
            }

            private static unsafe void Histogram8(
            byte* src,
           int[,] histogram,
            int length)
            {
                for (int i = 0; i < length; ++i)
                {
                    ++histogram[*src, 0];
                    src++;
                }
            }

            private static unsafe void Histogram16(
            byte* src,
           int[,] histogram,
            int length)
            {
                for (int i = 0; i < length; ++i)
                {
                    ++histogram[*src, 0];
                    src += 2;
                }
            }
        }
        /// <summary>
        /// Computes the histogram of the given image and reduce it to only one dimensional array of a fixed length.
        /// </summary>
        public class SimpleHistogram
        {
            /// <summary>
            /// Both searches read Values.Length, so it must be set before either is called.
            /// </summary>
            public int[] Values { get; private set; }

            /// <summary>
            /// Gets the most left, relative to the start, bin index with contains the given pixel count.
            /// </summary>
            public int GetMinUsedIntensity(int minNumOfPixelsToClip)
            {
                int numOfIgnoredSaturatedBlackPixels = 0;

                // go from the first (minimum) bin
                int i = 0;
                // Adds bins from the left until the running count exceeds the limit, then steps
                // back to the bin that crossed it. With Values 3, 2, 5 and a limit of 4 the sums
                // are 3 and then 5, so bin 1 is returned.
                for (; numOfIgnoredSaturatedBlackPixels <= minNumOfPixelsToClip && i < Values.Length; numOfIgnoredSaturatedBlackPixels += Values[i], i++)
                { }
                // If the whole array never exceeds the limit, the loop ends at Values.Length and
                // this returns the last index.
                i--;

                // next histogram intensity
                return i;
            }

            /// <summary>
            /// Gets the most right, relative to the end, bin index with contains the given pixel count.
            /// </summary>
            public int GetMaxUsedIntensity(int minNumOfPixelsToClip)
            {
                int numOfIgnoredSaturtatedWhitePixels = 0;

                // go from the last (maximal) bin
                int i = Values.Length - 1;
                // Works the same way from the right end: it returns the bin whose count pushes the
                // running total above the limit, or 0 if the total never exceeds it.
                for (; numOfIgnoredSaturtatedWhitePixels <= minNumOfPixelsToClip && i >= 0; numOfIgnoredSaturtatedWhitePixels += Values[i], i--)
                    ;
                i++;

                // next histogram intensity
                return i;
            }
        }
    }
}

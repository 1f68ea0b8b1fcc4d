/*
 * Builds grey-level histograms from raw image pixel buffers and derives statistics used for
 * automatic contrast and brightness. SimpleHistogram counts every pixel into one bin per grey
 * level, and its two methods find where a pixel budget runs out from the dark and from the bright
 * end. GetPPKsHistogramFromAdornedImage zeroes a HistogramDescriptor and has cpuHistogram fill
 * channel 0. It then derives the occupied bin range, end-bin clipping counts and flags, the
 * median, the mean and three spread measures. Both paths read width times height values as one
 * block starting at row 0.
 */
using Fei.Imaging;
using System;
using System.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Utilities
{
    /// <summary>
    /// Class provides functions for statistics calculation
    /// </summary>
    public static class Statistics
    {
        /// <summary>
        /// Represents simple integer histogram space
        /// </summary>
        public class SimpleHistogram
        {
            /// <summary>
            /// Represents historgram values.
            /// </summary>
            /// <value>
            /// The values.
            /// </value>
            public int[] Values { get; private set; }

            /// <summary>
            /// Creates the histogram with one bin per grey level of the image (256 for 8 bit,
            /// 65536 for 16 bit).
            /// </summary>
            /// <param name="image">The image.</param>
            public unsafe SimpleHistogram(RawImage image)
            {
                // Pixel count; for 128 x 111 this is 14208 reads.
                int length = image.Descriptor.Width * image.Descriptor.Height;

                if (image.Descriptor.Bits == 16)
                {
                    Values = new int[65536];
                    using (var acc = image.GetReadAccess<ushort>())
                    {
                        ushort* src = (ushort*)acc.Ptr(0).ToPointer();
                        for (int i = 0; i < length; i++)
                        {
                            // Each 16-bit value is its own bin index, so no scaling happens.
                            Values[*src++]++;
                        }
                    }
                }
                else
                {
                    // Any depth other than 16 is read as one byte per pixel.
                    Values = new int[256];
                    using (var acc = image.GetReadAccess<byte>())
                    {
                        byte* src = (byte*)acc.Ptr(0).ToPointer();
                        for (int i = 0; i < length; i++)
                        {
                            Values[*src++]++;
                        }
                    }
                }
            }

            /// <summary>
            /// Gets the minimum used intensity.
            /// </summary>
            /// <param name="minNumOfPixelsToClip">The minimum number of pixels to clip.</param>
            /// <returns></returns>
            public int GetMinUsedIntensity(int minNumOfPixelsToClip)
            {
                int sum = 0;
                int index = 0;

                // Accumulates from the darkest bin until more than the budget is counted; with
                // Values 3,0,5 and budget 4 the sums are 3, 3, 8 and index ends at 3.
                while (sum <= minNumOfPixelsToClip && index < Values.Length)
                {
                    sum += Values[index];
                    index++;
                }

                // Steps back to the bin that crossed the budget, giving 2 in that example; if the
                // budget is never crossed the result is the last bin.
                index--;

                return index;
            }

            /// <summary>
            /// Gets the maximum used intensity.
            /// </summary>
            /// <param name="minNumOfPixelsToClip">The minimum number of pixels to clip.</param>
            /// <returns></returns>
            public int GetMaxUsedIntensity(int minNumOfPixelsToClip)
            {
                int sum = 0;
                int index = Values.Length - 1;

                // Mirrors the minimum search from the brightest bin downward.
                while (sum <= minNumOfPixelsToClip && index >= 0)
                {
                    sum += Values[index];
                    index--;
                }

                // Undoes the final decrement; returns 0 when the budget is never crossed.
                index++;

                return index;
            }
        }

        /// <summary>
        /// Creates histogram from the <see cref="AdornedImage"/> using the raw image data.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>Returns <see cref="HistogramDescriptor"/> containing values of the created histogram.</returns>
        public static HistogramDescriptor GetPPKsHistogramFromAdornedImage(AdornedImage image)
        {
            HistogramDescriptor histDescriptor = new HistogramDescriptor();
            int numBins = histDescriptor.BinCount;
            int channelCount = histDescriptor.ChannelCount;

            // Every channel is cleared because cpuHistogram only increments channel 0.
            for (int i = 0; i < numBins; i++)
            {
                for (int j = 0; j < channelCount; j++)
                {
                    histDescriptor.histogram[i, j] = 0;
                }
            }

            cpuHistogram.Histogram(image, histDescriptor.histogram);

            histDescriptor.NonZeroBinCount = 0;
            bool minBinNotYetFound = true;
            histDescriptor.MinBinIndex = 0;
            histDescriptor.MaxBinIndex = histDescriptor.BinCount - 1;
            // Starts at 1, so an empty image still reports a maximum of 1.
            histDescriptor.MaxHistogramValue = 1;

            const int clippingDiv = 50;
            int sumBins = 0;
            Single mean = 0;

            for (int i = 0; i < numBins; i++)
            {
                int g = histDescriptor.histogram[i, 0];

                if (histDescriptor.MaxHistogramValue < g)
                {
                    histDescriptor.MaxHistogramValue = g;
                }

                sumBins += g;
                // Intensity-weighted sum; divided by the pixel count below to give the mean bin.
                mean += (Single)g * i;

                if (g != 0)
                {
                    histDescriptor.NonZeroBinCount++;

                    if (minBinNotYetFound)
                    {
                        histDescriptor.MinBinIndex = i;
                        minBinNotYetFound = false;
                    }
                }
            }

            // Scans from the top for the highest non-empty bin; stays at BinCount - 1 if none is
            // found.
            for (int i = numBins - 1; i >= 0; i--)
            {
                if (histDescriptor.histogram[i, 0] != 0)
                {
                    histDescriptor.MaxBinIndex = i;
                    break;
                }
            }

            // Integer division; with 256 bins and 14208 pixels this is 14208 / 12800 = 1, so an
            // end bin holding 2 or more pixels counts as clipping.
            int clippingThreshold = sumBins / (numBins * clippingDiv);

            histDescriptor.MinClipping = false;
            histDescriptor.MaxClipping = false;

            // Counts come only from the two end bins, regardless of the flags.
            histDescriptor.MinClipCount = histDescriptor.histogram[0, 0];
            histDescriptor.MaxClipCount = histDescriptor.histogram[numBins - 1, 0];
            histDescriptor.TotalClipCount = histDescriptor.histogram[numBins - 1, 0] + histDescriptor.histogram[0, 0];

            if (histDescriptor.histogram[0, 0] > clippingThreshold)
            {
                histDescriptor.MinClipping = true;
            }

            if (histDescriptor.histogram[numBins - 1, 0] > clippingThreshold)
            {
                histDescriptor.MaxClipping = true;
            }

            int sum = 0;

            for (int i = 0; i < numBins; i++)
            {
                sum += histDescriptor.histogram[i, 0];
                // First bin where the running count passes half the total; with counts 2,3,5
                // (total 10) the sums 2, 5, 10 give median 2.
                if (sum > sumBins / 2)
                {
                    histDescriptor.Median = i;
                    break;
                }
            }

            // With no pixels, Mean, Median and the spread values are left as the descriptor's
            // defaults.
            if (sumBins == 0)
            {
                return histDescriptor;
            }

            mean /= sumBins;
            histDescriptor.Mean = mean;

            Single sigma2 = 0;
            Single sigma3 = 0;
            Single sigma4 = 0;

            for (int i = 0; i < numBins; i++)
            {
                Single temp = i - mean;
                Single temp2 = temp * temp;

                // Squared distance from the mean times the bin count feeds the second, third and
                // fourth central moments.
                Single temp3 = temp2 * histDescriptor.histogram[i, 0];
                sigma2 += temp3;
                sigma3 += temp3 * temp;
                sigma4 += temp3 * temp2;
            }

            // Standard deviation: square root of the second central moment.
            histDescriptor.Sigma2 = (Single)Math.Sqrt((double)(sigma2 / sumBins));
            // Cube root of the magnitude of the third moment; the sign is restored below so skew
            // direction is kept.
            histDescriptor.Sigma3 = (Single)Math.Pow(Math.Abs(sigma3) / sumBins, (double)(1.0 / 3.0));

            if (sigma3 < 0)
                histDescriptor.Sigma3 = -histDescriptor.Sigma3;

            // Fourth root of the fourth central moment.
            histDescriptor.Sigma4 = (Single)Math.Sqrt(Math.Sqrt((double)(sigma4 / sumBins)));
            histDescriptor.SumBins = sumBins;

            return histDescriptor;
        }

        /// <summary>
        /// Internal part of the class, computing the histogram directly from the raw image data
        /// </summary>
        private class cpuHistogram
        {
            /// <summary>
            /// Creates histogram.
            /// </summary>
            /// <param name="src">The source <see cref="Fei.Imaging.AdornedImage"/>.</param>
            /// <param name="histogram">The histogram values.</param>
            public static unsafe void Histogram(AdornedImage src, int[,] histogram)
            {
                // Only 8 and 16 bit images are counted; any other depth leaves the histogram all
                // zero.
                if (src.Image.Descriptor.Bits == 8)
                {
                    using (var acc = src.Image.GetReadAccess<byte>())
                    {
                        Histogram8((byte*)acc.Ptr(0).ToPointer(), histogram, src.Image.Descriptor.Width * src.Image.Descriptor.Height);
                    }
                }

                if (src.Image.Descriptor.Bits == 16)
                {
                    using (var acc = src.Image.GetReadAccess<ushort>())
                    {
                        // Starting one byte in and stepping two bytes reads the high byte of each
                        // little-endian 16-bit pixel, so bins are indexed 0 to 255 by the top 8
                        // bits.
                        Histogram16((byte*)IntPtr.Add(acc.Ptr(0), 1).ToPointer(), histogram, src.Image.Descriptor.Width * src.Image.Descriptor.Height);
                    }
                }
            }

            private static unsafe void Histogram8(byte* src, int[,] histogram, int length)
            {
                for (int i = 0; i < length; i++)
                {
                    // Each byte indexes a bin directly.
                    histogram[*src++, 0]++;
                }
            }

            private static unsafe void Histogram16(byte* src, int[,] histogram, int length)
            {
                for (int i = 0; i < length; i++)
                {
                    histogram[*src, 0]++;
                    src += 2;
                }
            }
        }
    }
}

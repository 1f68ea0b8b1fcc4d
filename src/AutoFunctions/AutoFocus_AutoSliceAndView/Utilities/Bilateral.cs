/*
 * Smooths a raw 8- or 16-bit image buffer with a bilateral filter, reading each pixel's
 * neighbourhood from a source pointer and writing one blended value per pixel to a destination
 * pointer. For every pixel, BilateralImpl clips a square window at the image borders and weights
 * neighbours by brightness difference and by distance. The weighted average is then pulled back
 * toward the original pixel by an amount chosen from how many neighbours had strong weights.
 * GetData and SetData do the typed pointer access by bit depth.
 */
using System;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.Utilities
{
    public class Bilateral
    {
        /// <summary>
        /// Smoothes the specified image.
        /// </summary>
        /// <param name="src">Source buffer address.</param>
        /// <param name="dst">Destination buffer address.</param>
        /// <param name="descriptor">Buffer descriptor.</param>
        /// <param name="strength">The strength.</param>
        /// <param name="kernelSize">Size of the convolution kernel.</param>
        /// <param name="sigmaBrigthness">Distance between colors/brightness.</param>
        /// <param name="weightCountThreshold">The weight count threshold.</param>
        /// <param name="weightThreshold">The weight threshold.</param>
        public static void BilateralImpl(IntPtr src,
                                        IntPtr dst,
                                        RawImage.DescriptorData descriptor,
                                        float strength,
                                        int kernelSize,
                                        float sigmaBrigthness,
                                        float weightCountThreshold,
                                        float weightThreshold)
        {
            int width = descriptor.Width;
            int height = descriptor.Height;

            for (int cx = 0; cx < width; cx++)
            {
                for (int cy = 0; cy < height; cy++)
                {
                    //algorithm buffers
                    int maxWeightCount = (2 * kernelSize + 1) * (2 * kernelSize + 1);
                    // The spatial term divides squared offset by the full window count even where
                    // the window is clipped, e.g. kernelSize 2 gives maxWeightCount 25.
                    float invKernelArea = 1.0f / maxWeightCount;

                    float invSigmaBrigthness = 1 / sigmaBrigthness;

                    int left = kernelSize;
                    // Clips the window at the left edge: with kernelSize 3 and cx 1, left becomes
                    // 3 - (3 - 1) = 1, so the window starts at column 0.
                    if (cx < kernelSize)
                    {
                        left -= kernelSize - cx;
                    }

                    int right = kernelSize;
                    // Clips at the right edge: width 100, kernelSize 3, cx 98 gives right = 3 - (4
                    // - 2) = 1, so the window ends at column 99.
                    if (cx >= width - kernelSize)
                    {
                        right -= (1 + kernelSize) - (width - cx);
                    }
                    int top = kernelSize;
                    if (cy < kernelSize)
                    {
                        top -= kernelSize - cy;
                    }

                    int bottom = kernelSize;
                    if (cy >= height - kernelSize)
                    {
                        bottom -= (1 + kernelSize) - (height - cy);
                    }

                    float weightCount = 0.0f;
                    float weightSum = 0.0f;
                    float imageSum = 0.0f;

                    // Indexes the buffer as if rows are exactly width values apart.
                    int currentIndex = width * cy + cx;
                    float center = GetData(src, currentIndex, descriptor.Bits);

                    for (int j = -top; j <= bottom; j++)
                    {
                        for (int i = -left; i <= right; i++)
                        {
                            float curPix = GetData(src, currentIndex + i + (j * width), descriptor.Bits);
                            float brightnessSqd = (curPix - center) * (curPix - center);

                            // The centre pixel has zero brightness difference and zero offset, so
                            // it always adds weight 1, and weightSum is at least 1 before the
                            // inversion below.
                            float weight = (float)Math.Exp(Convert.ToDouble(-(brightnessSqd * invSigmaBrigthness + (j * j + i * i) * invKernelArea)));

                            imageSum += curPix * weight;
                            weightSum += weight;
                            weightCount += (weight > weightThreshold) ? 1.0f : 0.0f;
                        }
                    }

                    weightSum = 1.0f / weightSum;
                    imageSum *= weightSum;
                    // weightCount becomes the share of the full window whose weight exceeded
                    // weightThreshold.
                    weightCount = weightCount / maxWeightCount;
                    // stren 0 keeps the pure smoothed value and 1 the original; with strength 0.8,
                    // a share above the threshold gives 0.2, leaving the result 80% smoothed,
                    // otherwise 0.8 keeps it mostly original.
                    float stren = weightCount > weightCountThreshold ? (1.0f - strength) : strength;
                    imageSum += (center - imageSum) * stren;

                    // The float is truncated by the cast to byte or ushort inside SetData.
                    SetData(dst, currentIndex, descriptor.Bits, imageSum);
                }
            }
        }

        /// <summary>
        /// Gets the data at the specified index.
        /// </summary>
        /// <param name="data">Base address.</param>
        /// <param name="index">Data index.</param>
        /// <param name="bits">Number of bits per value.</param>
        /// <returns>The data.</returns>
        private static unsafe float GetData(IntPtr data, int index, int bits)
        {
            // index counts values, not bytes; any bit depth other than 8 or 16 reads as 0.
            switch (bits)
            {
                case 8:
                    return ((byte*)data.ToPointer()) [index];
                case 16:
                    return (*(((ushort*)((short*)data.ToPointer() + index))));
            }
            return (float)0;
        }

        /// <summary>
        /// Sets the data at the specified index.
        /// </summary>
        /// <param name="data">Base address.</param>
        /// <param name="index">Data index.</param>
        /// <param name="bits">Number of bits per value.</param>
        /// <param name="newData">The new data.</param>
        private static unsafe void SetData(IntPtr data, int index, int bits, float newData)
        {
            // Bit depths other than 8 or 16 leave the destination unchanged.
            switch (bits)
            {
                case 8:
                    ((byte*)data.ToPointer()) [index] = (byte)newData;
                    break;
                case 16:
                    (*(((ushort*)((short*)data.ToPointer() + index)))) = (ushort)newData;
                    break;
            }
        }

    }
}

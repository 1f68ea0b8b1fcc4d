/*
 * Smooths a single-channel 8- or 16-bit raw buffer while preserving edges, reading only src and
 * writing each result to the same index in dst. Neighbours in a square window are weighted by
 * their distance and brightness difference from the centre. The weighted mean is then blended back
 * toward the original pixel, by an amount set by how many neighbours had a large weight.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Utilities
{
    using System;
    using Fei.Imaging;

    public class Bilateral
    {
        /// <summary>
        /// Impentation of bilateral filter. It is a not optimalized implementation (it repeatedly calculates the same).
        /// </summary>
        /// <param name="src">input image 8 a 16 bit monochromatic</param>
        /// <param name="dst">output image</param>
        /// <param name="descriptor"></param>
        /// <param name="Strength">strength of image sharpening (0-1)</param>
        /// <param name="KernelSize">kernel size in pixels</param>
        /// <param name="SigmaBrigthness">brightness sensitivity</param>
        /// <param name="WeightCountThreshold">weight count</param>
        /// <param name="WeightThreshold">threshold deciding to which weight counting incrementation</param>
        public static void BilateralImpl(IntPtr src, IntPtr dst, RawImage.DescriptorData descriptor, float Strength, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            int width = descriptor.Width;
            int height = descriptor.Height;
            int channel = 1;

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    //kernel to range conversion                                
                    int MaxSize = (2 * KernelSize + 1) * (2 * KernelSize + 1);
                    // For KernelSize 2 the full window is 5 by 5, so MaxSize is 25 and SigmaSpace
                    // is 0.04; a SigmaBrigthness of 100 gives a SigmaColor of 0.01.
                    float SigmaSpace = (float)1 / (MaxSize);
                    float SigmaColor = (float)1 / SigmaBrigthness;
                    // The window's reach is clipped at the borders so that no read leaves the
                    // image. With KernelSize 2, x = 0 gives ULeft 0. With width 100, x = 99 gives
                    // URight 0 and x = 98 gives URight 1.
                    int ULeft = KernelSize;
                    if (x < KernelSize)
                        ULeft -= KernelSize - x;
                    int URight = KernelSize;
                    if (x >= width - KernelSize)
                        URight -= 1 + KernelSize - (width - x);
                    int UUp = KernelSize;
                    if (y < KernelSize)
                        UUp -= KernelSize - y;
                    int UDown = KernelSize;
                    if (y >= height - KernelSize)
                        UDown -= 1 + KernelSize - (height - y);

                    float weightCount = 0;
                    float weightSum = 0;
                    float filtred = 0;

                    int index = channel * (width * y + x);
                    float center = GetData(src, index, descriptor.Bits);
                    for (int b = -UUp; b <= UDown; b++)
                    {
                        for (int a = -ULeft; a <= URight; a++)
                        {
                            float npix = GetData(src, index + channel * ((a) + (b) * width), descriptor.Bits);
                            // The weight is exp of minus (squared brightness difference times
                            // SigmaColor plus squared distance times SigmaSpace). With the numbers
                            // above, a neighbour one pixel away and 10 grey levels off gets
                            // exp(-1.04), about 0.35, and the centre always gets 1.
                            float mask = (float)(Math.Exp(Convert.ToDouble(-((npix - center) * (npix - center) * SigmaColor + (b * b + a * a) * SigmaSpace))));
                            filtred += npix * mask;
                            weightSum += mask;
                            weightCount += (mask > WeightThreshold) ? 1 : 0; // threshold
                        }
                    }
                    //NORMALIZATION
                    weightSum = 1 / (weightSum);
                    filtred *= weightSum;
                    // The count is divided by the full window size, not the clipped one, so with
                    // KernelSize 2 a corner pixel can reach at most 9/25 = 0.36.
                    weightCount /= MaxSize;

                    float blending = (weightCount > WeightCountThreshold) ? 1 - Strength : Strength;
                    // The result is filtred*(1 - blending) + center*blending. With Strength 0.3, a
                    // high count keeps 70% of the original pixel and a low count keeps only 30%.
                    filtred += (center - filtred) * blending;

                    SetData(dst, index, descriptor.Bits, filtred);
                }
            }
        }
        /// <summary>
        /// index counts elements, not bytes. Any bit depth other than 8 or 16 reads as 0, and
        /// SetData then writes nothing.
        /// </summary>
        unsafe private static float GetData(IntPtr data, int index, int bits)
        {
            switch (bits)
            {
                case 8:
                    {
                        byte* typed = (byte*)data.ToPointer();
                        return *(typed + index);
                    }
                case 16:
                    {
                        ushort* typed = (ushort*)data.ToPointer();
                        return *(typed + index);
                    }
                default:
                    {
                        return 0;
                    }
            }

        }
        unsafe private static void SetData(IntPtr data, int index, int bits, float newData)
        {
            switch (bits)
            {
                case 8:
                    {
                        byte* typed = (byte*)data.ToPointer();
                        *(typed + index) = (byte)newData;
                        break;
                    }
                case 16:
                    {

                        ushort* typed = (ushort*)data.ToPointer();
                        *(typed + index) = (ushort)newData;
                        break;
                    }
            }
        }
    }
}

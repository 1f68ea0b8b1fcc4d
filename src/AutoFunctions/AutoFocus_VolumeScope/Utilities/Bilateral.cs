using System;
using Fei.Imaging;
using System.Drawing.Imaging;
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities
{
    /// <summary>
    /// Summary description for Bilateral.
    /// </summary>
    public class Bilateral
    {
        /// <summary>
        /// Filters input image using bilateral filter.
        /// </summary>
        /// <param name="src">Pointer to src image.</param>
        /// <param name="dst">Pointer to dst image</param>
        /// <param name="descriptor">Raw image descriptor</param>
        /// <param name="Strength">Strength of the filter. Values from interval [0.0; 1.0) lead to the blur filter, the higher strength, the higher blurring. If zero, no effect. Value 1.0 causes non-sense artifacts come. Negative values behaves like sharpening filter. If the image is flat enough, value of -1 produces sharpening equal to Laplace filter. Value -99.0 computes the local contrast – an image having average brightness 128 with local tonal changes.</param>
        /// <param name="KernelSize">Stencil size. If the image has huge impulsive noise or a lot of structures (e.g. wide-size-defects ≥ 40pel), recommended value is 2 or 3. The kernel is circular-shaped. If you know, how exactly big are defects, you may apply the recommended values regarding the defect size. The proven values for circle diameter / kernel width are 3/5, 5/7, 7/9, 9/11, but for right diameters is the same as for kernel width (see figure below).</param>
        /// <param name="SigmaBrigthness">Bilateral weight function parameter 1/sigma. The values near 20 treats relatively-low contrast structures by the bilateral algorithm. It is rather recommended to rearrange modulation transfer function higher, than to increase SigmaBrightness value. Impulse level / noise is a good benchmark for determine this value. The lowest impulsive level of image noisy should be correspond to SigmaBrightness approximately between 40 and 60.</param>
        /// <param name="WeightCountThreshold">Minimum value of weight count. The fewer neighbors are accepted, the stronger filtering will be performed. It is aimed to avoid too diffuse image parameters in structure-small areas.</param>
        /// <param name="WeightThreshold">Minimum value of weight of the neighbors</param>
        public static void BilateralImpl(IntPtr src, IntPtr dst, RawImage.DescriptorData descriptor,
            float Strength, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
        {
            // Every pixel of src is filtered into dst. src is read throughout, so dst must be a
            // separate buffer; writing in place would feed already filtered values into later
            // neighbourhoods.
            int imgWidth = descriptor.Width;
            int imgHeigth = descriptor.Height;
            // Offsets below count pixels, not bytes. GetData and SetData index a typed pointer, so
            // a 16-bit image advances two bytes per step.
            int bytesPerPixel = 1;
            int x, y;
            // x walks across the width and y down the height, so the offset is y * width + x.
            for (x = 0; x < imgWidth; x++)
                for (y = 0; y < imgHeigth; y++)
                {
                    int num_kernel_elements = (2 * KernelSize + 1) * (2 * KernelSize + 1);
                    float _sigma = 1.0f / num_kernel_elements;
                    float _sigma2 = 1.0f / SigmaBrigthness;
                    //check if we don't cross the image border
                    int left = KernelSize; if (x < KernelSize) left -= (KernelSize - x);
                    int right = KernelSize; if (x >= imgWidth - KernelSize) right -= 1 + KernelSize - (imgWidth - x);
                    int Up = KernelSize; if (y < KernelSize) Up -= (KernelSize - y);
                    int Down = KernelSize; if (y >= imgHeigth - KernelSize) Down -= 1 + KernelSize - (imgHeigth - y);

                    int weightCount = 0;
                    //now proceed with convolution

                    float summw = 0f;
                    float mid = 0f;

                    int offset1 = bytesPerPixel * (imgWidth * y + x);
                    //image - 0  and kernel - 0
                    float Kernel00value = GetData(src, offset1, descriptor.Bits);
                    for (int j = -Up; j <= Down; j++)
                    {
                        for (int i = -left; i <= right; i++)
                        {
                            //fill in for the rest of the source part
                            float currentKernelValue = GetData(src, offset1 + bytesPerPixel * (i + j * imgWidth), descriptor.Bits);
                            // Weight falls off with the squared grey difference times _sigma2 and
                            // with the squared distance divided by the element count. KernelSize 2
                            // gives 25 elements, so a diagonal neighbour adds 2/25 = 0.08 to the
                            // exponent before any grey term. The centre always has weight 1, so
                            // summw is at least 1 when normalizing.
                            float weight = (float)Math.Exp(Convert.ToDouble(-(((currentKernelValue - Kernel00value) * (currentKernelValue - Kernel00value) * _sigma2) + ((j * j + i * i) * _sigma))));
                            mid += (currentKernelValue * weight);
                            summw += weight;
                            weightCount += weight > WeightThreshold ? 1 : 0;
                        }
                    }
                    //normalize
                    summw = (float)(1.0f / summw);
                    mid *= summw;
                    // Share of the full window whose weight beat WeightThreshold; border windows
                    // hold fewer pixels, so they score lower.
                    float weightShareAboveThreshold = (float)weightCount / num_kernel_elements;
                    float newStrength = weightShareAboveThreshold > WeightCountThreshold ? 1.0f - Strength : Strength;
                    // Blend the filtered and original values: newStrength 0 keeps the filtered
                    // mean and 1 keeps the source pixel. Strength 0.3 above the threshold gives
                    // 0.3*mid + 0.7*centre; below it gives 0.7*mid + 0.3*centre.
                    mid += (Kernel00value - mid) * newStrength;

                    SetData(dst, offset1, descriptor.Bits, mid);
                }
        }

        unsafe static private float GetData(IntPtr data, int index, int bits)
        {
            switch (bits)
            {
                case 8:
                    byte* pByte = (byte*)data.ToPointer();
                    return pByte[index];
                case 16:
                    ushort* pUShort = (ushort*)data.ToPointer();
                    return pUShort[index];
                // Depths other than 8 and 16 read as zero, and SetData then writes nothing,
                // leaving dst unchanged.
                default:
                    return 0.0f;
            }
        }

        unsafe private static void SetData(IntPtr data, int index, int bits, float newData)
        {
            switch (bits)
            {
                case 8:
                    byte* pByte = (byte*)data.ToPointer();
                    // The cast drops the fraction; results outside the pixel range are clamped
                    // first.
                    pByte[index] = (byte)Math.Max(0f, Math.Min(255f, newData));
                    break;
                case 16:
                    ushort* pUShort = (ushort*)data.ToPointer();
                    pUShort[index] = (ushort)Math.Max(0f, Math.Min(65535f, newData));
                    break;
            }
        }
    }
}

/*
 * Blurs an 8-bit or 16-bit single-channel image with a recursive filter whose width is set by
 * sigma. GaussBlur checks the pixel format, takes read access on the source and write access on
 * the target, and passes the raw pointers to GausBlurImpl. That routine runs a forward pass and a
 * backward pass along every row, from the source into a float buffer. It then does the same along
 * every column and writes the clamped result into the target. GetData and SetData turn a pixel
 * index into a typed read or write for the given bit depth.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Utilities;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope.Utilities
{
    public class Gauss
    {
        // Takes an AdornedImage as source (src) and requested sigma
        // dst is an existing AdornedImage.
        // if dst is not null, the processed image is stored in existing dst.ImageRow, retaining the metadata
        // if dst is null, a new AdornedImage is returned
        // Image format must be 8-bit or 16-bit grayscale.
        public static AdornedImage GaussBlur(AdornedImage src, AdornedImage dst, double sigma)
        {
            // Copy the image, since the current implementation of the filter
            // OVERWRITES the image data with the blurred values.
            // It would be wasteful to allocate new memory if we don't have to.
            AdornedImage img = dst ?? Conversions.Copy(src);

            //filter 8-bit  images
            if (src.Image.Descriptor.Bits == 8 && (int)src.Image.Descriptor.Encoding == (int)RawImage.Encoding.Unchanged)
            {
                using (var ia = src.Image.GetReadAccess<byte>())
                {
                    using (var oa = img.Image.GetWriteAccess<byte>())
                    {

                        // Width and height come from the source descriptor, so a supplied dst must
                        // hold at least as many pixels as src.
                        GausBlurImpl(ia.Ptr(), oa.Ptr(), src.Image.Descriptor, (float)sigma);
                        return img;
                    }
                }
            }
            //filter 16-bit images
            if (src.Image.Descriptor.Bits == 16 && (int)src.Image.Descriptor.Encoding == (int)RawImage.Encoding.Unchanged)
            {

                using (var ia = src.Image.GetReadAccess<UInt16>())
                {
                    using (var oa = img.Image.GetWriteAccess<UInt16>())
                    {
                        GausBlurImpl(ia.Ptr(), oa.Ptr(), src.Image.Descriptor, (float)sigma);

                        return img;
                    }
                }
            }

            // This is reached for any bit depth other than 8 or 16, or any encoding other than
            // Unchanged. When dst was null, the copy made above is simply dropped.
            throw (new ArgumentException("Unknown inmage format"));

        }

        private static void GausBlurImpl(IntPtr src, IntPtr dst, RawImage.DescriptorData descriptor, float fsigma)
        {

            int width = descriptor.Width;
            int height = descriptor.Height;
            float dataMin = 0;
            float dataMax = 0;

            if (descriptor.Bits == 8) { dataMax = 255; }
            else if (descriptor.Bits == 16) { dataMax = 65535; }
            int channelCount = 1;  // always gray images

            // Holds the intermediate results for the whole image as floats. The source is read
            // only by the row passes, and the destination is written only in the last column pass.
            float[] temp = new float[width * height];

            double q;

            // Compute filter coefficients
            if (fsigma >= 2.5)
            {
                // One of two formulas, split at sigma 2.5, derives q from sigma. For sigma 3, q =
                // 0.98711 * 3 - 0.9633 = 1.998.
                q = 0.98711 * fsigma - 0.9633;
            }
            else
            {
                q = 3.97156 - 4.14554 * Math.Sqrt(1.0 - 0.26891 * fsigma);
            }

            double b0 = 1.0 / (1.57825 + (2.44413 * q) + (1.4281 * q * q) + (0.422205 * q * q * q));
            double b1 = ((2.44413 * q) + (2.85619 * q * q) + (1.26661 * q * q * q)) * b0;
            double b2 = (-((1.4281 * q * q) + (1.26661 * q * q * q))) * b0;
            double b3 = (0.422205 * q * q * q) * b0;
            // b1 + b2 + b3 equals b0 times the denominator minus 1.57825, so B = 1.57825 * b0 and
            // B + b1 + b2 + b3 = 1, which means a flat region keeps its value. For sigma 3, b0 is
            // about 0.0644 and B about 0.102.
            double B = 1.0 - (b1 + b2 + b3);


            // Horizontal trace 
            var yStride = width * channelCount;
            for (int y = 0; y < height; y++)
            {
                // FORWARD FILTER
                double yValue = GetData(src, y * yStride, descriptor.Bits);

                // The history is seeded with the row's first pixel, as though the row continued to
                // the left with that value, so the border is not pulled toward zero.
                double vPrev = yValue;
                double vPrevPrev = vPrev;

                for (int x = 0; x < width; x++)
                {
                    double xValue = GetData(src, channelCount * (x + y * width), descriptor.Bits);
                    // Each output mixes the current input with the last three outputs (yValue,
                    // vPrev, vPrevPrev). The three assignments below shift that history by one
                    // pixel.
                    double vCurr = B * xValue + b1 * yValue + b2 * vPrev + b3 * vPrevPrev;
                    temp[x + y * width] = (float)vCurr;
                    vPrevPrev = vPrev;
                    vPrev = yValue;
                    yValue = vCurr;
                }

                // BACKWARD FILTER
                yValue = temp[y * width + width - 1];
                vPrev = yValue;
                vPrevPrev = vPrev;

                for (int x = width - 1; x >= 0; x--)
                {
                    double xValue = temp[x + y * width];
                    double vCurr = B * xValue + b1 * yValue + b2 * vPrev + b3 * vPrevPrev;
                    temp[x + y * width] = (float)vCurr;
                    vPrevPrev = vPrev;
                    vPrev = yValue;
                    yValue = vCurr;
                }
            }

            // ---------------------------------------------------------------------------
            // Vertical trace

            for (int x = 0; x < width; x++)
            {

                // FORWARD FILTER
                double xValue = temp[x];
                // Columns repeat the same pair of passes on temp, so the row and column blurs
                // combine into a two-dimensional blur. Here xValue holds the previous output, not
                // a column index.
                double vPrev = xValue;
                double vPrevPrev = vPrev;

                for (int y = 0; y < height; y++)
                {
                    double yValue = temp[x + y * width];
                    double vCurr = B * yValue + b1 * xValue + b2 * vPrev + b3 * vPrevPrev;
                    temp[x + y * width] = (float)vCurr;
                    vPrevPrev = vPrev;
                    vPrev = xValue;
                    xValue = vCurr;
                }

                // BACKWARD FILTER
                xValue = temp[x + (height - 1) * width];
                vPrev = xValue;
                vPrevPrev = vPrev;

                for (int y = height - 1; y >= 0; y--)
                {
                    double yValue = temp[x + y * width];
                    double vCurr = B * yValue + b1 * xValue + b2 * vPrev + b3 * vPrevPrev;
                    // Only this final pass writes the target, clamped to 0..255 or 0..65535. The
                    // cast then truncates, so 127.9 is stored as 127.
                    SetData(dst, channelCount * (x + y * width), descriptor.Bits, Clamp((float)vCurr, dataMin, dataMax));
                    vPrevPrev = vPrev;
                    vPrev = xValue;
                    xValue = vCurr;
                }
            }
        }


        private static float Clamp(float val, float minVal, float maxVal)
        {
            if (val > maxVal)
                return maxVal;
            else if (val < minVal)
                return minVal;

            return val;
        }

        unsafe private static float GetData(IntPtr data, int index, int bits)
        {
            switch (bits)
            {
                case 8:
                    // index counts pixels, not bytes: the pointer advances by the element size of
                    // the bit depth.
                    return (float)(((byte*)data.ToPointer()) + index)[0];

                case 16:
                    return (float)(((ushort*)((short*)data.ToPointer() + index)))[0];
            }

            // Any other bit depth reads as 0, but GaussBlur only passes 8 or 16.
            return 0f;
        }

        unsafe private static void SetData(IntPtr data, int index, int bits, float newData)
        {
            switch (bits)
            {
                case 8:
                    (((byte*)data.ToPointer()) + index)[0] = (byte)newData;
                    return;

                case 16:
                    (((ushort*)((short*)data.ToPointer() + index)))[0] = (ushort)newData;
                    return;

                // Other bit depths are ignored, and nothing is written.
                default:
                    break;
            }
        }
    }
}

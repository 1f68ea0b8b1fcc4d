/*
 * Blurs an unencoded 8-bit or 16-bit image with a recursive (IIR) approximation of a Gaussian,
 * whose cost per pixel does not grow with sigma. GaussBlur picks the pixel type, opens read access
 * on the source and write access on the output, and passes raw pointers to GausBlurImpl.
 * GausBlurImpl filters every row forwards and backwards into a float buffer, then every column the
 * same way, and clamps and writes the result. GetData and SetData convert between the raw pixel
 * type and float by bit depth.
 */
using System;
using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using static Fei.Imaging.RawImage;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope_AutoSliceAndView.Utilities
{
    public class Gauss
    {
        /// <summary>
        /// Perform Gaussian Blur
        /// </summary>
        /// <param name="src">source image</param>
        /// <param name="dst">destination image, may be same as source, may be null = new image</param>
        /// <param name="sigma">Gaussian sigma coefficient</param>
        public static AdornedImage GaussBlur(AdornedImage src, AdornedImage dst, double sigma)
        {
            // With no dst the output starts as a copy of src. A supplied dst is written using
            // src's descriptor, so it needs the same width, height and bit depth.
            var imgOut = dst ?? Conversions.Copy(src);

            // blur only if 8 bit producer of image style
            if (src.Image.Descriptor.Bits == 8 && src.Image.Descriptor.Encoding == Encoding.None)
            {
                using (var imgsa = src.Image.GetReadAccess<Byte>())
                using (var imgda = imgOut.Image.GetWriteAccess<Byte>())
                    GausBlurImpl(imgsa.Ptr(0), imgda.Ptr(0), src.Image.Descriptor, (float)sigma);
                return imgOut;
            }
            
            // blur only if 16 bit producer of image style
            if(src.Image.Descriptor.Bits == 16 && src.Image.Descriptor.Encoding == Encoding.None)
            {
                using (var imgsa = src.Image.GetReadAccess<System.UInt16>())
                using (var imgda = imgOut.Image.GetWriteAccess<System.UInt16>())
                    GausBlurImpl(imgsa.Ptr(0), imgda.Ptr(0), src.Image.Descriptor, (float)sigma);
                return imgOut;
            }

            throw new ArgumentException("Unknown inmage format");
        }

        private static void GausBlurImpl(IntPtr src, IntPtr dst, DescriptorData descriptor, float fsigma)
        {
            int w = descriptor.Width;
            int h = descriptor.Height;
            // low and high are the clamp range for the final write: 0 to 255 for 8-bit and 0 to
            // 65535 for 16-bit.
            float low = 0;
            float high = 0;

            // compute low / high
            if (descriptor.Bits == 8)
                high = 255;
            else if (descriptor.Bits == 16)
                high = 65535;
            
            int stride = 1;
            // temp holds one float per pixel and carries the row-pass result into the column pass,
            // so nothing is rounded to integers between passes.
            float[] temp = new float[w * h];

            // compute gaussian coefficients
            double q;
            // q is the filter scale derived from sigma. For sigma 3 it is 0.98711 * 3 - 0.9633 ≈
            // 1.998. For sigma 1 it is 3.97156 - 4.14554 * sqrt(0.73109) ≈ 0.427.
            if (fsigma >= 2.5)
                q = 0.98711 * fsigma - 0.9633;
            else
                q = 3.97156 - 4.14554 * Math.Sqrt(1.0 - 0.26891 * fsigma);

            double denom = 1.57825 + 2.44413 * q + 1.4281 * q * q + 0.422205 * q * q * q;
            double b1 = (2.44413 * q + 2.85619 * q * q + 1.26661 * q * q * q) / denom;
            double b2 = -(1.4281 * q * q + 1.26661 * q * q * q) / denom;
            double b3 = 0.422205 * q * q * q / denom;
            // b0 makes the four coefficients sum to 1, so a uniform image passes through
            // unchanged.
            double b0 = 1.0 - (b1 + b2 + b3);

            int ws = w * stride;
            for (int y = 0; y < h; ++y)
            {
                // Source pixels are read only in this row pass and dst is written only in the
                // column pass, so dst may be src itself. Each row's feedback terms start at its
                // first pixel, as if the row continued leftwards with that value.
                double data = GetData(src, (y) * ws, descriptor.Bits);
                double p = data, pp = p;

                for (int x = 0; x < w; ++x)
                {
                    double data2 = GetData(src, (stride * (x + y * w)), descriptor.Bits);
                    // Each output mixes the current input with the three previous outputs. After
                    // each pixel, data, p and pp shift one step.
                    double val = b0 * data2 + b1 * data + b2 * p + b3 * pp;

                    temp[x + y * w] = (float)val;

                    pp = p;
                    p = data;
                    data = val;
                }

                // The backward pass starts from the row's last forward output and runs right to
                // left over temp. It cancels the one-sided delay of the forward pass, so the blur
                // does not shift the image.
                data = temp[(y) * w + w - 1];
                p = data;
                pp = p;

                for (int x = w - 1; x >= 0; --x)
                {
                    double data2 = temp[x + y * w];                    
                    double val = b0 * data2 + b1 * data + b2 * p + b3 * pp;

                    temp[x + y * w] = (float)val;
                    pp = p;
                    p = data;
                    data = val;
                }
            }

            // Columns get the same forward and backward pair. The forward result stays in temp,
            // and only the backward result is written to dst.
            for (int x = 0; x < w; ++x)
            {
                double data = temp[(x)];
                double p = data, pp = p;
                for (int y = 0; y < h; ++y)
                {
                    double data2 = temp[x + y * w];
                    double val = b0 * data2 + b1 * data + b2 * p + b3 * pp;

                    temp[x + y * w] = (float)val;
                    pp = p;
                    p = data;
                    data = val;
                }

                data = temp[x + (h - 1) * w];
                p = data;
                pp = p;
                for (int y = h - 1; y >= 0; --y)
                {
                    double data2 = temp[x + y * w];
                    double val = b0 * data2 + b1 * data + b2 * p + b3 * pp;

                    // Clamping before the cast stops overshoot from wrapping around. The cast then
                    // drops the fraction, so 12.9 becomes 12.
                    SetData(dst, (stride * (x + y * w)), descriptor.Bits, Clamp((float)val, low, high));
                    pp = p;
                    p = data;
                    data = val;
                }
            }
        }

        private static float Clamp(float val, float minVal, float maxVal)
        {
            if (val > maxVal)
                return maxVal;

            return val < minVal ? minVal : val;
        }

        /// <summary>
        /// index counts pixels, not bytes. It is read as a byte or a ushort according to the bit
        /// depth, and other depths read as 0.
        /// </summary>
        private unsafe static float GetData(IntPtr data, int index, int bits)
        {
            switch (bits)
            {
                case 8:
                    return ((byte*)data.ToPointer())[index];
                case 16:
                    return ((ushort*)data.ToPointer())[index];
                default:
                    return 0;
            }
        }

        private unsafe static void SetData(IntPtr data, int index, int bits, float newData)
        {
            switch (bits)
            {
                case 8:
                    ((byte*)data.ToPointer())[index] = (byte)newData;
                    break;
                case 16:
                    ((ushort*)data.ToPointer())[index] = (ushort)newData;
                    break;
            }
        }
    }
}

/*
 * Applies a Gaussian-like blur to 8- or 16-bit packed single-channel images. It uses a third-order
 * recursive filter run forward and backward over each row, then forward and backward over each
 * column. GaussBlur checks the format, opens pixel access and passes raw pointers to GausBlurImpl.
 * GausBlurImpl keeps a float buffer between the passes and writes clamped results into the
 * destination only in the last pass.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.Utilities
{
    using System;

    using Fei.Imaging;

    using AutoFunctionLibrarySem.Infrastructure.Utilities;

    using Conversions = AutoFunctionLibrarySem.Infrastructure.Utilities.Conversions;


    public class Gauss
    {
        # region Public Functions

        /// <summary>
        /// With a null dst the result goes into a copy of src. A given dst must have src's size and
        /// format, because indices come from src's descriptor.
        /// </summary>
        public static AdornedImage GaussBlur(AdornedImage src, AdornedImage dst, double sigma)
        {
            AdornedImage result = dst;

            if (result == null)
            {
                result = Conversions.Copy(src);
            }

            // The access objects are disposed after the return value is taken, so the pointers are
            // only valid inside these blocks.
            if (src.Image.Descriptor.Bits == 8 && src.Image.Descriptor.Encoding == RawImage.Encoding.PckBinary)
            {
                using (var srcAccess = src.Image.GetReadAccess<byte>())
                using (var dstAccess = result.Image.GetWriteAccess<byte>())
                {
                    GausBlurImpl(srcAccess.Ptr(0), dstAccess.Ptr(0), src.Image.Descriptor, (float)sigma);
                    return result;
                }
            }
            if (src.Image.Descriptor.Bits == 16 && src.Image.Descriptor.Encoding == RawImage.Encoding.PckBinary)
            {
                using (var srcAccess = src.Image.GetReadAccess<ushort>())
                using (var dstAccess = result.Image.GetWriteAccess<ushort>())
                {
                    GausBlurImpl(srcAccess.Ptr(0), dstAccess.Ptr(0), src.Image.Descriptor, (float)sigma);
                    return result;
                }
            }

            // Any other bit depth or encoding ends up here.
            throw new ArgumentException("Unknown inmage format");
        }

        # endregion

        # region Private Functions

        /// <summary>
        /// The cost is linear in pixel count and does not depend on sigma, since each pass uses
        /// only the last three outputs.
        /// </summary>
        private static void GausBlurImpl(IntPtr src, IntPtr dst, RawImage.DescriptorData descriptor, float fsigma)
        {
            const int nChannels = 1;
            int width = descriptor.Width;
            int height = descriptor.Height;
            float minVal = 0;
            float maxVal = 0;
            // Clamp limits for the final write. The cast in SetData needs values already inside
            // 0..255 or 0..65535.
            if (descriptor.Bits == 8)
            {
                maxVal = 255.0f;
            }
            else if (descriptor.Bits == 16)
            {
                maxVal = 65535.0f;
            }
            float[] buffer = new float[width * height];

            double q;
            // Sigma picks the formula for q. For example, sigma 2.5 uses the first branch: q =
            // 0.98711·2.5 − 0.96330 ≈ 1.5045.
            if (fsigma >= 2.5)
            {
                q = 0.98711 * fsigma - 0.96330;
            }
            else
            {
                q = 3.97156 - 4.14554 * Math.Sqrt(1.0 - 0.26891 * fsigma);
            }

            double denom = 1.57825 + (2.44413 * q) + (1.4281 * q * q) + (0.422205 * q * q * q);
            double b0 = 1.0 / denom;
            double b1 = (2.44413 * q + 2.85619 * q * q + 1.26661 * q * q * q) * b0;
            double b2 = -(1.4281 * q * q + 1.26661 * q * q * q) * b0;
            double b3 = 0.422205 * q * q * q * b0;
            // b + b1 + b2 + b3 is exactly 1, so a constant signal passes unchanged. That is why
            // seeding the history with the edge sample leaves no edge transient.
            double b = 1 - (b1 + b2 + b3);

            int colInc = width * nChannels;
            for (int i = 0; i < height; ++i)
            {
                // History for the forward row pass is seeded with the row's first source pixel.
                double prev_out = GetData(src, i * colInc, descriptor.Bits);

                double prev_prev_out = prev_out;
                double tOldOut = prev_prev_out;
                for (int j = 0; j < width; ++j)
                {
                    double t = GetData(src, nChannels * (j + i * width), descriptor.Bits);
                    double t_b_out = b * t + b1 * prev_out + b2 * prev_prev_out + b3 * tOldOut;

                    buffer[j + i * width] = (float)t_b_out;
                    tOldOut = prev_prev_out;
                    prev_prev_out = prev_out;
                    prev_out = t_b_out;
                }

                // The backward pass starts from the forward pass's last output and overwrites the
                // buffer in place.
                prev_out = buffer[(i * width) + width - 1];
                prev_prev_out = prev_out;
                tOldOut = prev_prev_out;
                for (int j = width - 1; j >= 0; --j)
                {
                    double t = buffer[j + i * width];
                    double t_b_out = (b * t + b1 * prev_out + b2 * prev_prev_out + b3 * tOldOut);
                    buffer[j + i * width] = (float)t_b_out;

                    tOldOut = prev_prev_out;
                    prev_prev_out = prev_out;
                    prev_out = t_b_out;
                }
            }

            // Column passes read the row-filtered buffer. The forward pass writes back into it.
            for (int j = 0; j < width; ++j)
            {
                double prev_out = buffer[j];
                double prev_prev_out = prev_out;
                double tOldOut = prev_prev_out;
                for (int i = 0; i < height; ++i)
                {
                    double t = buffer[j + i * width];
                    double t_b_out = b * t + b1 * prev_out + b2 * prev_prev_out + b3 * tOldOut;
                    buffer[j + i * width] = (float)t_b_out;
                    tOldOut = prev_prev_out;
                    prev_prev_out = prev_out;
                    prev_out = t_b_out;
                }

                prev_out = buffer[j + (height - 1) * width];
                prev_prev_out = prev_out;
                tOldOut = prev_prev_out;
                // The backward column pass writes straight to dst with clamping and leaves the
                // buffer untouched.
                for (int i = height - 1; i >= 0; --i)
                {
                    double t = buffer[j + i * width];
                    double t_b_out = (b * t + b1 * prev_out + b2 * prev_prev_out + b3 * tOldOut);
                    SetData(dst, nChannels * (j + i * width), descriptor.Bits, Clamp((float)t_b_out, minVal, maxVal));
                    tOldOut = prev_prev_out;
                    prev_prev_out = prev_out;
                    prev_out = t_b_out;
                }
            }
        }

        private static float Clamp(float val, float minVal, float maxVal)
        {
            if (val > maxVal)
            {
                return maxVal;
            }
            if (val < minVal)
            {
                return minVal;
            }
            return val;
        }

        /// <summary>
        /// index counts elements, not bytes; for 16 bits it moves in 2-byte steps. Other depths
        /// read as 0.
        /// </summary>
        private static unsafe float GetData(IntPtr data, int index, int bits)
        {
            switch (bits)
            {
                case 8:
                    return ((byte*)data.ToPointer())[index];
                case 16:
                    return *((ushort*)((short*)data.ToPointer() + index));
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Depths other than 8 or 16 write nothing.
        /// </summary>
        private static unsafe void SetData(IntPtr data, int index, int bits, float newData)
        {
            switch (bits)
            {
                case 8:
                    ((byte*)data.ToPointer())[index] = (byte)newData;
                    return;
                case 16:
                    *((ushort*)((short*)data.ToPointer() + index)) = (ushort)newData;
                    return;
            }
        }

        # endregion
    }
}

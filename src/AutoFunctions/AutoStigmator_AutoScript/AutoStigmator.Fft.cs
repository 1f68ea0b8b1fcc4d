using System;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript
{
    internal partial class AutoStigmator
    {
        /// <summary>
        /// Magnitude spectrum of an 8-bit image as an 8-bit image of the same size: the mean is
        /// removed, a Hann window applied, and log(1 + |F|) scaled so that its maximum is 255.
        /// The spectrum is shifted so the zero frequency lies at (width / 2, height / 2), with the
        /// horizontal frequency along the columns.
        /// </summary>
        private unsafe RawImage ComputeFFTInternal(RawImage inputImage)
        {
            int width = inputImage.Descriptor.Width;
            int height = inputImage.Descriptor.Height;
            var re = new double[width * height];
            var im = new double[width * height];

            using (var inputAccessor = inputImage.GetReadAccess<byte>())
            {
                for (int y = 0; y < height; y++)
                {
                    byte* inputPointer = (byte*)(void*)inputAccessor.Ptr(y);
                    for (int x = 0; x < width; x++)
                    {
                        re[y * width + x] = inputPointer[x];
                    }
                }
            }

            double mean = 0.0;
            for (int i = 0; i < re.Length; i++)
            {
                mean += re[i];
            }
            mean /= re.Length;

            for (int y = 0; y < height; y++)
            {
                double wy = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * y / height);
                for (int x = 0; x < width; x++)
                {
                    double wx = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * x / width);
                    re[y * width + x] = (re[y * width + x] - mean) * wx * wy;
                }
            }

            // rows, then columns
            var lineRe = new double[width];
            var lineIm = new double[width];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(re, y * width, lineRe, 0, width);
                Array.Copy(im, y * width, lineIm, 0, width);
                Transform(lineRe, lineIm);
                Array.Copy(lineRe, 0, re, y * width, width);
                Array.Copy(lineIm, 0, im, y * width, width);
            }

            lineRe = new double[height];
            lineIm = new double[height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    lineRe[y] = re[y * width + x];
                    lineIm[y] = im[y * width + x];
                }
                Transform(lineRe, lineIm);
                for (int y = 0; y < height; y++)
                {
                    re[y * width + x] = lineRe[y];
                    im[y * width + x] = lineIm[y];
                }
            }

            // log magnitude, shifted so the zero frequency is in the centre
            var magnitude = new double[width * height];
            double maximum = 0.0;
            for (int y = 0; y < height; y++)
            {
                int shiftedY = (y + height / 2) % height;
                for (int x = 0; x < width; x++)
                {
                    int shiftedX = (x + width / 2) % width;
                    int i = y * width + x;
                    double value = Math.Log(1.0 + Math.Sqrt(re[i] * re[i] + im[i] * im[i]));
                    magnitude[shiftedY * width + shiftedX] = value;
                    maximum = Math.Max(maximum, value);
                }
            }

            double scale = maximum > 0.0 ? 255.0 / maximum : 0.0;
            var result = new RawImage(width, height, RawImage.Encoding.Unsigned, 8, RawImage.Access.Write);
            using (var outputAccessor = result.GetWriteAccess<byte>())
            {
                for (int y = 0; y < height; y++)
                {
                    byte* outputPointer = (byte*)(void*)outputAccessor.Ptr(y);
                    for (int x = 0; x < width; x++)
                    {
                        outputPointer[x] = (byte)Math.Round(magnitude[y * width + x] * scale);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// In-place forward discrete Fourier transform of one line: radix-2 for power-of-two
        /// lengths, the direct sum otherwise.
        /// </summary>
        private static void Transform(double[] re, double[] im)
        {
            int n = re.Length;
            if (n < 2)
            {
                return;
            }

            if ((n & (n - 1)) != 0)
            {
                var sumRe = new double[n];
                var sumIm = new double[n];
                for (int k = 0; k < n; k++)
                {
                    for (int t = 0; t < n; t++)
                    {
                        double angle = -2.0 * Math.PI * ((long)k * t % n) / n;
                        double c = Math.Cos(angle);
                        double s = Math.Sin(angle);
                        sumRe[k] += re[t] * c - im[t] * s;
                        sumIm[k] += re[t] * s + im[t] * c;
                    }
                }
                Array.Copy(sumRe, re, n);
                Array.Copy(sumIm, im, n);
                return;
            }

            // bit reversal
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    double tmp = re[i]; re[i] = re[j]; re[j] = tmp;
                    tmp = im[i]; im[i] = im[j]; im[j] = tmp;
                }
            }

            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = -2.0 * Math.PI / length;
                double stepRe = Math.Cos(angle);
                double stepIm = Math.Sin(angle);
                for (int start = 0; start < n; start += length)
                {
                    double wRe = 1.0;
                    double wIm = 0.0;
                    for (int k = 0; k < length / 2; k++)
                    {
                        int a = start + k;
                        int b = a + length / 2;
                        double tRe = re[b] * wRe - im[b] * wIm;
                        double tIm = re[b] * wIm + im[b] * wRe;
                        re[b] = re[a] - tRe;
                        im[b] = im[a] - tIm;
                        re[a] += tRe;
                        im[a] += tIm;
                        double nextRe = wRe * stepRe - wIm * stepIm;
                        wIm = wRe * stepIm + wIm * stepRe;
                        wRe = nextRe;
                    }
                }
            }
        }
    }
}

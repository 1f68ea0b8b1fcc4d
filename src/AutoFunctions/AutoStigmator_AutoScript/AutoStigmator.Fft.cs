using System;
using AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript.Utilities;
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
            var re = new float[width * height];
            var im = new float[width * height];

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
                    re[y * width + x] = (float)((re[y * width + x] - mean) * wx * wy);
                }
            }

            // The lens alignment's FFT needs power-of-two sides (the crop is made square for that); its
            // forward transform scales by 1/(width height), which the magnitude below undoes.
            ImgF.customFFT.fft2D(ImgF.FFTDirection.FORWARD, re, im, width, height);
            double unscale = (double)width * height;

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
                    double value = Math.Log(1.0 + unscale * Math.Sqrt(re[i] * re[i] + im[i] * im[i]));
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
    }
}

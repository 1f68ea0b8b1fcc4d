/*
 * Holds a grayscale image as a row-major float array, indexed y*w+x, together with a nominal bit
 * depth and a free-form context string. It provides pixel arithmetic, statistics, convolution,
 * blurring, bicubic resizing, rotation, FFT-based phase correlation, SSIM similarity and file
 * loading and saving. Most operations come in pairs: the plain-named method overwrites this
 * image's array and returns this for chaining, while the get_ variant writes into a fresh
 * EmptyClone and leaves the source unchanged. Two-image operations index the second image with the
 * first image's indices, so both must hold at least as many pixels. The bit depth is a label: it
 * sets max-color scaling, the SSIM constants and the export format, and it never clamps values.
 */
using System;
using System.Drawing;
using System.Windows.Media.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_VolumeScope.Utilities
{
    /// <summary>
    /// Contains grayscale pixel data as float data. Can be transformed and saved as an image
    /// </summary>
    public class ImgF
    {
        /// <summary>
        /// Nominal bit depth of the data. CalculateIntegerMaxColor, SSIM, FromArray and SavePGM
        /// read it, but stored values are never clamped to it.
        /// </summary>
        private int bits;
        private int w;
        private int h;
        /// <summary>
        /// Pixel values of length w*h in row-major order. Values hands out this same array
        /// reference, so writes through it change the image.
        /// </summary>
        private float[] d;

        // this is not ok, but I'll keep it there for compatibility... Contextual information added to the image can be loaded and saved with an ImgF
        private string contextAsString;

        public int Width => w;

        public int Height => h;

        public int Bits => bits;

        /// <summary>
        /// Only relabels the depth and leaves the pixel values as they are, so 8-bit data marked
        /// gray16 still holds values up to 255. Any other Bitness value leaves bits unchanged.
        /// </summary>
        public ImgF ChangeBits(Bitness bitness)
        {
            if (bitness == Bitness.gray8)
                bits = 8;
            if (bitness == Bitness.gray16)
                bits = 16;
            return this;
        }

        /// <summary>
        /// Plain storage. Clone, EmptyClone and the arithmetic results start with an empty string,
        /// and only CreateFrom and the file loader fill it from a source.
        /// </summary>
        public string ContextAsString
        {
            get { return contextAsString; }
            set { contextAsString = value; }
        }

        /// <summary>
        /// Returns the live array, not a copy. The file loader fills the new image through this
        /// property.
        /// </summary>
        public float[] Values => d;
        public ImgF(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
        {
            Initialize(width, height, default_val, default_bits, sContextAsString);
        }
        /// <summary>
        /// Keeps the size and bits but starts with zero pixels and an empty context string. Every
        /// get_ method and operator builds its result this way.
        /// </summary>
        public ImgF EmptyClone()
        {
            return new ImgF(w, h, 0, Bits);
        }

        /// <summary>
        /// Copies the pixels element by element into an EmptyClone, so the copy does not carry the
        /// context string.
        /// </summary>
        public ImgF Clone()
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < d.Length; i++)
            {
                result.d[i] = d[i];
            }
            return result;
        }

        /// <summary>
        /// A new float array is already all zeros, so the fill loop runs only for a non-zero
        /// default.
        /// </summary>
        private void Initialize(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
        {
            w = width;
            h = height;
            bits = default_bits;
            d = new float[w * h];
            contextAsString = sContextAsString;
            if (default_val != 0)
            {
                for (int i = 0; i < d.Length; i++)
                {
                    d[i] = default_val;
                }
            }
        }

        /// <summary>
        /// Returns maximum integer color dependend on number of bits (8-> 255, 16->65535)
        /// </summary>
        /// <returns></returns>
        private int CalculateIntegerMaxColor()
        {
            // Depths of zero or below give 1, so dividing by the max color then leaves the values
            // unchanged.
            if (Bits <= 0) return 1;
            // For example 8 bits gives 2^8 - 1 = 255 and 16 bits gives 65535.
            return (int)Math.Pow(2, Bits) - 1;
        }

        /// <summary>
        /// Returns newly created image.
        /// Type of image is based on bit depth (8 bits data will be saved to 8 bits image) 
        /// </summary>
        /// <param name="adim"></param>
        /// <param name="divideAllValuesByMaxColor">dividces all values by maxcolor, so range of img values [0;1]</param>
        /// <returns></returns>
        unsafe public static ImgF CreateFrom(Fei.Imaging.AdornedImage adim, bool divideAllValuesByMaxColor = false)
        {
            // Size and depth come from the source descriptor. The new image gets the same bits, so
            // the max color below matches the source depth.
            int width = adim.Image.Descriptor.Width, height = adim.Image.Descriptor.Height, bits = adim.Image.Descriptor.Bits;

            int imageSize = width * height;
            // get number of bytes that corresponds to the bit depth
            int bytesCount = bits / 8;
            // Depths that are neither one nor two bytes wide skip both copy loops below and return
            // an all-zero image with the source size.
            ImgF img = new ImgF(width, height, 0, bits);

            // With division on, a 16-bit sample of 32768 becomes 32768 / 65535 ≈ 0.5. With
            // division off, the raw integer value is kept.
            float maxcolor = divideAllValuesByMaxColor ? img.CalculateIntegerMaxColor() : 1f;


            if (bytesCount == 1)
            {
                using (var ac = adim.Image.GetReadAccess<byte>())
                {
                    // The loop walks one run of width*height samples from Ptr(0), so it relies on
                    // the rows lying back to back with no padding.
                    byte* ptr = (byte*)ac.Ptr(0);
                    for (int i = 0; i < imageSize; i++)
                    {
                        byte val = *ptr;
                        img.d[i] = val / maxcolor;
                        ptr++;
                    }
                }
            }

            // Same walk as the byte case, but reading 16-bit samples.
            if (bytesCount == 2)
            {
                using (var ac = adim.Image.GetReadAccess<UInt16>())
                {
                    UInt16* ptr = (UInt16*)ac.Ptr(0);
                    for (int i = 0; i < imageSize; i++)
                    {
                        UInt16 val = *ptr;
                        ptr++;
                        img.d[i] = val / maxcolor;
                    }
                }
            }


            // The context string is the only metadata copied from the source.
            img.contextAsString = adim.ContextAsString;
            return img;
        }

        /// <summary>
        /// Unbiased estimate of variance
        /// Calculates mean at the same time
        /// </summary>
        /// <param name="mean"></param>
        /// <returns></returns>
        public float Variance_Mean(out float mean)
        {
            // N is computed as an integer product and then stored as a float.
            float N = w * h;

            float sum = 0;
            float accum = 0;

            // An empty image returns mean 0 and variance 0 instead of dividing by zero.
            if (N == 0)
            {
                mean = 0;
                return 0;
            }

            // Subtracting the first pixel keeps the sums small. For values 1000, 1001 and 1002 the
            // shifted values are 0, 1 and 2, so sum = 3 and accum = 5.
            float shift_value = d[0]; // shift all values to get smaller numbers and avoid quantization errors in float
            for (int i = 0; i < d.Length; i++)
            {
                float val = d[i] - shift_value;
                sum += val;
                accum += val * val;
            }

            // Adds the shift back. In the example, mean = 1000 + 3/3 = 1001.
            mean = shift_value + sum / N;
            // Sum of squared deviations divided by N-1. In the example, (5 - 9/3) / 2 = 1. With a
            // single pixel both the numerator and N-1 are zero, so the float division yields NaN.
            return (accum - (sum * sum) / N) / (N - 1);
        }

        public float Variance()
        {
            float m;
            return Variance_Mean(out m);
        }

        /// <summary>
        /// Plain sum divided by the pixel count. An empty array gives 0/0, which is NaN in float
        /// arithmetic.
        /// </summary>
        public float Mean()
        {
            float sum = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float val = d[i];
                sum += val;
            }
            return sum / d.Length;
        }

        /// <summary>
        /// Works in place. SSIM calls it with (1, -mean) to center a copy, and SSIM_map calls it
        /// with (0.5, 0.5) to move the map from [-1;1] to [0;1].
        /// </summary>
        public ImgF ScaleAndAddValue(float scale = 1, float value = 0)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = scale * d[i] + value;
            }
            return this;
        }

        /// <summary>
        /// The result size comes from a, and b is read at the same flat indices. Pixels pair up by
        /// index, not by (x, y), so b needs at least a's pixel count.
        /// </summary>
        public static ImgF operator +(ImgF a, ImgF b)
        {
            ImgF result = a.EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = a.d[i] + b.d[i];
            }
            return result;
        }

        /// <summary>
        /// Pixel-wise product, not a matrix product. SSIM and SSIM_map use it for squares and cross
        /// terms.
        /// </summary>
        public static ImgF operator *(ImgF a, ImgF b)
        {
            ImgF result = a.EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = a.d[i] * b.d[i];
            }
            return result;
        }

        /// <summary>
        /// Same as operator * but called on an instance. PhaseCorrelation chains it with in-place
        /// Sub and Add, so the temporaries it creates absorb those changes.
        /// </summary>
        public ImgF get_Mul(ImgF b)
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = d[i] * b.d[i];
            }
            return result;
        }

        /// <summary>
        /// In-place pixel-wise product that overwrites this image.
        /// </summary>
        public ImgF Mul(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] * b.d[i];
            }
            return this;
        }

        public ImgF get_Add(ImgF b)
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = d[i] + b.d[i];
            }
            return result;
        }

        public ImgF Add(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] + b.d[i];
            }
            return this;
        }

        public ImgF get_Sub(ImgF b)
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = d[i] - b.d[i];
            }
            return result;
        }

        public ImgF Sub(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] - b.d[i];
            }
            return this;
        }

        /// <summary>
        /// Computes alpha1*this + alpha2*b + beta for each pixel into a new image. With alpha1 =
        /// alpha2 = 0.5 and beta = 0, pixels 2 and 4 give 3.
        /// </summary>
        public ImgF get_LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0)
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = alpha1 * d[i] + alpha2 * b.d[i] + beta;
            }
            return result;
        }

        /// <summary>
        /// In-place form of the weighted sum. Only this image's array changes.
        /// </summary>
        public ImgF LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = alpha1 * d[i] + alpha2 * b.d[i] + beta;
            }
            return this;
        }
        public static ImgF operator -(ImgF a, ImgF b)
        {
            ImgF result = a.EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = a.d[i] - b.d[i];
            }
            return result;
        }

        /// <summary>
        /// Scalar multiply into a new image. The float-first overload below gives the same result,
        /// so either operand order compiles.
        /// </summary>
        public static ImgF operator *(ImgF a, float b)
        {
            ImgF result = a.EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = b * a.d[i];
            }
            return result;
        }

        public static ImgF operator *(float b, ImgF a)
        {
            ImgF result = a.EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = b * a.d[i];
            }
            return result;
        }

        /// <summary>
        /// Division follows IEEE float rules: a zero divisor gives ±Infinity, or NaN for zero
        /// pixels.
        /// </summary>
        public static ImgF operator /(ImgF a, float b)
        {
            ImgF result = a.EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = a.d[i] / b;
            }
            return result;
        }

        /// <summary>
        /// In-place division by a scalar.
        /// </summary>
        public ImgF Div(float b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] / b;
            }
            return this;
        }

        /// <summary>
        /// In-place pixel-wise division. Zero pixels in b give infinities or NaN at those
        /// positions.
        /// </summary>
        public ImgF Div(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] / b.d[i];
            }
            return this;
        }
        /// <summary>
        /// Unary minus returns a negated copy, leaving a unchanged.
        /// </summary>
        public static ImgF operator -(ImgF a)
        {
            ImgF result = a.EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = -a.d[i];
            }
            return result;
        }

        public ImgF Pow(float pow)
        {
            for (int i = 0; i < d.Length; i++)
            {
                // Math.Pow of a negative pixel with a fractional exponent gives NaN.
                d[i] = (float)Math.Pow(d[i], pow);
            }
            return this;
        }

        public ImgF get_Pow(float pow)
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = (float)Math.Pow(d[i], pow);
            }
            return result;
        }

        public ImgF Sqr()
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)(d[i] * d[i]);
            }
            return this;
        }

        public ImgF get_Sqr()
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = d[i] * d[i];
            }
            return result;
        }

        /// <summary>
        /// In place. Zero pixels become -Infinity and negative pixels become NaN through Math.Log.
        /// </summary>
        public ImgF log()
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)Math.Log(d[i]);
            }
            return this;
        }

        public ImgF get_Log()
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = (float)Math.Log(d[i]);
            }
            return result;
        }

        /// <summary>
        /// In place. Negative pixels become NaN through Math.Sqrt.
        /// </summary>
        public ImgF Sqrt()
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)Math.Sqrt(d[i]);
            }
            return this;
        }

        public ImgF get_Sqrt()
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = (float)Math.Sqrt(d[i]);
            }
            return result;
        }



        /// <summary>
        /// True 2D convolution: the kernel is flipped in both axes and centered on each output
        /// pixel. Neighbours outside the image count as zero. The sum is kept in double, the output
        /// has im1's size and bits, and the cost is w*h*kw*kh.
        /// </summary>
        public static ImgF Convolute(ImgF im1, ImgF kernel)
        {
            ImgF output = im1.EmptyClone();
            int kernelWidth = kernel.w;
            int kernelHeight = kernel.h;
            int imageWidth = im1.w;
            int imageHeight = im1.h;
            // For odd kernel sizes this is the exact center, for example 1 for a 3x3 kernel. For
            // even sizes the center sits half a pixel off.
            int halfKernelWidth = (kernelWidth) / 2;
            int halfKernelHeight = (kernelHeight) / 2;


            for (int y = 0; y < imageHeight; y++)
            {
                for (int x = 0; x < imageWidth; x++)
                {
                    double tmp = 0;
                    for (int j = 0; j < kernelHeight; j++)
                    {
                        // The mirrored row and column indices flip the kernel. For a symmetric
                        // kernel, such as the uniform SSIM window, this gives the same result as
                        // correlation.
                        int yinv = kernelHeight - 1 - j;
                        for (int i = 0; i < kernelWidth; i++)
                        {
                            int xinv = kernelWidth - 1 - i;
                            int yy = (y + (j - halfKernelHeight));
                            int xx = (x + (i - halfKernelWidth));
                            // At x = 0 with a 3x3 kernel, i = 0 gives xx = -1, which is skipped.
                            // Edge pixels therefore sum fewer terms, which acts as zero padding.
                            if (yy >= 0 && yy < imageHeight && xx >= 0 && xx < imageWidth) tmp += im1.d[yy * imageWidth + xx] * kernel.d[yinv * kernelWidth + xinv];
                        }
                    }
                    // Each output is written once, so reusing output as the image it reads from
                    // would not be possible: output is a separate EmptyClone.
                    output.d[y * imageWidth + x] = (float)tmp;
                }
            }
            return output;
        }

        /// <summary>
        /// Same traversal and zero padding as Convolute, but the kernel is not mirrored, so this
        /// computes correlation. The two functions match only for symmetric kernels.
        /// </summary>
        public static ImgF Convolute1(ImgF im1, ImgF kernel)
        {
            ImgF output = im1.EmptyClone();
            int kernelWidth = kernel.w;
            int kernelHeight = kernel.h;


            int imageWidth = im1.w;
            int imageHeight = im1.h;
            for (int y = 0; y < imageHeight; y++)
            {
                for (int x = 0; x < imageWidth; x++)
                {
                    double tmp = 0;
                    int usedPixels = 0;
                    for (int j = 0; j < kernelHeight; j++)
                    {
                        for (int i = 0; i < kernelWidth; i++)
                        {
                            // The kernel is centered at (kernelWidth/2, kernelHeight/2), the same
                            // center Convolute uses.
                            int xx = (x + (i - kernelWidth / 2));
                            int yy = (y + (j - kernelHeight / 2));
                            if (xx >= 0 && xx < im1.w && yy >= 0 && yy < im1.h)
                            {
                                // The kernel is read at (i, j) directly, with no flip.
                                tmp += im1.d[yy * imageWidth + xx] * kernel.d[j * kernelWidth + i];
                                usedPixels++;
                            }
                        }
                    }
                    output.d[y * imageWidth + x] = (float)tmp;
                }
            }
            return output;
        }



        /// <summary>
        /// Calculates SSIM of this and other image
        /// </summary>
        /// <param name="other">other image</param>
        /// <param name="k1">constant K1 =0.01</param>
        /// <param name="k2">constant K2 =0.03</param>
        /// <returns></returns>
        public float SSIM(ImgF other, float k1 = (float)0.01, float k2 = (float)0.03)
        {
            // Delegates to the static global SSIM with this image as img1, so the constants follow
            // this image's bit depth.
            return SSIM(this, other, k1, k2);
        }



        /// <summary>
        /// Draws an inclusive horizontal run on row y. A row outside the image draws nothing.
        /// </summary>
        public void HLine(int x1, int x2, int y, float value)
        {
            if (y < 0 || y >= h) return;
            // ensure x1 < x2
            if (x1 > x2)
            {
                int temp = x1; x1 = x2; x2 = temp;
            }
            // clipping
            x1 = Math.Max(x1, 0);
            // After clipping, a run that lies wholly off one side leaves x1 > x2. For example, x1
            // = x2 = -5 becomes 0 and -5, and the loop does not run.
            x2 = Math.Min(x2, w - 1);

            for (int i = x1; i <= x2; i++)
            {
                d[y * w + i] = value;
            }
        }
        /// <summary>
        /// Vertical counterpart of HLine on column x, with the same swap and clipping rules.
        /// </summary>
        public void VLine(int x, int y1, int y2, float value)
        {
            if (x < 0 || x >= w) return;
            // ensure y1 < y2
            if (y1 > y2)
            {
                int temp = y1; y1 = y2; y2 = temp;
            }
            // clipping
            y1 = Math.Max(y1, 0);
            y2 = Math.Min(y2, h - 1);

            for (int i = y1; i <= y2; i++)
            {
                d[i * w + x] = value;
            }
        }


        /// <summary>
        /// Paints a frame `thickness` pixels wide. On a 10x10 image, thickness 2 sets rows 0, 1, 8,
        /// 9 and columns 0, 1, 8, 9. Zero does nothing. Rows or columns past the image are skipped
        /// by HLine and VLine, and frames wider than half the image overlap.
        /// </summary>
        public void MakeEdge(int thickness, float value)
        {
            for (int i = 0; i < thickness; i++)
            {
                HLine(0, w - 1, i, value);       // top
                HLine(0, w - 1, h - 1 - i, value); // bottom

            }
            for (int i = 0; i < thickness; i++)
            {
                VLine(i, 0, h - 1, value);       // left
                VLine(w - 1 - i, 0, h - 1, value); // right

            }
        }



        /// <summary>
        /// Calculates SSIM of two images
        /// </summary>
        /// <param name="img1"></param>
        /// <param name="img2"></param>
        /// <param name="k1">constant K1 =0.01</param>
        /// <param name="k2">constant K2 =0.03</param>
        /// <returns></returns>
        public static float SSIM(ImgF img1, ImgF img2, float k1 = (float)0.01, float k2 = (float)0.03)
        {
            // The stabilising constants follow img1's depth only.
            float maxcolor = img1.CalculateIntegerMaxColor();

            // formula 4
            float m1;
            // Global mean and unbiased variance over the whole image, with no local window.
            float v1 = img1.Variance_Mean(out m1);
            float mean1Squared = m1 * m1;

            float m2;
            float v2 = img2.Variance_Mean(out m2);
            float mean2Squared = m2 * m2;

            // The centering works on clones, so the inputs keep their values.
            ImgF img1cpy = img1.Clone();
            img1cpy.ScaleAndAddValue(1, -m1);

            ImgF img2cpy = img2.Clone();
            img2cpy.ScaleAndAddValue(1, -m2);

            // Mean of the product of the two centered images, which divides by the pixel count.
            float covariance = (img1cpy * img2cpy).Mean();



            float C1 = (float)Math.Pow(k1 * maxcolor, 2); // for 8 bit image its (0.01*255)^2
            float C2 = (float)Math.Pow(k2 * maxcolor, 2); // for 8 bit image its (0.03*255)^2

            // Both reciprocals are taken once and multiplied into the result. For an 8-bit image,
            // C1 ≈ 6.5025 and C2 ≈ 58.5225, so the denominators stay positive for flat images.
            float dividor = 1 / (mean1Squared + mean2Squared + C1);
            float dividor2 = 1 / (v1 + v2 + C2);

            // formula 7
            float result = (2 * m1 * m2 + C1) * (2 * covariance + C2) * dividor * dividor2;

            // ssim range is [-1;1] repair it to [0;1]
            result = (1 + result) / 2;

            return result;
        }



        /// <summary>
        /// Calls SSIM_map and discards the map.
        /// </summary>
        public static float SSIM1(ImgF img1, ImgF img2, float k1 = (float)0.01, float k2 = (float)0.03)
        {
            ImgF map = null;
            return SSIM_map(img1, img2, out map, k1, k2);
        }

        //// https://www.mathworks.com/matlabcentral/fileexchange/12533-ssim-structural-similarity;
        /// <summary>
        /// Calculates Structural Similarity Index SSIM of the two images (same size and type needed)
        /// </summary>
        /// <param name="img1">image 1</param>
        /// <param name="img2">image 2</param>
        /// <param name="ssim_map">ssim map</param>
        /// <param name="k1">k1 = 0.01</param>
        /// <param name="k2">k2 = 0.03</param>
        /// <returns></returns>
        public static float SSIM_map(ImgF img1, ImgF img2, out ImgF ssim_map, float k1 = (float)0.01, float k2 = (float)0.03)
        {
            // A null input, a size mismatch or a bit-depth mismatch returns 0 with a null map
            // instead of throwing.
            if (img1 is null || img2 is null || img1.w != img2.w || img1.h != img2.h || img1.Bits != img2.Bits)
            {
                ssim_map = null;
                return 0;
            }


            // gauss window properties
            double window_shape_param = 1.5;
            // Sets the 11x11 window size and the selector for a Gaussian or uniform window.
            int window_size = 11;
            int window_type_gauss = 0;

            // other variables

            double localK1 = 0.01; // important to be double,
            double localK2 = 0.03;

            // Scales the image to a height of about 256. A height of 768 gives factor 3. Heights
            // below 256 give a factor below 1 and no resize.
            double downsampling_factor = img1.h / 256d;


            int bits = img1.Bits;
            // The constants come from the bit depth and the fixed 0.01 and 0.03. For 8 bits, C1 =
            // (255*0.01)^2 = 6.5025 and C2 = (255*0.03)^2 = 58.5225.
            double C1 = (Math.Pow(2, bits) - 1) * localK1;
            C1 *= C1;
            double C2 = (Math.Pow(2, bits) - 1) * localK2;
            C2 *= C2;


            // The window is an 11x11 ImgF so Convolute can apply it directly.
            ImgF window = new ImgF(window_size, window_size, 0);

            // create a linear symetric FIR filter window
            ImgF kernel = new ImgF(window_size, window_size, 0);

            int window_element_count = window_size * window_size;

            // The Gaussian window is built only when the selector equals 1. Otherwise the uniform
            // window below is used.
            if (window_type_gauss == 1)
            {

                double sum = 0;
                int shift = window_size / 2;
                double gaussCoef = window_shape_param * window_shape_param;

                // create 11x11 window and prescale directly
                for (int i = 0; i < window_size; i++)
                {
                    for (int j = 0; j < window_size; j++)
                    {
                        // Squared distance from the window center at (5, 5).
                        double distCenter = Math.Abs(j - shift) * Math.Abs(j - shift) + Math.Abs(i - shift) * Math.Abs(i - shift);
                        int idx = (i * window_size + j);
                        // Unnormalised weight exp(-r²/(2·1.5²)). The center gets 1, and a
                        // neighbour at distance 1 gets exp(-0.222) ≈ 0.80.
                        float val = (float)Math.Exp(-0.5 * distCenter / gaussCoef);
                        window.d[idx] = val;
                        sum += val;
                    }
                }
                // Dividing by the summed weights makes the window sum to one, so filtering gives
                // local means.
                for (int i = 0; i < window.d.Length; i++)
                {
                    window.d[i] = (float)(window.d[i] / sum); // normalize so they sum to one
                    kernel.d[i] = (float)window.d[i];
                }

            }
            else
            {
                // Uniform window: every one of the 121 weights is 1/121 ≈ 0.00826, so filtering
                // gives the plain 11x11 local mean.
                for (int i = 0; i < window.d.Length; i++)
                {
                    window.d[i] = (float)(1d / window_element_count); // normalize so they sum to one
                    kernel.d[i] = (float)window.d[i];
                }

            }


            // the input is single, double could be used, but less faster and the results have no practical meaning
            ImgF im1, im2;
            // Small images are compared at full size through copies.
            if (downsampling_factor < 1)
            {
                im1 = img1.Clone();
                im2 = img2.Clone();
            }
            else
            {
                // The width is divided by the same factor, and bicubicresize derives the height
                // from that width ratio. A 1024x768 image gives width 341 and height (int)(768 /
                // (1024/341)) = 255.
                int newWidth = (int)(img1.w / downsampling_factor);
                im1 = ImgF.bicubicresize(img1, newWidth);
                im2 = ImgF.bicubicresize(img2, newWidth);
            }

            // refImg and distImg are separate copies used only for the squared and cross products
            // below.
            ImgF refImg = im1.Clone();
            ImgF distImg = im2.Clone();

            // *******************************************************************
            // * mu1 mu2 mu1^2 mu2^2 mu1*mu2 and sigma1 sigma2 sigma12

            //       mu1 = filter2(window, refImg, 'valid');
            //       mu2 = filter2(window, distImg, 'valid');
            ImgF mu1 = Convolute(im1.Clone(), window);
            // Local means by convolution with the window. Convolute zero-pads, so the maps keep
            // full size, and pixels within 5 of an edge average in zeros.
            ImgF mu2 = Convolute(im2.Clone(), window);

            // Squares and the cross product of the local means, needed for the luminance term and
            // for subtracting from the filtered second moments.
            ImgF mu1square = mu1 * mu1;
            ImgF mu2square = mu2 * mu2;
            ImgF mu1_mu2 = mu1 * mu2;

            //  sigma1_sq = filter2(window, refImg.^2, 'valid') - mu1_sq;
            //  sigma2_sq = filter2(window, distImg.^2, 'valid') - mu2_sq;
            //  sigma12 = filter2(window, refImg.*distImg, 'valid') - mu1_mu2;


            ImgF refImgSquared = refImg * refImg;
            // Pixel-wise second moments, which are filtered next to give local E[x²], E[y²] and
            // E[xy].
            ImgF distImgSquared = distImg * distImg;
            ImgF refDistImg = refImg * distImg;

            // Filtering uses the same window as the means, so each variance below follows E[x²] -
            // E[x]² over the same neighbourhood.
            ImgF refImgSquaredFfilter = Convolute(refImgSquared, window);
            ImgF distImgSquaredFfilter = Convolute(distImgSquared, window);
            ImgF refDistImgFiltre = Convolute(refDistImg, window);

            // Local variances and covariance. Float rounding can make the variances slightly
            // negative in flat areas.
            ImgF sigma1_sq = refImgSquaredFfilter - mu1square;
            ImgF sigma2_sq = distImgSquaredFfilter - mu2square;
            ImgF sigma12 = refDistImgFiltre - mu1_mu2;


            // ssim image
            ImgF result = new ImgF(im1.w, im1.h);
            // Accumulates the raw local SSIM values in double for the mean.
            double valid = 0;
            for (int i = 0; i < result.d.Length; i++)
            {
                // Per-pixel SSIM computed in double. For identical images the numerator equals the
                // denominator, so each value is 1.
                double local_ssim = ((2 * mu1_mu2.d[i] + C1) * (2 * sigma12.d[i] + C2)) / ((mu1square.d[i] + mu2square.d[i] + C1) * (sigma1_sq.d[i] + sigma2_sq.d[i] + C2));
                result.d[i] = (float)local_ssim;
                valid += local_ssim;
            }

            // The mean covers every pixel of the possibly resized image, including the zero-padded
            // border.
            float pixels = im1.w * im1.h;
            float mean = (float)valid / pixels;
            ssim_map = result;



            // The map is rescaled only after the mean was taken from the raw values. Identical
            // images give a map of all ones.
            ssim_map.ScaleAndAddValue(0.5f, 0.5f);
            // Identical images return (1 + 1) / 2 = 1.
            return (1 + mean) / 2; // ssim range is [-1;1] repair it to [0;1]
        }

        /// <summary>
        /// Return value of image at given point, if out of [0;0]->[width, height] returns 0
        /// </summary>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public float GetPixel(int y, int x)
        {
            // The argument order is (y, x). Anything outside the image returns 0, and
            // bicubicresize relies on this for its border.
            if (x >= 0 && y >= 0 && x < w && y < h)
                return d[y * w + x];
            return 0;
        }

        public float GetPixelUnsafe(int y, int x)
        {
            // No bounds check. An x at or past the width reads a pixel of the next row, and an
            // index past the array throws.
            return d[y * w + x];
        }


        /// <summary>
        /// Positive part: negative inputs become 0.
        /// </summary>
        private static float P(float x) { return (x > 0) ? x : 0.0f; }

        /// <summary>
        /// Cubic B-spline weight built from cubes of positive parts. R(0) = (8 - 4)/6 ≈ 0.667,
        /// R(±1) = 1/6 and R(±2) = 0, so the weights at a whole-pixel position sum to one.
        /// </summary>
        private static float R(float x)
        {
            float result;
            float x1 = P(x + 2);
            float x2 = P(x + 1);
            float x3 = P(x + 0);
            float x4 = P(x - 1);
            // The 0.1666… factor is 1/6, which normalises the spline.
            result = (float)(0.166666666666666f *
                (x1 * x1 * x1 - 4 * x2 * x2 * x2 + 6 * x3 * x3 * x3 - 4 * x4 * x4 * x4));

            return result;
        }


        /// <summary>
        /// Resamples to dest_width with one scale factor for both axes, so the aspect ratio is
        /// kept. Each output pixel blends a 4x4 source neighbourhood weighted by R, with pixels
        /// outside counted as 0 through GetPixel.
        /// </summary>
        public static ImgF bicubicresize(ImgF im, int dest_width)
        {

            // bicubic resize

            int src_width = im.w;
            // Only the source height is needed here; the output height follows from the width
            // scale below.
            int src_height = im.h;

            // A width of 512 resized to 256 gives a scale of 2.
            float scale_width = ((float)src_width) / dest_width;
            float scale_height = scale_width;
            // The height is truncated. With scale 2, a height of 300 gives 150.
            int dest_height = (int)(src_height / scale_height);
            ImgF output = new ImgF(dest_width, dest_height, 0, im.Bits);


            for (int destY = 0; destY < dest_height; destY++)
            {
                for (int destX = 0; destX < dest_width; destX++)
                {
                    // Each output pixel maps to source position scale*dest. Its integer part
                    // selects the neighbourhood and the fraction drives the weights. With scale 2,
                    // destX = 3 gives xx = 6 and dx = 0.
                    int xx = (int)(scale_width * destX);
                    int yy = (int)(scale_height * destY);
                    float dx = scale_width * destX - xx;
                    float dy = scale_height * destY - yy;
                    float n = 0.0f;
                    // Offsets -1 to 2 cover the four source columns around the sample point, and
                    // the inner loop covers the four rows.
                    for (int m = -1; m <= (2); ++m)
                    {
                        float Rx = R(m - dx);

                        for (int k = -1; k <= (2); ++k)
                        {
                            // Rows and columns are weighted separately. Because B-spline weights
                            // are all non-negative, this smooths rather than passing exactly
                            // through the source pixels.
                            n += im.GetPixel(yy + k, xx + m) * Rx * R(dy - k);
                        }
                    }
                    output.d[destY * dest_width + destX] = n;
                }
            }

            return output;

        }


        #region image file loading and saving 
        /// <summary>
        /// Loads an image. Returns null on error
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static ImgF Load(string filename)
        {
            // The extension is upper-cased, so the match ignores case. Extensions other than TIF,
            // TIFF, JPG, JPEG and PNG leave result null.
            string extension = System.IO.Path.GetExtension(filename).ToUpper();
            ImgF result = null;
            if (extension == ".TIF" || extension == ".TIFF")
            {
                result = FormatExporter.Load(filename);
            }
            if (extension == ".JPG" || extension == ".JPEG")
            {
                result = FormatExporter.Load(filename);
            }
            if (extension == ".PNG")
            {
                result = FormatExporter.Load(filename);
            }
            return result;
        }



        /// <summary>
        /// Saves image
        /// </summary>
        /// <param name="newfile"></param>
        public void Save(string newfile)
        {
            // FormatExporter picks the encoder from the file extension and writes under its write
            // lock.
            FormatExporter.Save(this, newfile);
        }

        /// <summary>
        /// Inverts the intensities of values in image ( maxcolor-color) 
        /// </summary>
        /// <param name="maxcolor">Maximum value to be used for inversion</param>
        /// <returns></returns>
        public ImgF Invert(float maxcolor = 1)
        {
            // In place. With 8-bit data, Invert(255) maps 0 to 255 and 200 to 55. The default of 1
            // suits data normalised to [0;1].
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = maxcolor - d[i];
            }
            return this;
        }

        public ImgF get_Invert(float maxcolor = 1)
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = maxcolor - d[i];
            }
            return result;
        }

        /// <summary>
        /// Sets all values lower/higher than threshold to given under/over values.
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="under">return value if equal/below threshold</param>
        /// <param name="over">return value if above threshold</param>
        /// <returns></returns>
        public ImgF Binarize(float threshold = 0.5f, float under = 0, float over = 1)
        {
            for (int i = 0; i < d.Length; i++)
            {
                // The comparison is strict: with threshold 0.5, a pixel of exactly 0.5 becomes
                // `under` and 0.51 becomes `over`.
                d[i] = d[i] > threshold ? over : under;
            }
            return this;
        }

        public ImgF get_Binarize(float threshold = 0.5f, float under = 0, float over = 1)
        {
            ImgF result = EmptyClone();
            for (int i = 0; i < result.d.Length; i++)
            {
                result.d[i] = d[i] > threshold ? over : under;
            }
            return result;
        }


        /// <summary>
        /// Rotate image
        /// </summary>
        /// <param name="angle_deg">angle used for rotation (in degrees)</param>
        /// <param name="default_color">default color (for unknown pixels)</param>
        /// <returns></returns>
        public ImgF Rotate(double angle_deg, float default_color = 0)
        {
            // Rotates into a new image and then adopts its array, so the context string stays on
            // this object.
            ImgF result = get_Rotate(angle_deg, default_color);
            SwapImage(result);
            return this;
        }
        public ImgF get_Rotate(double angle_deg, float default_color = 0)
        {
            // For each destination pixel the source pixel is found by rotating back around (w/2,
            // h/2) with y pointing up, so content turns counterclockwise on screen for positive
            // angles.
            double angle_rad = angle_deg * Math.PI / 180.0;
            double up = Math.Sin(angle_rad);
            double right = Math.Cos(angle_rad);
            ImgF result = Clone();
            for (int iy = 0; iy < h; iy++)
            {
                for (int ix = 0; ix < w; ix++)
                {
                    // At angle 0 this gives xx = (ix - w/2) + w/2 = ix. The (int) cast truncates,
                    // so lookup is nearest-neighbour with truncation toward zero.
                    int xx = (int)(right * (ix - w / 2) + up * (h / 2 - iy) + w / 2);
                    // At angle 0, yy = h/2 - (h/2 - iy) = iy, so the image is unchanged.
                    int yy = (int)(h / 2 - (-up * (ix - w / 2) + right * (h / 2 - iy)));
                    float val = default_color;
                    // Source positions outside the image take default_color, such as the corners
                    // uncovered by a 45° turn.
                    if (xx >= 0 && xx < w && yy >= 0 && yy < h)
                    {
                        val = d[yy * w + xx];
                    }
                    result.d[iy * w + ix] = val;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds an ImgCplx from this image and returns the result of its FFT call.
        /// </summary>
        public ImgCplx get_FFT()
        {
            return new ImgCplx(this).FFT();
        }

        public static void DoFFT(ImgF real, ImgF imag, FFTDirection dir)
        {
            // Transforms real.d and imag.d in place through fft2D, using real's width as the row
            // length and its height as the row count.
            customFFT.fft2D(FFTDirection.FORWARD, real.d, imag.d, real.Width, real.Height);
        }

        /// <summary>
        /// fft1D negates the twiddle sine and divides by the length only for FORWARD. Any other
        /// value runs the unscaled opposite-sign transform.
        /// </summary>
        public enum FFTDirection
        {
            FORWARD,
            BACKWORD
        }

        /// <summary>
        /// Iterative radix-2 complex FFT working in place on separate real and imaginary arrays.
        /// </summary>
        public class customFFT
        {

            /// <summary>
            /// In-place Cooley–Tukey transform: x holds the real parts and y the imaginary parts,
            /// and both are overwritten.
            /// </summary>
            public static void fft1D(FFTDirection dir, float[] x, float[] y)
            {
                // Length 1 counts as odd and throws here. Length 0 passes this check but fails the
                // power-of-two test below.
                if (x.Length != y.Length || x.Length % 2 != 0) throw new Exception("Arrays are not of same size, or have odd size");
                long length = x.Length;
                long nn, i, i1, j, k, i2, l, l1, l2;
                float c1, c2, tx, ty, t1, t2, u1, u2, z;
                long m = 0;
                long powerOfTwo = 1;
                // Finds m = log2(length), the number of butterfly stages. For length 256, powerOfTwo
                // reaches 256 after 8 doublings.
                while (powerOfTwo < length)
                {
                    powerOfTwo *= 2;
                    m++;
                }
                // For example, length 12 stops with powerOfTwo = 16 and throws.
                if (powerOfTwo != length)
                    throw new Exception("size must by power of 2");

                // The loop keeps j equal to the bit-reversed i. Swapping only when i < j exchanges
                // each pair once. For length 8, 1 swaps with 4 and 3 swaps with 6.
                nn = length >> 1;
                j = 0;
                for (i = 0; i < length - 1; i++)
                {
                    if (i < j)
                    {
                        tx = x[i];
                        ty = y[i];
                        x[i] = x[j];
                        y[i] = y[j];
                        x[j] = tx;
                        y[j] = ty;
                    }
                    // Adding one in reversed bit order: clear leading ones from the top bit down,
                    // then set the first zero bit.
                    k = nn;
                    while (k <= j)
                    {
                        j -= k;
                        k >>= 1;
                    }
                    j += k;
                }
                // The stage twiddle starts at angle π, given as cos = -1 and sin = 0, for the
                // 2-point butterflies.
                c1 = -1.0F;
                c2 = 0.0F;
                l2 = 1;
                // Stage l merges blocks of size l1 into blocks of size l2 = 2*l1, so m stages
                // cover the whole array.
                for (l = 0; l < m; l++)
                {
                    l1 = l2;
                    l2 <<= 1;
                    u1 = 1.0F;
                    u2 = 0.0F;
                    // u1 and u2 hold the current twiddle. It starts at 1 for j = 0 and is rotated
                    // by (c1, c2) after each j.
                    for (j = 0; j < l1; j++)
                    {
                        for (i = j; i < length; i += l2)
                        {
                            // Butterfly: the second element, times the twiddle, is subtracted from
                            // and added to the first, in place.
                            i1 = i + l1;
                            t1 = u1 * x[i1] - u2 * y[i1];
                            t2 = u1 * y[i1] + u2 * x[i1];
                            x[i1] = x[i] - t1;
                            y[i1] = y[i] - t2;
                            x[i] += t1;
                            y[i] += t2;
                        }
                        // Complex multiplication of the twiddle by the stage step. z holds the new
                        // real part so u1 is not overwritten before u2 uses it.
                        z = u1 * c1 - u2 * c2;
                        u2 = u1 * c2 + u2 * c1;
                        u1 = z;
                    }
                    // Half-angle step for the next stage. c2 must use the old c1, so this line has
                    // to stay before the c1 update. After the first stage, c1 = 0 and c2 = -1 for
                    // FORWARD, which is e^{-iπ/2}.
                    c2 = (float)Math.Sqrt((1.0 - c1) / 2.0);
                    if (dir == FFTDirection.FORWARD)
                        c2 = -c2;
                    c1 = (float)Math.Sqrt((1.0 + c1) / 2.0);
                }

                // Only the forward transform divides by the length, so a forward then inverse pass
                // returns the input.
                if (dir == FFTDirection.FORWARD)
                {
                    for (i = 0; i < length; i++)
                    {
                        x[i] /= length;
                        y[i] /= length;
                    }
                }
            }
            /// <summary>
            /// Separable 2D transform: a 1D FFT over each row, then over each column. nx and ny
            /// must each be powers of two. In the forward direction the two 1/n scalings give an
            /// overall 1/(nx*ny).
            /// </summary>
            public static void fft2D(FFTDirection dir, float[] cRe, float[] cIm, int nx, int ny)
            {
                //fft(n1fft,i1,c1)
                int i, j;
                // One row buffer is reused for every row, so fft1D sees contiguous arrays.
                float[] Re = new float[nx];
                float[] Im = new float[nx];

                // Each row is copied out, transformed, and written back before the next row
                // starts.
                for (j = 0; j < ny; j++)
                {
                    for (i = 0; i < nx; i++)
                    {
                        Re[i] = cRe[j * nx + i];
                        Im[i] = cIm[j * nx + i];
                    }
                    fft1D(dir, Re, Im);
                    for (i = 0; i < nx; i++)
                    {
                        cRe[j * nx + i] = Re[i];
                        cIm[j * nx + i] = Im[i];
                    }
                }

                //fft2(n2fft,i2,c2)
                Re = new float[ny];
                // Column pass: values spaced nx apart are gathered into a buffer of length ny.
                Im = new float[ny];

                for (i = 0; i < nx; i++)
                {
                    for (j = 0; j < ny; j++)
                    {
                        Re[j] = cRe[j * nx + i];
                        Im[j] = cIm[j * nx + i];
                    }
                    fft1D(dir, Re, Im);
                    for (j = 0; j < ny; j++)
                    {
                        cRe[j * nx + i] = Re[j];
                        cIm[j * nx + i] = Im[j];
                    }
                }
            }

        }

        /// <summary>
        /// transforms original to subimage in (x,y) coordinates from original with given new W and new H
        /// </summary>
        /// <param name="x1"></param>
        /// <param name="y1"></param>
        /// <param name="newW"></param>
        /// <param name="newH"></param>
        /// <returns></returns>
        public ImgF SubImage(int x1, int y1, int newW, int newH)
        {
            // The result keeps this image's bits but gets an empty context string.
            ImgF result = new ImgF(newW, newH, 0, Bits);
            for (int y = 0; y < newH; y++)
            {
                for (int x = 0; x < newW; x++)
                {
                    // No bounds checks. The window must satisfy x1 ≥ 0, y1 ≥ 0, x1+newW ≤ w and
                    // y1+newH ≤ h. A horizontal overrun reads pixels of the next row, and one past
                    // the array end throws.
                    result.d[y * newW + x] = d[(y + y1) * w + (x + x1)];
                }
            }

            return result;
        }




        #endregion

        #region filters

        /// <summary>
        /// Localize maximum in semi-floats, returned as Point(x,y) (needed for phase correlation)
        /// </summary>
        /// <returns></returns>
        public PointF LocalizeMaximum()
        {
            // -1, -1 is returned only for an empty image.
            int mpx = -1, mpy = -1;
            float m = float.MinValue;
            for (int iy = 0; iy < h; iy++)
            {
                for (int ix = 0; ix < w; ix++)
                {
                    float v = d[iy * w + ix];
                    // The first pixel always seeds the maximum. Because the later comparison is
                    // strict, ties keep the earliest pixel in row-major order.
                    if (v > m || (ix == 0 && iy == 0))
                    {
                        m = v;
                        mpx = ix;
                        mpy = iy;
                    }
                }
            }
            // The coordinates are the integer position of the largest pixel.
            return new PointF(mpx, mpy);
        }

        /// <summary>
        /// Detect image offset based on FFT and phase correlation
        /// </summary>
        /// <param name="img1"></param>
        /// <param name="img2"></param>
        /// <returns></returns>
        public static PointF PhaseCorrelation(ImgF img1, ImgF img2)
        {
            // Both spectra come from get_FFT, so the input images are not modified.
            ImgCplx fft1 = img1.get_FFT();
            ImgCplx fft2 = img2.get_FFT();
            // Conjugating the second spectrum turns the product below into cross-correlation in
            // the frequency domain.
            fft2.Conj();

            // Complex product (a+ib)(c+id) split into real ac - bd and imaginary bc + ad. get_Mul
            // makes new images, so the in-place Sub and Add touch only those temporaries.
            ImgF prod_re = fft1.Re.get_Mul(fft2.Re).Sub(fft1.Im.get_Mul(fft2.Im));
            ImgF prod_im = fft1.Im.get_Mul(fft2.Re).Add(fft1.Re.get_Mul(fft2.Im));
            // The peak of the real part of the inverse transform marks the shift between the two
            // images.
            ImgF corr = ImgCplx.MakeFromTwoImagesNoCopy(prod_re, prod_im).IFFT().Re;
            PointF offs = corr.LocalizeMaximum();
            // Indices past half the size wrap to negative shifts. With width 256, a peak at x =
            // 250 becomes -6.
            if (offs.X > corr.Width / 2f)
            {
                offs.X = offs.X - corr.Width;
            }
            if (offs.Y > corr.Height / 2f)
            {
                offs.Y = offs.Y - corr.Height;
            }
            return offs;
        }

        /// <summary>
        /// Adopts the other image's array reference, size and bits without copying. The context
        /// string stays on this image. Callers pass a temporary they no longer use.
        /// </summary>
        private void SwapImage(ImgF im)
        {
            d = im.d;
            w = im.w;
            h = im.h;
            bits = im.bits;
        }

        /// <summary>
        /// Blurs image
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public ImgF get_Blur(float r)
        {
            // gaussBlur_4 overwrites both of its arrays, so the source is cloned to keep this
            // image intact.
            ImgF src = Clone();
            ImgF result = EmptyClone();
            // The three box passes ping-pong between the two arrays, and the last pass lands in
            // result.d.
            gaussBlur_4(src.d, result.d, w, h, r);
            return result;
        }
        /// <summary>
        /// Blurs image (replaces image)
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public ImgF Blur(float r)
        {
            // Blurs into a new image and then adopts its array.
            ImgF result = get_Blur(r);
            SwapImage(result);
            return this;
        }

        // funkce pro udelani blur effectu
        /// <summary>
        /// Determines your boxes for a gaussian blur, given a certain sigma value and how many boxes you want to use (3 is good)
        /// </summary>
        /// <param name="sigma"></param>
        /// <param name="n">Number of boxes (kernels) to use for approximation (3 should be used)</param>
        /// <returns></returns>
        private static float[] boxesForGauss(float sigma, int n)
        {
            // Picks a box width whose n-fold repetition has a variance near sigma². For sigma 2
            // and n 3: sqrt(12*4/3 + 1) = sqrt(17) ≈ 4.12, which floors to 4.
            int wIdeal = (int)Math.Floor(Math.Sqrt((12 * sigma * sigma / n) + 1));

            // Box widths must be odd so each has a whole-pixel center. In the example, 4 becomes
            // 3, giving wl = 3 and wu = 5.
            if (wIdeal % 2 == 0) wIdeal -= 1;

            int wl = wIdeal;
            int wu = wIdeal + 2;

            // Number of boxes that use the smaller width. In the example, (48 - 27 - 36 - 9) /
            // (-16) = 1.5, which Math.Round takes to 2, giving sizes 3, 3 and 5.
            double mIdeal = Math.Round((12 * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) / (-4 * wl - 4));
            float[] sizes = new float[n];
            for (int i = 0; i < n; i++)
            {
                sizes[i] = i < mIdeal ? wl : wu;
            }
            return sizes;
        }

        /// <summary>
        /// fast blur algorithm
        /// </summary>
        /// <param name="scl"></param>
        /// <param name="tcl"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <param name="r"></param>
        private static void gaussBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Each width is turned into a radius (w-1)/2: widths 3, 3 and 5 give radii 1, 1 and 2.
            // Three box passes approximate the Gaussian.
            float[] bxs = boxesForGauss(r, 3);
            boxBlur_4(scl, tcl, w, h, (bxs[0] - 1) / 2);
            boxBlur_4(tcl, scl, w, h, (bxs[1] - 1) / 2);
            boxBlur_4(scl, tcl, w, h, (bxs[2] - 1) / 2);
        }

        private static void boxBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Copies the input to tcl first so the horizontal pass can read from it and write back
            // into scl. The vertical pass then puts the final result in tcl.
            for (int i = 0; i < scl.Length; i++) tcl[i] = scl[i];
            boxBlurH_4(tcl, scl, w, h, r);
            boxBlurT_4(scl, tcl, w, h, r);
        }

        /// <summary>
        /// Sliding-window horizontal box blur of radius r. Each row is padded by repeating its
        /// first and last pixel. The running sum keeps the cost independent of r. The window must
        /// fit in the row (2r + 1 ≤ w), otherwise the indices run past the row.
        /// </summary>
        private static void boxBlurH_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Scale factor for a window of 2r+1 pixels, so each output is the window mean.
            float iarr = 1 / (r + r + 1);
            for (int i = 0; i < h; i++)
            {
                // ti is the write position, li trails the window and ri leads it by r pixels.
                int ti = i * w, li = ti, ri = (int)(ti + r);
                // For row [a, b, c, d] with r = 1, val starts at 3a. The first output is (a + a +
                // b)/3, because the left edge repeats a.
                float fv = scl[ti], lv = scl[ti + w - 1], val = (r + 1) * fv;
                for (int j = 0; j < r; j++) val += scl[ti + j];
                for (int j = 0; j <= r; j++) { val += scl[ri++] - fv; tcl[ti++] = val * iarr; }
                // In the middle, each step adds the pixel entering on the right and drops the one
                // leaving on the left. In the example, position 2 gives (b + c + d)/3.
                for (float j = r + 1; j < w - r; j++) { val += scl[ri++] - scl[li++]; tcl[ti++] = val * iarr; }
                // Near the right edge the last pixel repeats. In the example, position 3 gives (c
                // + d + d)/3.
                for (float j = w - r; j < w; j++) { val += lv - scl[li++]; tcl[ti++] = val * iarr; }
            }
        }
        private static void boxBlurT_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Column version of the horizontal pass, stepping by w. It needs 2r+1 ≤ h for the same
            // reason.
            float iarr = 1 / (r + r + 1);
            for (int i = 0; i < w; i++)
            {
                // ti walks down column i, and ri starts r rows below.
                int ti = i, li = ti, ri = (int)(ti + r * w);
                // fv and lv are the top and bottom pixels of the column, used as padding at each
                // end.
                float fv = scl[ti], lv = scl[ti + w * (h - 1)], val = (r + 1) * fv;
                for (int j = 0; j < r; j++) val += scl[ti + j * w];
                for (int j = 0; j <= r; j++) { val += scl[ri] - fv; tcl[ti] = val * iarr; ri += w; ti += w; }
                for (float j = r + 1; j < h - r; j++) { val += scl[ri] - scl[li]; tcl[ti] = val * iarr; li += w; ri += w; ti += w; }
                for (float j = h - r; j < h; j++) { val += lv - scl[li]; tcl[ti] = val * iarr; li += w; ti += w; }
            }
        }


        #endregion


        /// <summary>
        /// Converts between ImgF and WPF bitmaps and binary PGM files. Static locks serialise all
        /// loads with each other and all saves with each other, but a load and a save can run at
        /// the same time.
        /// </summary>
        private class FormatExporter
        {
            // https://docs.microsoft.com/en-us/dotnet/framework/wpf/graphics-multimedia/how-to-save-encode-a-bitmap-with-multiple-frames

            /// <summary>
            /// Converts image to Bitmap that can be displayed or saved as common image format
            /// </summary>
            /// <param name="im">image to convert</param>
            /// <returns></returns>
            public static System.Windows.Media.Imaging.BitmapSource FromArray(ImgF im)
            {
                // Depths other than 8 or 16 bits keep the default format and fill no pixels.
                System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Default;


                // Stride is bytesCount * width, with no row padding.
                int bytesCount = im.Bits / 8;
                byte[] buffer = new byte[im.w * im.h * bytesCount];
                if (bytesCount == 1)
                {
                    format = System.Windows.Media.PixelFormats.Gray8;
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        // Values are cast, not scaled, so fractions are dropped. Data normalised
                        // to [0;1] comes out as 0 or 1 unless it is multiplied by 255 first.
                        buffer[i] = (byte)im.d[i];
                    }
                }

                if (bytesCount == 2)
                {
                    format = System.Windows.Media.PixelFormats.Gray16;
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        // Each 16-bit sample is stored low byte first, the memory layout Gray16
                        // uses.
                        UInt16 val = (UInt16)im.d[i];
                        buffer[i * 2] = (byte)(val & 0x00FF);
                        buffer[i * 2 + 1] = (byte)((val >> 8) & 0x00FF);
                    }
                }


                // Fixed 96 dpi. WritePixels copies the whole buffer in one call.
                WriteableBitmap bmp = new WriteableBitmap(im.w, im.h, 96, 96, format, null);
                bmp.WritePixels(new System.Windows.Int32Rect(0, 0, im.w, im.h), buffer, bytesCount * im.w, 0);
                return bmp;
            }

            /// <summary>
            /// Saves image as common image format (PGM,JPG,PNG and TIF)
            /// </summary>
            /// <param name="im"></param>
            /// <param name="filename"></param>
            public static void Save(ImgF im, string filename)
            {
                // Holds the write lock for the whole save, including encoding.
                lock (_WriteLock)
                {
                    string extension = System.IO.Path.GetExtension(filename).ToUpper();
                    // PGM and PNM go to the hand-written writer and never create a bitmap frame.
                    if (extension == ".PGM" || extension == ".PNM")
                    {
                        SavePGM(im, filename);
                        return;
                    }

                    BitmapEncoder encoder = null;
                    BitmapFrame fr = null;

                    // The frame is built before the extension check, so unsupported extensions
                    // still convert the image but write nothing.
                    fr = BitmapFrame.Create(FromArray(im));

                    if (extension == ".JPG" || extension == ".JPEG")
                    {
                        var jpegEnc = new System.Windows.Media.Imaging.JpegBitmapEncoder() { Frames = { fr } };
                        // JPEG is lossy, so a saved image reloads with slightly different values.
                        int quality = 90;
                        jpegEnc.QualityLevel = quality;
                        encoder = jpegEnc;
                    }
                    else if (extension == ".TIF" || extension == ".TIFF")
                    {
                        encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder() { Frames = { fr } };
                    }
                    else if (extension == ".PNG")
                    {
                        encoder = new System.Windows.Media.Imaging.PngBitmapEncoder() { Frames = { fr } };
                    }
                    // With no matching encoder the method returns without writing a file.
                    if (encoder != null)
                    {
                        using (var stream = System.IO.File.OpenWrite(filename))
                        {
                            encoder.Save(stream); return;
                        }
                    }
                }
            }

            /// <summary>
            /// Static locks shared by all images.
            /// </summary>
            private static object _ReadLock = new object();
            private static object _WriteLock = new object();

            /// <summary>
            /// Decodes the first frame with the file's own pixel format. Only 8-bit and 16-bit
            /// single-channel data fills values. Other formats give an all-zero image whose bits
            /// equal the format's bits per pixel.
            /// </summary>
            public static ImgF Load(string filename)
            {
                lock (_ReadLock)
                {
                    string metadata = "";
                    // FileShare.Read lets other readers open the file at the same time.
                    using (System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        string extension = System.IO.Path.GetExtension(filename).ToUpper();
                        BitmapFrame bmp = null;
                        if (extension == ".TIF" || extension == ".TIFF")
                        {
                            // PreservePixelFormat keeps gray 8-bit or 16-bit data as it is instead
                            // of converting it.
                            bmp = new System.Windows.Media.Imaging.TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
                        }
                        else if (extension == ".JPG" || extension == ".JPEG")
                        {
                            bmp = new System.Windows.Media.Imaging.JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
                        }
                        else if (extension == ".PNG")
                        {
                            bmp = new System.Windows.Media.Imaging.PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
                        }
                        // Extensions with no decoder return null.
                        if (bmp == null) return null;
                        int width = bmp.PixelWidth, height = bmp.PixelHeight;
                        int bits = bmp.Format.BitsPerPixel;
                        ImgF result = new ImgF(width, height, 0, bits);
                        // Stride assumes whole bytes per pixel and no row padding.
                        int stride = width * (bmp.Format.BitsPerPixel / 8);
                        byte[] buffer = new byte[height * stride];
                        // CopyPixels runs while the stream is still open inside the using block.
                        bmp.CopyPixels(new System.Windows.Int32Rect(0, 0, width, height), buffer, stride, 0);
                        if (bits == 8)
                        {
                            for (int i = 0; i < buffer.Length; i++)
                            {
                                result.Values[i] = buffer[i];
                            }
                        }

                        if (bits == 16)
                        {
                            for (int i = 0; i < buffer.Length / 2; i++)
                            {
                                // Little-endian samples: bytes 0x34, 0x12 give 0x34 + 256*0x12 =
                                // 4660.
                                result.Values[i] = buffer[i * 2] + 256 * buffer[i * 2 + 1];
                            }
                        }

                        // try to read context from the image
                        try
                        {
                            // http://www.awaresystems.be/imaging/tiff/tifftags/privateifd/cz_lsmtiff/lsminfo.html
                            var metaTiff = (System.Windows.Media.Imaging.BitmapMetadata)bmp.Metadata;
                            // Queries one private tag in the first IFD as a string. A non-string
                            // value gives null through the `as` cast.
                            string patch = "/ifd/{ushort=34682}";
                            if (metaTiff.ContainsQuery(patch))
                            {
                                metadata = metaTiff.GetQuery(patch) as string;
                                result.contextAsString = metadata;
                            }
                        }
                        catch (Exception exc)
                        {
                            // A missing or unreadable tag is only logged, and the pixel data is
                            // still returned.
                            AutoFunctionLibrarySem.Infrastructure.Logging.Logger.LogException(exc, "Error Metadata missing");
                        }

                        return result;
                    }
                }
            }




            /// <summary>
            /// Writes a binary PGM (P5) with header maxval 2^bits − 1. 16-bit samples go out
            /// most significant byte first, as the PGM format expects.
            /// OpenOrCreate does not truncate an existing larger file.
            /// </summary>
            public static void SavePGM(ImgF im, string filename)
            {
                // color is fixed at 1, so the branch below always picks P5, the single-channel
                // binary format.
                int format = 5;
                int color = 1;
                int maxcol = im.CalculateIntegerMaxColor();


                if (color == 1)
                {
                    format = 5;
                }
                else if (color == 3)
                {
                    format = 6;
                }
                else format = 5;
                // A 640x480 8-bit image gets the header "P5\n#test\n640 480\n255\n", where the
                // second line is a PGM comment.
                string strhead = string.Format("P{0}\n#test\n{1} {2}\n{3}\n", format, im.Width, im.Height, maxcol);
                using (var file = new System.IO.FileStream(filename, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
                {
                    using (var bin = new System.IO.BinaryWriter(file))
                    {
                        // save header
                        byte[] head = System.Text.ASCIIEncoding.ASCII.GetBytes(strhead);
                        // The pixel bytes follow the header with no padding. Depths other than 8
                        // or 16 write only the header.
                        bin.Write(head, 0, head.Length);
                        if (color == 1)
                        {

                            if (im.bits == 8)
                            {
                                // actually image saving
                                for (int iy = 0; iy < im.h; iy++)
                                {
                                    for (int ix = 0; ix < im.w; ix++)
                                    {
                                        // The cast drops fractions, so normalised data should be
                                        // scaled to 0–255 first.
                                        bin.Write((byte)im.d[iy * im.w + ix]);
                                    }
                                }
                            }
                            if (im.bits == 16)
                            {
                                // actually image saving
                                for (int iy = 0; iy < im.h; iy++)
                                {
                                    for (int ix = 0; ix < im.w; ix++)
                                    {
                                        // The cast drops fractions before the value is split into
                                        // high and low bytes.
                                        UInt16 v = (UInt16)im.d[iy * im.w + ix];
                                        bin.Write((byte)(v >> 8));
                                        bin.Write((byte)(v & 255));
                                    }
                                }
                            }
                        }
                    }
                }
            }





        }
    }
}

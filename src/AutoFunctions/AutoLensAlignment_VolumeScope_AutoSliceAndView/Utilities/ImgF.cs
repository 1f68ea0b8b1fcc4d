/*
 * Holds a grayscale image as a flat row-major float array with a width, a height and a nominal bit
 * depth. It provides pixel arithmetic, statistics, a global and a windowed structural similarity
 * score, convolution, bicubic resizing, rotation, a three-pass box approximation of Gaussian blur,
 * a radix-2 FFT used for phase correlation, and file loading and saving through the WPF imaging
 * codecs. Methods named get_X return a new image built on EmptyClone, while the matching
 * unprefixed method overwrites Values in place and returns this so calls can be chained. Binary
 * operations index both operands with the first operand's length, so callers must pass images of
 * equal size. Bits is carried through clones and drives max-color scaling, the SSIM constants and
 * the encoding on save, but changing it never rescales Values.
 */
using Fei.Imaging;
using System;
using System.Text;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView.Utilities
{
    public class ImgF
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Nominal sample depth; CreateFrom, FromArray, Load and SavePGM handle only 8 and 16, and
        /// CalculateIntegerMaxColor derives 2^Bits-1 from it.
        /// </summary>
        public int Bits { get; private set; }
        /// <summary>
        /// Free text carried with the image: CreateFrom copies it from the source and Load fills it
        /// from file metadata, but EmptyClone, Clone and SwapImage do not carry it over.
        /// </summary>
        public string ContextAsString { get; set; }
        /// <summary>
        /// Row-major pixels of length Width*Height; pixel (x, y) sits at index y*Width + x.
        /// </summary>
        public float[] Values { get; private set; }

        /// <summary>
        /// Allocates a Width*Height buffer; a non-zero default_val fills every pixel with it,
        /// otherwise the pixels start at zero.
        /// </summary>
        public ImgF(int width, int height, float default_val = 0f, int default_bits = 8, string sContextAsString = "")
        {
            Initialize(width, height, default_val, default_bits, sContextAsString);
        }

        /// <summary>
        /// Only relabels the depth for gray8 or gray16, leaving Bits unchanged for any other
        /// Bitness. Pixel values are not rescaled, so a pixel of 255 stays 255 after switching to
        /// 16 bits.
        /// </summary>
        public ImgF ChangeBits(Bitness bitness)
        {
            if (bitness == Bitness.gray8) Bits = 8;
            if (bitness == Bitness.gray16) Bits = 16;
            return this;
        }

        /// <summary>
        /// Same size and Bits, all pixels zero and ContextAsString empty; every get_ method and
        /// every operator builds its result on this.
        /// </summary>
        public ImgF EmptyClone()
        {
            return new ImgF(Width, Height, 0f, Bits);
        }


        /// <summary>
        /// Copies the pixel values into a new buffer; ContextAsString comes back empty because
        /// EmptyClone does not pass it on.
        /// </summary>
        public ImgF Clone()
        {
            var res = EmptyClone();
            for(int i = 0; i < Values.Length; i++)
            {
                res.Values[i] = Values[i];
            }
            return res;
        }

        private void Initialize(int width, int height, float default_val = 0f, int default_bits = 8, string sContextAsString = "")
        {
            Width = width; Height = height; Bits = default_bits;
            Values = new float[Width * Height];
            ContextAsString = sContextAsString;
            // A zero default needs no loop because a new float array is already zero-filled.
            if (default_val != 0f)
            {
                for (int i = 0; i < Values.Length; i++)
                {
                    Values[i] = default_val;
                }
            }
        }

        /// <summary>
        /// Largest integer sample for the depth, e.g. Bits=8 gives 255 and Bits=16 gives 65535; a
        /// non-positive depth yields 1, so callers that divide by it never divide by zero.
        /// </summary>
        private int CalculateIntegerMaxColor()
        {
            if (Bits <= 0) return 1;
            return (int)Math.Pow(2, Bits) - 1;
        }

        /// <summary>
        /// Copies an 8- or 16-bit source image pixel by pixel into a new ImgF. It can divide every
        /// sample by 2^Bits-1 to map it into [0,1], and it takes ContextAsString from the source.
        /// </summary>
        public unsafe static ImgF CreateFrom(AdornedImage adim, bool divideAllValuesByMaxColor=false)
        {
            int width = adim.Image.Descriptor.Width, height = adim.Image.Descriptor.Height, bits = adim.Image.Descriptor.Bits;
            int pixNum = width * height;
            // Whole bytes per sample: 8 bits gives 1 and 16 gives 2, while depths of 24 or 32 give
            // 3 or 4, match neither branch below and leave every pixel zero.
            int pixelSize = bits / 8;

            var im = new ImgF(width, height, 0f, bits);
            // With normalization on, a 16-bit sample of 32768 becomes 32768/65535 ≈ 0.5; otherwise
            // the divisor is 1 and raw counts are kept.
            float maxColor = divideAllValuesByMaxColor ? im.CalculateIntegerMaxColor() : 1;

            if (pixelSize == 1)
            {
                using (var readAccessor = adim.Image.GetReadAccess<byte>())
                {
                    // The pointer walks pixNum consecutive samples from the start of the buffer,
                    // so rows are read as if packed with no padding between them.
                    var ptr = (byte*)readAccessor.Ptr(0);
                    for (int i = 0; i < pixNum; i++)
                    {
                        byte val = *ptr;
                        im.Values[i] = (float)val / maxColor;
                        ptr++;
                    }
                }
            }

            if (pixelSize == 2)
            {
                using (var readAccessor = adim.Image.GetReadAccess<ushort>())
                {
                    var ptr = (ushort*)readAccessor.Ptr(0);
                    for (int i = 0; i < pixNum; i++)
                    {
                        ushort val = *ptr;
                        im.Values[i] = (float)val / maxColor;
                        ptr++;
                    }
                }
            }

            im.ContextAsString = adim.ContextAsString;
            return im;
        }

        #region Algebra

        /// <summary>
        /// Returns the sample variance (divisor N-1) and outputs the mean in one pass. Values are
        /// shifted by the first pixel before summing, which keeps the sums small when all pixels
        /// sit near a large offset and limits float cancellation. An empty image returns 0 for
        /// both.
        /// </summary>
        public float Variance_Mean(out float mean)
        {
            float N = Width * Height;
            float sum = 0;
            float sum2 = 0;

            if (N == 0)
            {
                mean = 0;
                return 0;
            }
            float val0 = Values[0];
            for(int i = 0; i < Values.Length; i++)
            {
                float v = Values[i]- val0;
                sum += v;
                sum2 += v * v;
            }

            // Example: values 10, 12, 14 shift to 0, 2, 4, giving sum=6, sum2=20 and N=3; the mean
            // is 10+6/3 = 12 and the variance is (20 - 36/3)/2 = 4.
            mean = val0+sum / N;
            return (sum2 - sum * sum / N) / (N - 1);
        }

        public float Variance()
        {
            float m;
            return Variance_Mean(out m);
        }

        /// <summary>
        /// Plain single-pass average with no shift, unlike Variance_Mean.
        /// </summary>
        public float Mean()
        {
            float sum = 0;
            for(int i = 0; i < Values.Length; i++)
            {
                var v = Values[i];
                sum += v;
            }
            return sum/Values.Length;
        }

        /// <summary>
        /// In place v → a*v + b; e.g. a=0.5, b=0.5 maps a [-1,1] range onto [0,1], which is how
        /// SSIM_map rescales its map.
        /// </summary>
        public ImgF ScaleAndAddValue(float a = 1f, float b = 0f)
        {
            for(int i = 0; i < Values.Length; i++)
            {
                Values[i] = a * Values[i] + b;
            }
            return this;
        }

        /// <summary>
        /// The result takes a's size and Bits, and b must have at least as many pixels; like every
        /// operator here it allocates a new image and leaves both inputs untouched.
        /// </summary>
        public static ImgF operator +(ImgF a, ImgF b)
        {
            var res = a.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = a.Values[i] + b.Values[i];
            }
            return res;
        }

        /// <summary>
        /// Pixel-by-pixel product rather than a matrix product; SSIM_map relies on this to form
        /// local squares and cross terms.
        /// </summary>
        public static ImgF operator *(ImgF a, ImgF b)
        {
            var res = a.EmptyClone();
            for(int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = a.Values[i] * b.Values[i];
            }
            return res;
        }

        /// <summary>
        /// Same result as a * b but called on the left operand; PhaseCorrelation uses it to build
        /// the cross-power spectrum without touching the input spectra.
        /// </summary>
        public ImgF get_Mul(ImgF b)
        {
            var res = EmptyClone();
            for(int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = this.Values[i] * b.Values[i];
            }
            return res;
        }

        /// <summary>
        /// In-place counterpart of get_Mul: overwrites this image with the products and returns it.
        /// </summary>
        public ImgF Mul(ImgF b)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i] * b.Values[i];
            }
            return this;
        }

        /// <summary>
        /// New image holding this + b per pixel; size and Bits come from this.
        /// </summary>
        public ImgF get_Add(ImgF b)
        {
            var res = EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = this.Values[i] + b.Values[i];
            }
            return res;
        }

        /// <summary>
        /// In place this + b; PhaseCorrelation chains it onto a fresh get_Mul result, so no input
        /// spectrum is modified.
        /// </summary>
        public ImgF Add(ImgF b)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i] + b.Values[i];
            }
            return this;
        }

        /// <summary>
        /// New image holding this - b per pixel.
        /// </summary>
        public ImgF get_Sub(ImgF b)
        {
            var res = EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = this.Values[i] - b.Values[i];
            }
            return res;
        }

        /// <summary>
        /// In place this - b, returning this for chaining.
        /// </summary>
        public ImgF Sub(ImgF b)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i] - b.Values[i];
            }
            return this;
        }

        /// <summary>
        /// Returns alpha1*this + alpha2*b + beta per pixel; e.g. alpha1=1, alpha2=-1 gives a
        /// difference image and alpha1=alpha2=0.5 the average.
        /// </summary>
        public ImgF get_LinearCombine(ImgF b, float alpha1, float alpha2, float beta=0)
        {
            var res = EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = alpha1 * this.Values[i] + alpha2 * b.Values[i] + beta;
            }
            return res;
        }

        /// <summary>
        /// In-place version of get_LinearCombine; b is only read.
        /// </summary>
        public ImgF LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = alpha1 * Values[i] + alpha2 * b.Values[i] + beta;
            }
            return this;
        }


        /// <summary>
        /// Binary subtraction; SSIM_map's -= statements go through this operator.
        /// </summary>
        public static ImgF operator -(ImgF a, ImgF b)
        {
            var res = a.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = a.Values[i] - b.Values[i];
            }
            return res;
        }

        /// <summary>
        /// Scalar scaling into a new image; the next operator gives the same result with the
        /// operands swapped.
        /// </summary>
        public static ImgF operator *(ImgF a, float b)
        {
            var res = a.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = b * a.Values[i];
            }
            return res;
        }

        public static ImgF operator *(float b, ImgF a)
        {
            var res = a.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = b * a.Values[i];
            }
            return res;
        }

        /// <summary>
        /// Division by zero follows float rules, giving infinities or NaN rather than throwing.
        /// </summary>
        public static ImgF operator /(ImgF a, float b)
        {
            var res = a.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = a.Values[i] / b;
            }
            return res;
        }

        /// <summary>
        /// In-place scalar division; a zero divisor gives ±Infinity or NaN per pixel.
        /// </summary>
        public ImgF Div(float b)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i] / b;
            }
            return this;
        }
        /// <summary>
        /// Per-pixel division in place; pixels where b is zero become ±Infinity or NaN.
        /// </summary>
        public ImgF Div(ImgF b)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i] / b.Values[i];
            }
            return this;
        }

        /// <summary>
        /// Unary negation into a new image.
        /// </summary>
        public static ImgF operator -(ImgF a)
        {
            var res = a.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = -a.Values[i];
            }
            return res;
        }

        /// <summary>
        /// Math.Pow per pixel in place; negative bases with non-integer exponents give NaN.
        /// </summary>
        public ImgF Pow(float pow)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = (float)Math.Pow(Values[i], pow);
            }
            return this;
        }

        public ImgF get_Pow(float pow)
        {
            var res = this.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = (float)Math.Pow(this.Values[i], pow);
            }
            return res;
        }

        /// <summary>
        /// Squares in place by direct multiplication instead of going through Math.Pow.
        /// </summary>
        public ImgF Sqr()
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i]*Values[i];
            }
            return this;
        }


        public ImgF get_Sqr()
        {
            var res = this.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = this.Values[i] * this.Values[i];
            }
            return res;
        }

        /// <summary>
        /// Natural logarithm in place; zero pixels become -Infinity and negative ones NaN.
        /// </summary>
        public ImgF log()
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = (float)Math.Log(Values[i]);
            }
            return this;
        }

        /// <summary>
        /// Copying variant of log with the same edge cases.
        /// </summary>
        public ImgF get_Log()
        {
            var res = this.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = (float)Math.Log(this.Values[i]);
            }
            return res;
        }

        /// <summary>
        /// Square root in place; negative pixels become NaN.
        /// </summary>
        public ImgF Sqrt()
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = (float)Math.Sqrt(Values[i]);
            }
            return this;
        }

        public ImgF get_Sqrt()
        {
            var res = this.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = (float)Math.Sqrt(this.Values[i]);
            }
            return res;
        }


        /// <summary>
        /// Zero-padded 2-D convolution. For each output pixel the kernel indices run backwards (kY,
        /// kX), so the kernel is flipped as in true convolution rather than correlation, and
        /// neighbours outside the image contribute nothing. The output has im1's size and Bits.
        /// </summary>
        public static ImgF Convolute(ImgF im1, ImgF kernel)
        {
            var im2 = im1.EmptyClone();

            int kernelSize = kernel.Width;
            int kernelSize_2 = kernel.Height;
            int size = im1.Width;
            int size_2 = im1.Height;

            for (int y = 0; y < size_2; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The sum is accumulated in double before the final cast back to float.
                    double sum = 0;
                    for (int i = 0; i < kernelSize_2; i++) //para cada posicion del kernel
                    {
                        int kY = kernelSize_2 - 1 - i;
                        for (int j = 0; j < kernelSize; j++)
                        {
                            int kX = kernelSize - 1 - j;
                            // The kernel centre is at half its size rounded down; for an 11-wide
                            // kernel j=0 reads x-5 and j=10 reads x+5.
                            int currX = x + (j - kernelSize / 2);
                            int currY = y + (i - kernelSize_2 / 2);
                            // Samples outside the image are skipped, which is the same as a zero
                            // border, so near the edges a positive kernel yields smaller sums than
                            // in the interior.
                            if (currY >= 0 && currY < size_2 && currX >= 0 && currX < size)
                            {
                                sum += im1.Values[currY * size + currX] * kernel.Values[kY * kernelSize + kX]; //kX y kY son posiciones dentro de X e Y con respecto al kernel.
                            }
                        }
                    }
                    im2.Values[y * size + x] = (float)sum;
                }
            }
            return im2;
        }

        /// <summary>
        /// Same zero-padded scheme as Convolute but with the kernel indexed directly, i.e.
        /// correlation; for a symmetric kernel such as the uniform or Gaussian SSIM window both
        /// give the same result.
        /// </summary>
        public static ImgF Convolute1(ImgF im1, ImgF kernel)
        {
            ImgF im2 = im1.EmptyClone();
            int kernelSize = kernel.Width;
            int kernelSizeY = kernel.Height;
            int size = im1.Width;
            int height = im1.Height;

            for (int y = 0; y < height; y++) // Rows
            {
                for (int x = 0; x < size; x++) // Cols
                {
                    double sum = 0;
                    int countNonNull = 0;
                    for (int ky = 0; ky < kernelSizeY; ky++) //para cada posicion del kernel
                    {
                        for (int kx = 0; kx < kernelSize; kx++)
                        {
                            int currX = x + (kx - kernelSize / 2);
                            int currY = y + (ky - kernelSizeY / 2);
                            if (currY >= 0 && currY < height && currX >= 0 && currX < size)
                            {
                                sum += im1.Values[currY * size + currX] * kernel.Values[ky * kernelSize + kx];
                                countNonNull += 1;
                            }
                        }
                    }
                    im2.Values[y * size + x] = (float)sum;
                }
            }
            return im2;
        }

        /// <summary>
        /// Delegates to the static global SSIM with this image as the first argument.
        /// </summary>
        public float SSIM(ImgF other, float k1 = 0.01f, float k2 = 0.03f)
        {
            return SSIM(this, other, k1, k2);
        }

        /// <summary>
        /// Fills row y from x1 to x2 inclusive. The endpoints may come in either order and are
        /// clipped to the image, and a row outside the image does nothing.
        /// </summary>
        public void HLine(int x1, int x2, int y, float value)
        {
            if (y < 0 || y >= Height) return;
            if (x1 > x2)
            {
                int t = x1; x1 = x2; x2 = t;
            }
            x1 = Math.Max(x1, 0);
            x2 = Math.Min(x2, Width - 1);
            for ( ;x1 <= x2;x1++)
            {
                Values[y * Width + x1] = value;
            }
        }

        /// <summary>
        /// Column counterpart of HLine: fills column x from y1 to y2 inclusive, with the same
        /// swapping and clipping.
        /// </summary>
        public void VLine(int x, int y1, int y2, float value)
        {
            if (x < 0 || x >= Width) return;
            if (y1 > y2)
            {
                int t = y1; y1 = y2; y2 = t;
            }
            y1 = Math.Max(y1, 0);
            y2 = Math.Min(y2, Height - 1);
            for (; y1 <= y2; y1++)
            {
                Values[y1 * Width + x] = value;
            }
        }

        /// <summary>
        /// Paints a frame thickness pixels wide on all four borders; e.g. thickness 2 on a 10x10
        /// image sets rows 0, 1, 8, 9 and columns 0, 1, 8, 9. Out-of-range lines are clipped or
        /// skipped by HLine and VLine, so a thickness of half the size or more fills the whole
        /// image.
        /// </summary>
        public void MakeEdge(int thickness, float value)
        {
            for(int i = 0; i < thickness; i++)
            {
                HLine(0,Width-1,i,value);
                HLine(0,Width-1,Height - 1 - i, value);
            }

            for (int i = 0; i < thickness; i++)
            {
                VLine(i,0, Height - 1, value);
                VLine(Width-1-i, 0, Height - 1, value);
            }
        }

        /// <summary>
        /// Global structural similarity over the whole image as one window. The means, sample
        /// variances and the covariance of the centred images combine into the luminance-contrast
        /// product, and the result is mapped from [-1,1] to [0,1] by (1+s)/2. C1 and C2 use img1's
        /// max color, so both images need raw counts at img1's depth.
        /// </summary>
        public static float SSIM(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            var MAX = img1.CalculateIntegerMaxColor();
            float mu1;
            var s1_2 = img1.Variance_Mean(out mu1);
            var mu1_2 = mu1 * mu1;
            float mu2;
            var s2_2 = img2.Variance_Mean(out mu2);
            var mu2_2 = mu2 * mu2;
            var img1_0 = img1.Clone();
            img1_0.ScaleAndAddValue(1, -mu1); // img1-mu1
            var img2_0 = img2.Clone();
            img2_0.ScaleAndAddValue(1, -mu2); // img2-mu2
            // The product operator needs both centred images to be the same size; their covariance
            // is the mean of the pixel products.
            var p12 = (img1_0 * img2_0).Mean(); // ((img1-mu1)*(img2-mu2)).Mean()

            // For 16-bit images with the defaults, C1 = (0.01*65535)^2 ≈ 4.3e5 and C2 =
            // (0.03*65535)^2 ≈ 3.9e6, so the stabilizers grow with the depth.
            float C1 = (float)Math.Pow(k1 * MAX, 2);
            float C2 = (float)Math.Pow(k2 * MAX, 2);
            float C1inv = 1 / (mu1_2 + mu2_2 + C1);
            float C2inv = 1 / (s1_2 + s2_2 + C2);
            float ssim = (2 * mu1 * mu2 + C1) * (2 * p12 + C2) * C1inv * C2inv;
            // Example: identical images give ssim=1 and return 1, while strongly anti-correlated
            // ones approach -1 and return about 0.
            return (1f + ssim) / 2f;
        }

        #region SSIMM

        /// <summary>
        /// WARNING!! This function asumes the imgs are in grayscale.
        /// </summary>
        /// <param name="img1"></param>
        /// <param name="img2"></param>
        /// <param name="k1"></param>
        /// <param name="k2"></param>
        /// <returns></returns>
        public static float SSIM1(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            // Discards the map and returns only the mean score.
            ImgF ssim_map = null;
            return SSIM_map(img1, img2, out ssim_map, k1, k2);
        }

        /// <summary>
        /// WARNING!! This function asumes the imgs are in grayscale.
        /// </summary>
        /// <param name="img1"></param>
        /// <param name="img2"></param>
        /// <param name="ssim_map"></param>
        /// <param name="k1"></param>
        /// <param name="k2"></param>
        /// <returns></returns>
        public static float SSIM_map(ImgF img1, ImgF img2, out ImgF ssim_map, float k1 = 0.01f, float k2 = 0.03f)
        {
            // A null input, or a mismatch in size or depth, returns 0 with a null map instead of
            // throwing.
            if (img1 == null || img2 == null || img1.Width != img2.Width || img1.Height != img2.Height || img1.Bits != img2.Bits)
            {
                ssim_map = null;
                return 0;
            }
            double sigma = 1.5;
            int window_size = 11;
            int gaussianWindow = 0;

            double _K1 = 0.01;			// default settings
            double _K2 = 0.03;			//
            // f is the scale relative to a 256-row height: a 1024-row image gives f=4 and is
            // resized to a quarter of its width, while images under 256 rows are used at full
            // size.
            double f = img1.Height / (double)256;
            int bitsPerPixel = img1.Bits;
            // The constants follow img1's bit depth; for 16-bit input C1 = (65535*0.01)^2 ≈ 4.3e5.
            double C1 = ((double)Math.Pow(2, bitsPerPixel) - 1d) * _K1;		// max fxd value
            C1 *= C1;	// C1 (default (255 x 0.01)^2 = 6.5)
            double C2 = ((double)Math.Pow(2, bitsPerPixel) - 1d) * _K2;
            C2 *= C2;	// C2 (default (255 x 0.03)^2 = 58.5)

            // Kernel //

            ImgF window = new ImgF(window_size, window_size);                     // convolution matrix for local (windowed) statistics : 11x11
            // weights and window hold the same 11x11 kernel; only window is used by the
            // convolutions below.
            ImgF weights = new ImgF(window_size, window_size);                    // convolution matrix for local (windowed) statistics : 11x11
            int window_size2 = window_size * window_size;

            // The Gaussian branch sets each weight to exp(-d²/(2σ²)) by squared distance from the
            // centre, then divides all weights by their total so they sum to 1.
            if (gaussianWindow != 0)
            {
                double denominator = 0;
                int midpoint = window_size / 2;			// midpoint refers to the central point of the window
                double sigma_2 = sigma * sigma;
                double distance_2 = 0;
                for (int y = 0; y < window_size; y++)
                {
                    for (int x = 0; x < window_size; x++)
                    {
                        distance_2 = Math.Abs(x - midpoint) * Math.Abs(x - midpoint) + Math.Abs(y - midpoint) * Math.Abs(y - midpoint);
                        int i = y * window_size + x;
                        weights.Values[i] = (float)(Math.Exp(-0.5 * distance_2 / sigma_2));
                        denominator += weights.Values[i];
                    }
                }
                for (int n = 0; n < weights.Values.Length; n++)
                {
                    weights.Values[n] = (float)((double)weights.Values[n] / denominator);
                    window.Values[n] = weights.Values[n];
                }
            }
            else    // Uniform low-pass filter
            {
                // Every weight is 1/121, so convolving with window gives the plain 11x11 local
                // mean.
                for(int n = 0; n < weights.Values.Length; n++)
                {
                    weights.Values[n] = (float)((double)1 / window_size2);
                    window.Values[n] = weights.Values[n];
                }
            }

            // Down-sampling and Low-pass filtering

            ImgF img1_;
            ImgF img2_;

            if (f < 1)
            {
                img1_ = img1.Clone();
                img2_ = img2.Clone();
            }
            else
            {
                int width_ = (int)(img1.Width / f);
                // bicubicresize keeps the aspect ratio, e.g. a 1024x1024 image with f=4 becomes
                // 256x256.
                img1_ = bicubicresize(img1, width_);
                img2_ = bicubicresize(img2, width_);
            }

            // pixels1_ and pixels2_ are further copies of the resized images used for the squared
            // and cross terms.
            ImgF pixels1_ = img1_.Clone();
            ImgF pixels2_ = img2_.Clone();

            // Z-mask (local statistics)

            /*https://en.wikipedia.org/wiki/Convolution
             * h(x,y) = f(x, y) * g(x, y) = sum_[s = -a to a] sum_[t = -b to b] {f(s, t) * w(x-s , y-t)}
             */

            ImgF mu1 = Convolute(img1_.Clone(), window);
            // mu1 and mu2 are the local means of each image under the window, at the resized size.
            ImgF mu2 = Convolute(img2_.Clone(), window);

            ImgF mu1_2 = mu1 * mu1;                // Hadamard square (entry-wise product)
            ImgF mu2_2 = mu2 * mu2;                //
            ImgF mu1_mu2 = mu1 * mu2;          // Hadamard product

            ImgF img1_2_ = pixels1_ * pixels1_; // pixels of the Hadamard square of the down-sampled images
            ImgF img2_2_ = pixels2_ * pixels2_;
            ImgF img1_img2_ = pixels1_ * pixels2_; // pixels of the Hadamard product of the down-sampled images

            // These hold the windowed means of x², y² and xy; subtracting the squared local means
            // below turns them into local variances and covariance.
            ImgF sigma1_2 = Convolute(img1_2_, window);
            ImgF sigma2_2 = Convolute(img2_2_, window);
            ImgF sigma12 = Convolute(img1_img2_, window);

            // Formula C.16, pp.1076 from Wang et al. 2004 (ssim1)
            sigma1_2 -= mu1_2;       // sigma1_2 = sigma1_2 - mu1_2;
            // Each -= goes through the binary operator, so it allocates a fresh image and rebinds
            // the local rather than updating in place.
            sigma2_2 -= mu2_2;       // sigma2_2 = sigma2_2 - mu2_2;
            sigma12 -= mu1_mu2;     // sigma12 = sigma12 - mu1_mu2;

            // Formula 13, pp.1004 from Wang et al. 2004 (ssim)
            ssim_map = new ImgF(img1_.Width, img1_.Height);
            // Accumulated in double so that summing many per-pixel scores loses little precision.
            double ssimm = 0;
            for (int i = 0; i < ssim_map.Values.Length; i++)
            {
                // Per-pixel SSIM; identical images give 1 at every pixel because numerator and
                // denominator coincide.
                double val = ((2 * mu1_mu2.Values[i] + C1) * (2 * sigma12.Values[i] + C2)) / ((mu1_2.Values[i] + mu2_2.Values[i] + C1) * (sigma1_2.Values[i] + sigma2_2.Values[i] + C2));
                ssim_map.Values[i] = (float)val;
                ssimm += val;
            }
            // N is the resized pixel count, matching the map's length.
            float N = img1_.Width * img1_.Height;
            float mean_ssim = (float)ssimm / N;

            // The map is remapped to [0,1] only after the mean is taken, so mean_ssim stays in
            // [-1,1] until the return applies the same (1+s)/2 mapping.
            ssim_map.ScaleAndAddValue(0.5f, 0.5f);

            return (1f + mean_ssim) / 2f;
        }

        /// <summary>
        /// Takes (y, x) in that order; out-of-range coordinates read as 0, which gives
        /// bicubicresize zero padding at the borders.
        /// </summary>
        public float GetPixel(int y, int x)
        {
            if (x >= 0 && y >= 0 && x < Width && y < Height)
            {
                return Values[y * Width + x];
            }
            return 0;
        }

        /// <summary>
        /// Same (y, x) order with no bounds check; an x past the width silently reads from the next
        /// row, and indices outside the array throw.
        /// </summary>
        public float GetPixelUnsafe(int y, int x)
        {
            return Values[y * Width + x];
        }


        /// <summary>
        /// Positive part max(x, 0); written as !(x &gt; 0), so NaN also maps to 0.
        /// </summary>
        private static float P(float x)
        {
            if (!(x > 0)) return 0;
            return x;
        }

        /// <summary>
        /// Cubic B-spline kernel built from truncated cubes: R(0) = (8-4)/6 = 2/3, R(±1) = 1/6, and
        /// R is zero for |x| ≥ 2.
        /// </summary>
        private static float R(float x)
        {
            float a = P(x + 2);
            float b = P(x + 1);
            float c = P(x + 0);
            float d = P(x - 1);
            return (1 / 6.0f) * (a * a * a - 4 * b * b * b + 6 * c * c * c - 4 * d * d * d);
        }

        /// <summary>
        /// Resamples to dest_width with the same factor on both axes, so the aspect ratio is kept.
        /// Each output pixel sums a 4x4 source neighbourhood weighted by R, with samples outside
        /// the source read as 0. Example: 1000x800 resized to 250 uses factor 4 and gives 250x200.
        /// </summary>
        public static ImgF bicubicresize(ImgF im, int dest_width)
        {
            int width = im.Width; int height = im.Height;
            float factorX = (float)width / dest_width;
            float factorY = factorX;
            int dest_height = (int)(height / factorY);

            ImgF dest = new ImgF(dest_width, dest_height, 0, im.Bits);

            for (int row = 0; row < dest_height; ++row)
            {
                for (int col = 0; col < dest_width; ++col)
                {
                    // The source position is col*factor with no half-pixel centring, and xDist is
                    // its fractional part in [0,1).
                    int xBicubic = (int)(factorX * col);
                    int yBicubic = (int)(factorY * row);

                    float xDist = (factorX * col) - xBicubic;
                    float yDist = (factorY * row) - yBicubic;

                    float sum = 0;

                    for (int m = -1; m <= 2; ++m)
                    {
                        for (int n = -1; n <= 2; ++n)
                        {
                            // The weights over m=-1..2 sum to 1 for any offset; with xDist=0 they
                            // are 1/6, 2/3, 1/6 and 0, so even an exact grid hit is slightly
                            // smoothed.
                            sum += im.GetPixel(yBicubic + n, xBicubic + m) * R(m - xDist) * R(yDist - n);

                        }
                    }
                    dest.Values[row * dest_width + col] = sum;
                }
            }

            return dest;
        }

        #endregion SSIMM

        #endregion Algebra

        #region Loading Saving


        /// <summary>
        /// Converts between ImgF and WPF bitmaps and files. Loads and saves are each serialized by
        /// their own static lock, so a load can still run while a save is in progress.
        /// </summary>
        private class FormatExporter
        {
            private static readonly object _ReadLock = new object();
            private static readonly object _WriteLock = new object();

            public static System.Windows.Media.Imaging.BitmapSource FromArray(ImgF im)
            {
                // Values are cast, not rounded or clamped, so normalized [0,1] images must be
                // scaled to 255 or 65535 before saving or they come out nearly black.
                System.Windows.Media.PixelFormat fmt = System.Windows.Media.PixelFormats.Default;
                var tamAgrPix = im.Bits / 8;
                byte[] bytes_ = new byte[im.Width * im.Height * tamAgrPix];
                if (tamAgrPix == 1)
                {
                    fmt = System.Windows.Media.PixelFormats.Gray8;
                    for (int i = 0; i < im.Values.Length; i++)
                    {
                        bytes_[i] = (byte)im.Values[i];
                    }
                }
                if (tamAgrPix == 2)
                {
                    fmt = System.Windows.Media.PixelFormats.Gray16;
                    for (int i = 0; i < im.Values.Length; i++)
                    {
                        var value = (ushort)im.Values[i];
                        // Gray16 takes little-endian samples, low byte first, so 0x1234 is stored
                        // as 0x34 then 0x12.
                        bytes_[2 * i] = (byte)(value & 255);
                        bytes_[2 * i + 1] = (byte)(value >> 8);
                    }
                }
                var wr = new System.Windows.Media.Imaging.WriteableBitmap(im.Width, im.Height, 96, 96, fmt, null);
                // The stride is the byte count per row, width times bytes per pixel, with no row
                // padding.
                wr.WritePixels(new System.Windows.Int32Rect(0, 0, im.Width, im.Height), bytes_, (int)tamAgrPix * im.Width, 0);
                return wr;
            }

            /// <summary>
            /// Chooses the encoder from the extension, ignoring case. PGM and PNM go to SavePGM,
            /// and an unrecognized extension writes nothing and raises no error.
            /// </summary>
            public static void Save(ImgF im, string filename)
            {
                lock (_WriteLock)
                {
                    string extensionMayus = System.IO.Path.GetExtension(filename).ToUpper();

                    if (extensionMayus == ".PGM" || extensionMayus == ".PNM")
                    {
                        SavePGM(im, filename);
                        return;
                    }

                    System.Windows.Media.Imaging.BitmapFrame vf = null;
                    System.Windows.Media.Imaging.BitmapEncoder encoder = null;

                    vf = System.Windows.Media.Imaging.BitmapFrame.Create(FromArray(im));

                    if (extensionMayus == ".JPG" || extensionMayus == ".JPEG")
                    {
                        // JPEG is lossy even at quality 90, so reloading will not reproduce the
                        // pixel values exactly.
                        encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder()
                        {
                            Frames = { vf },
                            QualityLevel = 90
                        };
                    }

                    else if (extensionMayus == ".TIF" || extensionMayus == ".TIFF")
                    {
                        encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder()
                        {
                            Frames = { vf }
                        };
                    }

                    else if (extensionMayus == ".PNG")
                    {
                        encoder = new System.Windows.Media.Imaging.PngBitmapEncoder()
                        {
                            Frames = { vf }
                        };
                    }

                    if (encoder != null)
                    {
                        using (var fstream = System.IO.File.Create(filename))
                        {
                            encoder.Save(fstream);
                        }
                    }
                }
            }

            /// <summary>
            /// Decodes the first frame of a TIFF, JPEG or PNG without converting its pixel format,
            /// so the depth follows the file; other extensions return null.
            /// </summary>
            public static ImgF Load(string filename)
            {
                lock (_ReadLock)
                {
                    string strContext = "";
                    ImgF im;
                    using (System.IO.Stream imageStreamSource = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        string extensionMayus = System.IO.Path.GetExtension(filename).ToUpper();
                        System.Windows.Media.Imaging.BitmapSource src = null;
                        if (extensionMayus == ".TIF" || extensionMayus == ".TIFF")
                        {
                            System.Windows.Media.Imaging.TiffBitmapDecoder decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(imageStreamSource, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                            System.Windows.Media.Imaging.BitmapFrame bitmapFrame = decoder.Frames[0];
                            src = bitmapFrame;
                        }
                        else if (extensionMayus == ".JPG" || extensionMayus == ".JPEG")
                        {
                            System.Windows.Media.Imaging.JpegBitmapDecoder decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(imageStreamSource, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                            var bitmapFrame = decoder.Frames[0];
                            src = bitmapFrame;
                        }
                        else if (extensionMayus == ".PNG")
                        {
                            System.Windows.Media.Imaging.PngBitmapDecoder decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(imageStreamSource, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                            var bitmapFrame = decoder.Frames[0];
                            src = bitmapFrame;
                        }
                        if (src == null) return null;

                        int width = src.PixelWidth;
                        int height = src.PixelHeight;

                        int bits = src.Format.BitsPerPixel;
                        im = new ImgF(width, height, 0, bits);
                        // The stride assumes whole bytes per pixel and no row padding.
                        var stride = width * (src.Format.BitsPerPixel / 8);
                        var bytes_ = new byte[height * stride];

                        System.Windows.Int32Rect rcOrigen = new System.Windows.Int32Rect(0, 0, width, height);
                        src.CopyPixels(rcOrigen, bytes_, stride, 0);

                        // 8-bit frames copy one byte per pixel, and 16-bit ones combine two bytes
                        // low-first, e.g. 0x34, 0x12 gives 4660; other depths such as colour
                        // formats leave Values at zero.
                        if (bits == 8)
                        {
                            for (int i = 0; i < bytes_.Length; i++)
                            {
                                im.Values[i] = bytes_[i];
                            }
                        }
                        if (bits == 16)
                        {
                            for (int i = 0; i < bytes_.Length / 2; i++)
                            {
                                im.Values[i] = bytes_[2 * i] + 256 * bytes_[2 * i + 1];
                            }
                        }

                        // Try to extract the context stored in the image metadata
                        try
                        {
                            // The cast or the query can throw for files without this metadata; the
                            // catch logs it and the pixels are returned anyway with an empty
                            // context.
                            var vbmd = (System.Windows.Media.Imaging.BitmapMetadata)src.Metadata;
                            var strToTry = "/ifd/{ushort=34682}";
                            if (vbmd.ContainsQuery(strToTry))
                            {
                                strContext = vbmd.GetQuery(strToTry) as string;
                                im.ContextAsString = strContext;
                            }
                        }
                        catch (Exception Ex)
                        {
                            AutoFunctionLibrarySem.Infrastructure.Logging.Logger.LogException(Ex, "Error Metadata missing");
                        }
                    }
                    return im;
                }
            }

            /// <summary>
            /// Writes a binary PGM: a text header with the magic number, a comment line, width,
            /// height and maximum value, then the raw samples row by row.
            /// </summary>
            public static void SavePGM(ImgF im, string filename)
            {
                int magic;
                int channels = 1;
                if (channels == 1)
                {
                    magic = 5;
                }
                else if (channels == 3)
                {
                    magic = 6;
                }
                else
                {
                    magic = 5;
                }
                // The header's maximum follows Bits, 255 or 65535, which tells readers whether
                // each sample takes one or two bytes.
                int max_color = im.CalculateIntegerMaxColor();
                string cabecera = string.Format("P{0}\n#test\n{1} {2}\n{3}\n", magic, im.Width, im.Height, max_color);
                using (System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(fs))
                    {
                        byte[] bytes_parameters = System.Text.Encoding.ASCII.GetBytes(cabecera);
                        writer.Write(bytes_parameters, 0, bytes_parameters.Length);
                        if (channels == 1)
                        {
                            if (im.Bits == 8)
                            {
                                for (int h = 0; h < im.Height; ++h)
                                {
                                    for (int w = 0; w < im.Width; ++w)
                                    {
                                        // The cast does not clamp, so the values must already lie
                                        // in 0..255.
                                        writer.Write((byte)im.Values[h * im.Width + w]);

                                    }
                                }
                            }
                            if (im.Bits == 16)
                            {
                                for (int h = 0; h < im.Height; ++h)
                                {
                                    for (int w = 0; w < im.Width; ++w)
                                    {
                                        // PGM stores 16-bit samples most significant byte first.
                                        var sample = (UInt16)im.Values[h * im.Width + w];
                                        // The high byte is written before the low one, the reverse
                                        // of the Gray16 buffer in FromArray.
                                        writer.Write((byte)(sample >> 8));
                                        writer.Write((byte)(sample & 255));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts TIFF, JPEG and PNG; PGM files can be saved but are not read back here, and other
        /// extensions return null.
        /// </summary>
        public static ImgF Load(string filename)
        {
            var extensionMayus = System.IO.Path.GetExtension(filename).ToUpper();
            if (extensionMayus == ".TIF" || extensionMayus == ".TIFF")
            {
                ImgF im = FormatExporter.Load(filename);
                return im;
            }
            if (extensionMayus == ".JPG" || extensionMayus == ".JPEG")
            {
                ImgF im = FormatExporter.Load(filename);
                return im;
            }
            if (extensionMayus == ".PNG")
            {
                ImgF im = FormatExporter.Load(filename);
                return im;
            }
            return null;
        }

        /// <summary>
        /// Format follows the file extension; see FormatExporter.Save.
        /// </summary>
        public void Save(string newfile)
        {
            ImgF.FormatExporter.Save(this, newfile);
        }


        #endregion Loading Saving

        #region Simple Image processing

        /// <summary>
        /// The default maxcolor of 1 suits normalized images, while raw 8-bit data needs 255, e.g.
        /// 200 becomes 55.
        /// </summary>
        public ImgF Invert(float maxcolor=1f)
        {
            for(int i = 0; i < Values.Length; i++)
            {
                Values[i] = maxcolor - Values[i];
            }
            return this;
        }

        public ImgF get_Invert(float maxcolor = 1f)
        {
            var res = EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = maxcolor - Values[i];
            }
            return res;
        }

        /// <summary>
        /// Only values strictly greater than the threshold map to over, so a pixel equal to it gets
        /// under.
        /// </summary>
        public ImgF Binarize(float threshold = .5f, float under = 0f, float over = 1f)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = Values[i] > threshold ? over : under;
            }
            return this;
        }

        public ImgF get_Binarize(float threshold = .5f, float under = 0f, float over = 1f)
        {
            var res = this.EmptyClone();
            for (int i = 0; i < res.Values.Length; i++)
            {
                res.Values[i] = Values[i] > threshold ? over : under;
            }
            return res;
        }

        /// <summary>
        /// Computes the rotated copy and then adopts its buffer through SwapImage.
        /// </summary>
        public ImgF Rotate(double angle_deg, float default_color = 0f)
        {
            ImgF img2 = get_Rotate(angle_deg, default_color);
            SwapImage(img2);
            return this;
        }

        /// <summary>
        /// Maps back from the output: each destination pixel (j, i) is rotated about the centre
        /// into source coordinates truncated to integers, so the output has no holes. Sources that
        /// fall off the image get default_color.
        /// </summary>
        public ImgF get_Rotate(double angle_deg, float default_color = 0f)
        {
            double angle_rad = angle_deg * Math.PI / 180;
            double sin = Math.Sin(angle_rad);
            double cos = Math.Cos(angle_rad);
            // Clone gives the right size and Bits; every pixel is overwritten below.
            var img2 = this.Clone();
            for (int i = 0; i < this.Height; i++)
            {
                for (int j = 0; j < this.Width; j++)
                {
                    // Xr = X - W/2
                    // Yr = H/2 - Y
                    // X’r= Xr . cos(a) + Yr .sin(a)
                    // Y’r= -Xr . sin(a) + Yr . cos(a)
                    // X’ = X’r+W/2
                    // Y’ = H/2 – Y’r
                    int X_new = (int)(cos * (j - this.Width / 2) + sin * (this.Height / 2 - i) + this.Width / 2);
                    // With angle 0 on a 100x100 image, sin=0 and cos=1 give X_new=j and Y_new=i,
                    // an exact copy.
                    int Y_new = (int)(this.Height / 2 - (-sin * (j - this.Width / 2) + cos * (this.Height / 2 - i)));

                    float pix_val = default_color;
                    if (X_new >= 0 && X_new < Width && Y_new >= 0 && Y_new < Height)
                        pix_val = this.Values[Y_new * Width + X_new];
                    img2.Values[i * Width + j] = pix_val;
                }
            }
            return img2;
        }

        /// <summary>
        /// Builds an ImgCplx from this image and returns the result of its FFT.
        /// </summary>
        public ImgCplx get_FFT()
        {
            var im_complex = new ImgCplx(this);
            var res = im_complex.FFT();
            return res;
        }


        /// <summary>
        /// Transforms real and imag in place as one complex image; both need real's Width*Height
        /// pixels, and each side must be a power of two.
        /// </summary>
        public static void DoFFT(ImgF real, ImgF imag, FFTDirection dir)
        {
            ImgF.customFFT.fft2D(dir, real.Values, imag.Values, real.Width, real.Height);
        }


        public class customFFT
        {
            /// <summary>
            /// In-place iterative radix-2 transform of the complex sequence (x, y): a bit-reversal
            /// permutation, then log2(n) butterfly stages. Twiddle factors are updated by
            /// recurrence rather than by calling sin and cos per element. FORWARD uses the negative
            /// exponent and divides by n at the end, while the inverse is left unscaled.
            /// </summary>
            public static void fft1D(FFTDirection dir, float[] x, float[] y)
            {
                // The evenness check lets n=6 through, so the power-of-two loop below is what
                // rejects such sizes; n=1 is odd and throws here.
                if (x.Length != y.Length || x.Length % 2 != 0)
                    throw new Exception("Arrays are not of same size, or have odd size");

                long n = x.Length;
                long n2, i1, l1, ll;
                float c1, c2, tx, ty, t1, t2, u1, u2, z;

                // Calculate the number of butterfly stages.
                long m = 0;
                // Finds m = log2(n): for n=8, j goes 2, 4, 8 and m ends at 3.
                long j = 1;
                while (j < n)
                {
                    j *= 2;
                    m++;
                }

                if (j != n)
                {
                    throw new Exception("size must by power of 2");
                }

                long i, k, l;

                /* Do the bit reversal permutation. */
                n2 = n >> 1;
                // i tracks the bit-reversed index of k, and swapping only when k < i exchanges
                // each pair once; for n=8, 1 (001) swaps with 4 (100) and 3 (011) with 6 (110).
                i = 0;
                for (k = 0; k < n - 1; k++)
                {
                    if (k < i)
                    {
                        tx = x[k];
                        ty = y[k];
                        x[k] = x[i];
                        y[k] = y[i];
                        x[i] = tx;
                        y[i] = ty;
                    }
                    j = n2;
                    while (j <= i)
                    {
                        i -= j;
                        j /= 2;
                    }
                    i += j;
                }

                // (c1, c2) is the unit twiddle step for the stage. It starts at angle π (−1, 0)
                // and is halved after each stage, giving steps of π, π/2, π/4 and so on.
                c1 = -1.0f;
                c2 = 0.0f;
                ll = 1;
                for (l = 0; l < m; l++)
                {
                    // l1 is the butterfly span and ll the group length, and u = (u1, u2) is
                    // rotated by the step after each j.
                    l1 = ll;
                    ll *= 2;
                    u1 = (float)1;
                    u2 = (float)0;
                    for (j = 0; j < l1; j++)
                    {
                        for (i = j; i < n; i += ll)
                        {
                            i1 = i + l1;
                            t1 = u1 * x[i1] - u2 * y[i1];
                            t2 = u1 * y[i1] + u2 * x[i1];
                            x[i1] = x[i] - t1;
                            y[i1] = y[i] - t2;
                            x[i] += t1;
                            y[i] += t2;
                        }
                        z = u1 * c1 - u2 * c2;
                        u2 = u1 * c2 + u2 * c1;
                        u1 = z;
                    }
                    // Half-angle update: sin(θ/2) = sqrt((1 - cos θ)/2), cos(θ/2) = sqrt((1 + cos
                    // θ)/2), with the sine negated for FORWARD; c2 is computed first because both
                    // formulas use the old c1.
                    c2 = (float)Math.Sqrt((1.0 - c1) / 2.0);
                    if ((int)dir == (int)FFTDirection.FORWARD) // FORWARD
                        c2 = -c2;
                    c1 = (float)Math.Sqrt((1.0 + c1) / 2.0);
                }
                if ((int)dir == (int)FFTDirection.FORWARD) // FORWARD
                {
                    for (i = 0; i < n; i++)
                    {
                        // Example: four samples of 1 transform to 4, 0, 0, 0, and this division
                        // leaves 1 at index 0.
                        x[i] /= n;
                        y[i] /= n;
                    }
                }
            }

            /// <summary>
            /// Separable 2-D transform on row-major arrays: every row is transformed in place, then
            /// every column through temporary buffers. nx and ny must each be a power of two and
            /// the arrays must hold nx*ny items.
            /// </summary>
            public static void fft2D(FFTDirection dir, float[] cRe, float[] cIm, int nx, int ny)
            {
                int i, j;
                float[] real;
                float[] imag;

                real = new float[nx];
                imag = new float[nx];
                for (j = 0; j < ny; j++)
                {
                    for (i = 0; i < nx; i++)
                    {
                        real[i] = cRe[j * nx + i];
                        imag[i] = cIm[j * nx + i];
                    }
                    fft1D(dir, real, imag);
                    for (i = 0; i < nx; i++)
                    {
                        cRe[j * nx + i] = real[i];
                        cIm[j * nx + i] = imag[i];
                    }
                }
                real = new float[ny];
                imag = new float[ny];
                for (i = 0; i < nx; i++)
                {
                    for (j = 0; j < ny; j++)
                    {
                        real[j] = cRe[j * nx + i];
                        imag[j] = cIm[j * nx + i];
                    }
                    fft1D(dir, real, imag);
                    for (j = 0; j < ny; j++)
                    {
                        cRe[j * nx + i] = real[j];
                        cIm[j * nx + i] = imag[j];
                    }
                }
            }
        }

        /// <summary>
        /// Only FORWARD flips the twiddle sign and applies the 1/n scaling in fft1D.
        /// </summary>
        public enum FFTDirection
        {
            FORWARD = 0,
            BACKWORD = 1
        }

        /// <summary>
        /// Copies the newW x newH block whose top-left corner is (x1, y1), keeping Bits. There is
        /// no clipping, so the block must lie inside the image or the copy reads neighbouring rows
        /// or throws.
        /// </summary>
        public ImgF SubImage(int x1, int y1, int newW, int newH)
        {
            ImgF img2 = new ImgF(newW, newH, 0f, Bits);
            for (int Y = 0; Y < newH; Y++)
            {
                for (int X = 0; X < newW; X++)
                {
                    img2.Values[Y * newW + X] = Values[(Y + y1) * Width + (X + x1)];
                }
            }
            return img2;
        }

        /// <summary>
        /// Returns the (x, y) of the largest value. Ties keep the first in row-major order because
        /// the comparison is strict, and the (0,0) clause seeds the search, so an all-NaN image
        /// returns (0,0); an empty image returns (-1,-1).
        /// </summary>
        public System.Drawing.PointF LocalizeMaximum()
        {
            int x = -1;
            int y = -1;
            float val = float.MinValue;
            for (int Y = 0; Y < Height; Y++)
            {
                for (int X = 0; X < Width; X++)
                {
                    float val1 = Values[Y * Width + X];
                    if (val1 > val || (X == 0 && Y == 0))
                    {
                        val = val1;
                        x = X;
                        y = Y;
                    }

                }
            }
            return new System.Drawing.PointF(x, y);
        }

        /// <summary>
        /// Estimates the integer translation between two images of equal power-of-two size. It
        /// multiplies the FFT of img1 by the conjugate FFT of img2, inverse-transforms the product
        /// and takes the position of the peak.
        /// </summary>
        public static System.Drawing.PointF PhaseCorrelation(ImgF img1, ImgF img2)
        {
            /* Arrays to store FFT results for each image */
            var res_FFT_img1 = img1.get_FFT();
            var IntensityReal1 = res_FFT_img1.Re;
            var IntensityImag1 = res_FFT_img1.Im;

            var res_FFT_img2 = img2.get_FFT();

            /* Conjugate of (real+imaginary) for Second Fourier wave */

            res_FFT_img2.Conj();
            // Conj is applied to img2's own transform, so its Re and Im are read only after
            // conjugation.
            var IntensityReal2c = res_FFT_img2.Re;
            var IntensityImag2c = res_FFT_img2.Im;
            // Ysi * Xs
            // Yri * Xi

            // RealPart = YsiXs - YriXi
            // ImagPart = YriXs + YsiXi

            var realPart = IntensityReal1.get_Mul(IntensityReal2c).Sub(IntensityImag1.get_Mul(IntensityImag2c));
            // Complex product (a+ib)(c+id) with d already conjugated: real = ac - bd, imag = bc +
            // ad.
            var imagPart = IntensityImag1.get_Mul(IntensityReal2c).Add(IntensityReal1.get_Mul(IntensityImag2c));

            /* Inverse FFT for the above obtained result	*/

            var res = ImgCplx.MakeFromTwoImagesNoCopy(realPart, imagPart).IFFT();
            // Only the real part of the inverse transform is searched for the peak.
            var FFTReal = res.Re;

            /* Maximum value represents Maximum Phase Correlation */

            var point = FFTReal.LocalizeMaximum();

            // Peak indices past the midpoint wrap to negative shifts; on a 256-wide result, a peak
            // at x=250 means -6.
            if (point.X > FFTReal.Width / 2f)
                point.X = point.X - FFTReal.Width;
            if (point.Y > FFTReal.Height / 2f)
                point.Y = point.Y - FFTReal.Height;
            return point;
        }

        /// <summary>
        /// Adopts the other image's buffer and shape without copying, so both objects then share
        /// the same Values array; ContextAsString is left as it was.
        /// </summary>
        private void SwapImage(ImgF im)
        {
            Values = im.Values;
            Width = im.Width;
            Height = im.Height;
            Bits = im.Bits;
        }

        /// <summary>
        /// Blurs in place by adopting the buffer produced by get_Blur.
        /// </summary>
        public ImgF Blur(float r)
        {
            ImgF res = get_Blur(r);
            SwapImage(res);
            return this;
        }

        /// <summary>
        /// source is a scratch copy because gaussBlur_4 overwrites its input buffer between passes,
        /// and the result lands in res.
        /// </summary>
        public ImgF get_Blur(float r)
        {
            ImgF source = Clone();
            ImgF res = EmptyClone();
            gaussBlur_4(source.Values, res.Values, Width, Height, r);
            return res;
        }


        /// <summary>
        /// Picks n odd box widths whose successive application approximates a Gaussian of the given
        /// sigma: the first m boxes use width wl and the rest wl+2. Example: sigma=2, n=3 gives
        /// wl=floor(sqrt(17))=4, made odd to 3, and wu=5; m = Math.Round(-24/-16 = 1.5) = 2 by
        /// banker's rounding, so the widths are 3, 3, 5.
        /// </summary>
        private static float[] boxesForGauss(float sigma, int n)
        {
            int wl = (int)Math.Floor(Math.Sqrt(((12.0f * sigma * sigma / n) + 1.0f)));
            if (wl % 2 == 0)
            {
                wl--;
            }
            int wu = wl + 2;

            double m = Math.Round((12.0f * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) / (-4 * wl - 4));

            float[] sizes = new float[n];
            for (int i = 0; i < n; i++)
            {
                sizes[i] = (i < m ? wl : wu);
            }
            return sizes;
        }

        /// <summary>
        /// Three box passes ping-pong between the two buffers and end in tcl, with scl overwritten
        /// along the way; each radius is (width-1)/2, e.g. width 5 gives 2.
        /// </summary>
        private static void gaussBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            float[] bxs = boxesForGauss(r, 3);
            boxBlur_4(scl, tcl, w, h, (bxs[0] - 1.0f) / 2.0f);
            boxBlur_4(tcl, scl, w, h, (bxs[1] - 1.0f) / 2.0f);
            boxBlur_4(scl, tcl, w, h, (bxs[2] - 1.0f) / 2.0f);
        }

        /// <summary>
        /// Copies the source into the target, then runs a horizontal pass back into scl and a
        /// vertical pass into tcl, so tcl holds the two-pass result and scl the intermediate.
        /// </summary>
        private static void boxBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            for (int i = 0; i < scl.Length; i++) tcl[i] = scl[i];
            boxBlurH_4(tcl, scl, w, h, r);
            boxBlurT_4(scl, tcl, w, h, r);
        }

        /// <summary>
        /// Running-sum horizontal box filter whose cost per pixel does not depend on the radius.
        /// Each row starts with the window centred on its first pixel, and the edges are padded by
        /// repeating the first (fv) and last (lv) values. Each step adds one sample on the right
        /// and drops one on the left.
        /// </summary>
        private static void boxBlurH_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // iarr normalizes by the window length 2r+1, e.g. r=2 divides by 5.
            float iarr = 1.0f / (r + r + 1.0f);
            for (int i = 0; i < h; i++)
            {
                int ti = i * w;
                int li = ti;
                int ri = (int)(ti + r);
                float fv = scl[ti];
                float lv = scl[ti + w - 1];
                // r+1 copies of the first value stand in for the pixels before the row start, and
                // the next loop adds the first r real samples.
                float val = (r + 1.0f) * fv;
                for (int j = 0; j < r; j++)
                {
                    val += scl[ti + j];
                }
                for (int j = 0; j <= r; j++)
                {
                    val += scl[ri++] - fv;
                    tcl[ti++] = val * iarr;
                }
                // The three loops write r+1, w-2r-1 and r outputs, w in total; their counters are
                // floats because r is a float.
                for (float j = r + 1; j < w - r; j++)
                {
                    val += scl[ri++] - scl[li++];
                    tcl[ti++] = val * iarr;
                }
                for (float j = w - r; j < w; j++)
                {
                    val += lv - scl[li++];
                    tcl[ti++] = val * iarr;
                }
            }
        }

        /// <summary>
        /// Vertical counterpart of boxBlurH_4: the same running sum, stepping by w down each column
        /// and padding with the column's first and last values.
        /// </summary>
        private static void boxBlurT_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            float iarr = 1.0f / (r + r + 1.0f);
            for (int i = 0; i < w; i++)
            {
                int ti = i;
                int li = ti;
                int ri = (int)(ti + r * w);
                float fv = scl[ti];
                float lv = scl[ti + w * (h - 1)];
                float val = (r + 1.0f) * fv;
                for (int j = 0; j < r; j++)
                {
                    val += scl[ti + j * w];
                }
                for (int j = 0; j <= r; j++)
                {
                    val += scl[ri] - fv;
                    tcl[ti] = val * iarr;
                    ri += w;
                    ti += w;
                }
                for (float j = r + 1; j < h - r; j++)
                {
                    val += scl[ri] - scl[li];
                    tcl[ti] = val * iarr;
                    li += w;
                    ri += w;
                    ti += w;
                }
                for (float j = h - r; j < h; j++)
                {
                    val += lv - scl[li];
                    tcl[ti] = val * iarr;
                    li += w;
                    ti += w;
                }
            }
        }

        #endregion Simple Image processing
    }
}

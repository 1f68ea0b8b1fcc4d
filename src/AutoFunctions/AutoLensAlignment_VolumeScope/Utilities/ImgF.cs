/*
 * Holds a single-channel image as a row-major float array with a width, height and nominal bit
 * depth, and provides arithmetic, filtering, resampling, similarity scores, FFT and file I/O on
 * it. Pixels come in through CreateFrom (from an adorned image), Load (TIFF, JPEG or PNG through
 * the nested exporter) or the constructor, and go out through Save or the Values array. A method
 * named get_X returns a new image built with EmptyClone, while the matching X overwrites this
 * instance's pixels and returns it for chaining. The bit depth sets the maximum color that SSIM,
 * SavePGM and normalized loading use, so it has to match the range the pixel values actually
 * occupy. The blur and FFT helpers work directly on raw float arrays handed to them by the
 * instance methods.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Point = System.Drawing.PointF;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Utilities
{
    public class ImgF
    {
        /// <summary>
        /// Nominal bit depth. It does not constrain the stored floats, but it selects the 8- or
        /// 16-bit paths when saving and gives the maximum color 2^bits - 1.
        /// </summary>
        int bits = 0;
        public int Width
        {
            get
            {
                return w;
            }
        }
        public int Height
        {
            get
            {
                return h;
            }
        }
        public int Bits
        {
            get
            {
                return bits;
            }
        }
        /// <summary>
        /// Changes only the bit-depth label and leaves pixel values as they are. A Bitness other
        /// than gray8 or gray16 leaves bits unchanged.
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
        /// Free-form text carried over from the source image or from file metadata. Clone,
        /// EmptyClone and every arithmetic result start with an empty string instead.
        /// </summary>
        string contextAsString = "";
        public string ContextAsString
        {
            get
            {
                return contextAsString;
            }
            set { contextAsString = value; }
        }

        /// <summary>
        /// Exposes the live pixel array, indexed as y * Width + x, so writes through it change this
        /// image.
        /// </summary>
        public float[] Values
        {
            get { return d; }
        }

        public ImgF(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
        {
            Initialize(width, height, default_val, default_bits, sContextAsString);
        }
        /// <summary>
        /// Returns an image of the same size and bit depth with every pixel zero. ContextAsString
        /// is not copied.
        /// </summary>
        public ImgF EmptyClone()
        {
            ImgF img = new ImgF(w, h, 0, Bits);
            return img;
        }
        public ImgF Clone()
        {
            ImgF img = new ImgF(w, h, 0, Bits);
            for (int i = 0; i < d.Length; i++)
            {
                img.d[i] = d[i];
            }
            return img;
        }

        int w = 0;
        int h = 0;
        /// <summary>
        /// Pixel storage of length w * h. SwapImage can replace it with another image's array.
        /// </summary>
        float[] d;

        /// <summary>
        /// The fill loop runs only for a nonzero default_val, because a newly allocated float array
        /// is already all zeros.
        /// </summary>
        void Initialize(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
        {
            this.w = width;
            this.h = height;
            this.bits = default_bits;
            this.d = new float[w * h];
            this.contextAsString = sContextAsString;
            if (default_val != 0)
            {
                for (int i = 0; i < d.Length; i++)
                    d[i] = default_val;
            }
        }
        /// <summary>
        /// Largest integer value for the bit depth, e.g. 8 bits gives 255 and 16 bits gives 65535.
        /// A depth of zero or less falls back to 1.
        /// </summary>
        int CalculateIntegerMaxColor()
        {
            if (Bits <= 0)
                return 1;
            return (int)Math.Pow(2, Bits) - 1;
        }

        /// <summary>
        /// Copies an 8- or 16-bit source image into floats; any other byte count per pixel skips
        /// both loops and leaves an all-zero image of the right size. With
        /// divideAllValuesByMaxColor the values are scaled into 0..1, e.g. a 16-bit sample of 32768
        /// becomes 32768 / 65535 ≈ 0.5. The pointer reads expect width * height samples packed row
        /// after row.
        /// </summary>
        public unsafe static ImgF CreateFrom(Fei.Imaging.AdornedImage adim, bool divideAllValuesByMaxColor = false)
        {
            int width = adim.Image.Descriptor.Width, height = adim.Image.Descriptor.Height;
            int bits = adim.Image.Descriptor.Bits;
            int size = width * height;

            int img_bytesPerPixel = bits / 8;
            ImgF img = new ImgF(width, height, 0, bits);

            // CalculateIntegerMaxColor reads img's bits, which the constructor has just set from
            // the descriptor.
            float maxcolor = divideAllValuesByMaxColor ? img.CalculateIntegerMaxColor() : 1f;

            if (img_bytesPerPixel == 1)
            {
                using (Fei.Imaging.RawImage.ReadAccessor<byte> img_reader = adim.Image.GetReadAccess<byte>())
                {
                    byte* img_ptr = (byte*)img_reader.Ptr(0);
                    for (int i = 0; i < size; i++)
                    {
                        byte value = *img_ptr++;
                        img.d[i] = value / maxcolor;
                    }
                }
            }
            if (img_bytesPerPixel == 2)
            {
                using (Fei.Imaging.RawImage.ReadAccessor<ushort> img_reader = adim.Image.GetReadAccess<ushort>())
                {
                    ushort* img_ptr = (ushort*)img_reader.Ptr(0);
                    for (int i = 0; i < size; i++)
                    {
                        ushort value = *(img_ptr++);
                        img.d[i] = value / maxcolor;
                    }
                }
            }
            img.contextAsString = adim.ContextAsString;
            return img;
        }
        /// <summary>
        /// Returns the sample variance (divided by n - 1) and passes the mean out. Each pixel is
        /// first shifted by the first pixel's value, which keeps the sums small and limits float
        /// cancellation. For pixels 10, 12, 14 the shifted values are 0, 2, 4, giving sum 6 and sum
        /// of squares 20. The mean is 10 + 6/3 = 12 and the variance is (20 - 36/3) / 2 = 4.
        /// </summary>
        public float Variance_Mean(out float mean)
        {
            float n = (w * h);
            float sum = 0f;
            float sum2 = 0f;
            // An empty image returns zero for both variance and mean instead of dividing by zero.
            if (n == 0)
            {
                mean = 0;
                return 0;
            }
            float base_val = d[0];
            for (int i = 0; i < d.Length; i++)
            {
                var v = d[i] - base_val;
                sum += v;
                sum2 += v * v;
            }
            mean = base_val + sum / n;
            return (sum2 - sum * sum / n) / (n - 1);
        }
        public float Variance()
        {
            float mean;
            return Variance_Mean(out mean);
        }
        /// <summary>
        /// Plain arithmetic mean over all pixels. For an image with no pixels this is 0/0, which is
        /// NaN in float arithmetic.
        /// </summary>
        public float Mean()
        {
            float s = 0;
            foreach (var v in d)
            {
                var value = v;
                s += value;
            }
            return s / d.Length;
        }

        /// <summary>
        /// Applies value = scale * value + offset in place. SSIM calls it with scale 1 and offset
        /// -mean to centre an image, and SSIM_map calls it with 0.5, 0.5 to remap its map.
        /// </summary>
        public ImgF ScaleAndAddValue(float scale = 1f, float offset = 0)
        {
            for (int i = 0; i < d.Length; i++)
            {
                float value = d[i];
                d[i] = scale * value + offset;
            }
            return this;
        }
        /// <summary>
        /// Pixelwise sum. The result takes a's size and bit depth, and b must have at least as many
        /// pixels as a.
        /// </summary>
        public static ImgF operator +(ImgF a, ImgF b)
        {
            ImgF img = a.EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = a.d[i] + b.d[i];
            }
            return img;
        }
        public static ImgF operator *(ImgF a, ImgF b)
        {
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = a.d[i] * b.d[i];
            }
            return im;
        }
        /// <summary>
        /// get_Mul, get_Add and get_Sub allocate a new result, like the operators do, while Mul,
        /// Add and Sub overwrite this image. All of them index b by this image's length, so b must
        /// be at least as large.
        /// </summary>
        public ImgF get_Mul(ImgF b)
        {
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = d[i] * b.d[i];
            }
            return im;
        }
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
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = d[i] + b.d[i];
            }
            return im;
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
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = d[i] - b.d[i];
            }
            return im;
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
        /// alpha1 * this + alpha2*b + beta
        /// </summary>
        /// <param name="b"></param>
        /// <param name="alpha1"></param>
        /// <param name="alpha2"></param>
        /// <param name="beta"></param>
        /// <returns></returns>
        public ImgF get_LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0f)
        {
            // Allocates the result. With alpha1 = 1, alpha2 = -1 and beta = 0 it gives the same
            // values as get_Sub(b).
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = alpha1 * d[i] + alpha2 * b.d[i] + beta;
            }
            return im;
        }
        /// <summary>
        /// alpha1 * this + alpha2*b + beta
        /// </summary>
        /// <param name="b"></param>
        /// <param name="alpha1"></param>
        /// <param name="alpha2"></param>
        /// <param name="beta"></param>
        /// <returns></returns>
        public ImgF LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0f)
        {
            // Each d[i] is read before it is overwritten, so passing this image as b is well
            // defined; e.g. alpha1 = alpha2 = 0.5 then leaves the values unchanged.
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = alpha1 * d[i] + alpha2 * b.d[i] + beta;
            }
            return this;
        }
        public static ImgF operator -(ImgF a, ImgF b)
        {
            ImgF img = a.EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = a.d[i] - b.d[i];
            }
            return img;
        }
        /// <summary>
        /// Scalar multiply. The float-first overload below gives the same result, so either operand
        /// order works.
        /// </summary>
        public static ImgF operator *(ImgF a, float b)
        {
            ImgF img = a.EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = b * a.d[i];
            }
            return img;
        }

        public static ImgF operator *(float b, ImgF a)
        {
            ImgF img = a.EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = b * a.d[i];
            }
            return img;
        }
        /// <summary>
        /// Division by zero follows IEEE float rules and gives infinity or NaN rather than
        /// throwing.
        /// </summary>
        public static ImgF operator /(ImgF a, float b)
        {
            ImgF img = a.EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = a.d[i] / b;
            }
            return img;
        }
        public ImgF Div(float b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] / b;
            }
            return this;

        }
        /// <summary>
        /// In-place pixelwise division. A zero divisor gives infinity or NaN at that pixel.
        /// </summary>
        public ImgF Div(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] / b.d[i];
            }
            return this;

        }


        public static ImgF operator -(ImgF a)
        {
            ImgF img = a.EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = -a.d[i];
            }
            return img;
        }
        /// <summary>
        /// Math.Pow of a negative value with a non-integer exponent gives NaN, and that NaN stays
        /// in the image.
        /// </summary>
        public unsafe ImgF Pow(float pow)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)Math.Pow(d[i], pow);
            }
            return this;
        }
        public unsafe ImgF get_Pow(float pow)
        {
            ImgF img = EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = (float)Math.Pow(d[i], pow);
            }
            return img;
        }

        public ImgF Sqr()
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] * d[i];
            }

            return this;
        }
        public unsafe ImgF get_Sqr()
        {
            ImgF img = EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = d[i] * d[i];
            }

            return img;
        }

        /// <summary>
        /// Natural logarithm
        /// </summary>
        /// <returns></returns>
        public ImgF log()
        {
            // A zero pixel becomes negative infinity and a negative pixel becomes NaN.
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)Math.Log(d[i]);
            }

            return this;
        }
        /// <summary>
        /// Natural logarithm.
        /// </summary>
        /// <returns></returns>
        public unsafe ImgF get_Log()
        {
            ImgF img = EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = (float)Math.Log(d[i]);
            }

            return img;
        }


        /// <summary>
        /// A negative pixel becomes NaN.
        /// </summary>
        public ImgF Sqrt()
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)Math.Sqrt(d[i]);
            }

            return this;
        }
        public unsafe ImgF get_Sqrt()
        {
            ImgF img = EmptyClone();
            for (int i = 0; i < img.d.Length; i++)
            {
                img.d[i] = (float)Math.Sqrt(d[i]);
            }

            return img;
        }

        /// <summary>
        /// True 2-D convolution: the kernel is flipped in both axes (kos_x, kos_y) and centred at
        /// (kw/2, kh/2), and pixels outside the image count as zero. The output has the input
        /// image's size. With a 3x3 kernel, the kernel's bottom-right entry multiplies input pixel
        /// (x-1, y-1) at output (x, y).
        /// </summary>
        public static ImgF Convolute(ImgF im1, ImgF kernel)
        {
            ImgF im = im1.EmptyClone();
            int kw = kernel.w;
            int kh = kernel.h; // kernel size
            int iw = im1.w;
            int ih = im1.h; // image size

            int kw2 = kw / 2;
            int kh2 = kh / 2;

            for (int y = 0; y < ih; y++)
            {
                for (int x = 0; x < iw; x++)
                {
                    // The sum is kept in double to limit rounding over large kernels.
                    double sum = 0;
                    for (int ky = 0; ky < kh; ky++)
                    {
                        int kos_y = (kh - 1 - ky);
                        for (int kx = 0; kx < kw; kx++)
                        {
                            int kos_x = kw - 1 - kx;
                            int iy = y + (ky - kh2);
                            int ix = x + (kx - kw2);
                            if (iy >= 0 && iy < ih && ix >= 0 && ix < iw)
                            {
                                sum += im1.d[iy * iw + ix] * kernel.d[kos_y * kw + kos_x];
                            }
                        }
                    }
                    im.d[y * iw + x] = (float)sum;
                }
            }

            return im;
        }
        /// <summary>
        /// Same zero-padded window as Convolute but without flipping the kernel, i.e. a
        /// correlation. The two give identical results only for kernels that are symmetric under a
        /// 180-degree turn.
        /// </summary>
        public static ImgF Convolute1(ImgF im1, ImgF kernel)
        {
            ImgF im = im1.EmptyClone();
            int kw = kernel.w;
            int kh = kernel.h; // kernel size
            int iw = im1.w;
            int ih = im1.h; // image size

            for (int y = 0; y < ih; y++)
            {
                for (int x = 0; x < iw; x++)
                {
                    double sum = 0;
                    int cnt = 0;
                    for (int ky = 0; ky < kh; ky++)
                    {
                        for (int kx = 0; kx < kw; kx++)
                        {
                            int ix = x + (kx - kw / 2);
                            int iy = y + (ky - kh / 2);
                            if (ix >= 0 && ix < im1.w && iy >= 0 && iy < im1.h)
                            {
                                sum += im1.d[iy * iw + ix] * kernel.d[ky * kw + kx];
                                cnt++;
                            }
                        }
                    }
                    im.d[y * iw + x] = (float)sum;
                }
            }

            return im;
        }

        /// <summary>
        /// Instance form of the static SSIM, with this image supplying the bit depth for the
        /// constants.
        /// </summary>
        public float SSIM(ImgF other, float k1 = 0.01f, float k2 = 0.03f)
        {
            return ImgF.SSIM(this, other, k1, k2);
        }
        /// <summary>
        /// Draws a clipped horizontal run. The endpoints may come in either order, and a row
        /// outside the image draws nothing. E.g. x1 = 10, x2 = -5 on an 8-wide image is swapped and
        /// clipped to x = 0..7.
        /// </summary>
        public void HLine(int x1, int x2, int y, float value)
        {
            if (y < 0 || y >= h)
                return;
            if (x1 > x2)
            {
                int t = x1;
                x1 = x2; x2 = t;
            }
            //now x1<=x2
            x1 = Math.Max(x1, 0);
            x2 = Math.Min(x2, w - 1);

            for (int i = x1; i <= x2; i++)
            {
                d[y * w + i] = value;
            }
        }
        /// <summary>
        /// Vertical counterpart of HLine, with the same endpoint ordering and clipping.
        /// </summary>
        public void VLine(int x, int y1, int y2, float value)
        {
            if (x < 0 || x >= w)
                return;
            if (y1 > y2)
            {
                int t = y1;
                y1 = y2; y2 = t;
            }
            //now y1<=y2
            y1 = Math.Max(y1, 0);
            y2 = Math.Min(y2, h - 1);

            for (int i = y1; i <= y2; i++)
            {
                d[i * w + x] = value;
            }
        }

        /// <summary>
        /// Paints a frame thickness pixels wide: first the top and bottom rows, then the left and
        /// right columns. Because HLine and VLine clip, a thickness of at least half the image size
        /// simply fills the image.
        /// </summary>
        public void MakeEdge(int thickness, float value)
        {
            for (int i = 0; i < thickness; i++)
            {
                HLine(0, w - 1, i, value);
                HLine(0, w - 1, h - 1 - i, value);
            }
            for (int i = 0; i < thickness; i++)
            {
                VLine(i, 0, h - 1, value);
                VLine(w - 1 - i, 0, h - 1, value);
            }
        }
        /// <summary>
        /// Structur Similarity Measure
        /// 0 means completely dissimilar
        /// 1 means similar
        /// </summary>
        /// <param name="img1"></param>
        /// <param name="img2"></param>
        /// <param name="k1"></param>
        /// <param name="k2"></param>
        /// <returns></returns>
        public static float SSIM(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            // Global single-window SSIM built from whole-image means, variances and covariance.
            // The constants c1 = (k1 * maxcolor)^2 and c2 = (k2 * maxcolor)^2 come from img1's bit
            // depth; for 8 bits, c1 = 2.55^2 ≈ 6.50 and c2 = 7.65^2 ≈ 58.52.
            int maxcolor = img1.CalculateIntegerMaxColor();
            float mu1;
            float var1 = img1.Variance_Mean(out mu1);
            float mu1_sq = mu1 * mu1;
            float mu2;
            float var2 = img2.Variance_Mean(out mu2);
            float mu2_sq = mu2 * mu2;

            // The clones leave the inputs untouched while each is centred on its own mean. The
            // covariance is then the mean of the product of the two centred images.
            var img1_m = img1.Clone();
            img1_m.ScaleAndAddValue(1, -mu1);
            var img2_m = img2.Clone();
            img2_m.ScaleAndAddValue(1, -mu2);
            var sigma12 = (img1_m * img2_m).Mean();

            float c1 = (float)Math.Pow(k1 * maxcolor, 2);
            float c2 = (float)Math.Pow(k2 * maxcolor, 2);

            // l and cs hold the reciprocals of the two denominators, so ssim1 = (2 mu1 mu2 + c1)(2
            // sigma12 + c2) / ((mu1^2 + mu2^2 + c1)(var1 + var2 + c2)).
            float l = (1.0f / (mu1_sq + mu2_sq + c1));
            float cs = (1.0f / (var1 + var2 + c2));
            float ssim1 = ((2.0f * mu1 * mu2 + c1) * (2 * sigma12 + c2)) * l * cs;

            ///transform range to [0..1]
            return (1.0f + ssim1) / 2.0f;
        }
        /// <summary>
        /// Discards the map and returns only SSIM_map's overall score.
        /// </summary>
        public static float SSIM1(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            ImgF ssim;
            return SSIM_map(img1, img2, out ssim, k1, k2);
        }
        /// <summary>
        /// Local SSIM over an 11x11 window at every pixel. A null argument, or images that differ
        /// in size or bit depth, give 0 and a null map. Images at least 256 rows high are first
        /// resized with bicubicresize so the height becomes about 256. Both the returned score and
        /// the map are remapped with (1 + s) / 2.
        /// </summary>
        public static float SSIM_map(ImgF img1, ImgF img2, out ImgF ssim_map, float k1 = 0.01f, float k2 = 0.03f)
        {
            bool gaussianWeightened = false;
            double sigma = 1.5;
            int sz = 11;

            double K1 = 0.01;
            double K2 = 0.03;
            if (img1 == null || img2 == null || img1.w != img2.w || img1.h != img2.h || img1.Bits != img2.Bits)
            {
                ssim_map = null;
                return 0;
            }

            // downsample_target is the factor that brings the height to 256; e.g. h = 1024 gives
            // 4, and a 1024-wide image is resized to width 256. A factor below 1 means the images
            // are used at full size.
            double downsample_target = img1.h / 256.0;
            int nbits = img1.Bits;
            // C1 = ((2^bits - 1) * K1)^2. For 8 bits that is 2.55^2 = 6.5025, and C2 works out to
            // 7.65^2 = 58.5225.
            double C1 = (Math.Pow(2, nbits) - 1) * K1;
            C1 *= C1;

            double C2 = (Math.Pow(2, nbits) - 1) * K2;
            C2 *= C2;

            //first build the weights array
            ImgF weights = new ImgF(sz, sz);
            ImgF window = new ImgF(sz, sz);

            int N = sz * sz;
            // Gaussian branch: weight exp(-r^2 / (2 sigma^2)) at squared distance r^2 from the
            // centre, then divided by the total so the weights sum to 1.
            if (gaussianWeightened)
            {
                double sum = 0;
                int c = sz / 2;
                double ss = sigma * sigma;
                for (int y = 0; y < sz; y++)
                {
                    for (int x = 0; x < sz; x++)
                    {
                        int r2 = Math.Abs(x - c) * Math.Abs(x - c) + Math.Abs(y - c) * Math.Abs(y - c);
                        int os = y * sz + x;
                        float v = (float)Math.Exp(-0.5 * r2 / (ss));
                        window.d[os] = v;
                        sum += v;
                    }
                }
                //normalize weights
                for (int i = 0; i < window.d.Length; i++)
                {
                    window.d[i] = (float)(window.d[i] / sum);
                    weights.d[i] = (float)window.d[i];
                }
            }
            else //constant window
            {
                // Box window: every weight is 1/N (1/121 here), so convolving with it gives the
                // plain local mean.
                for (int i = 0; i < window.d.Length; i++)
                {
                    window.d[i] = (float)(1.0 / N);
                    weights.d[i] = (float)window.d[i];
                }
            }

            ImgF ref1, ref2;
            if (downsample_target < 1.0)
            {
                ref1 = img1.Clone();
                ref2 = img2.Clone();
            }
            else
            {
                int target_width = (int)(img1.w / downsample_target);
                ref1 = ImgF.bicubicresize(img1, target_width);
                ref2 = ImgF.bicubicresize(img2, target_width);
            }
            ImgF AA = ref1.Clone();
            ImgF BB = ref2.Clone();
            // Local means. Convolute zero-pads, so windows that overlap the border average in
            // zeros.
            ImgF img_mu1 = ImgF.Convolute(ref1.Clone(), weights);
            ImgF img_mu2 = ImgF.Convolute(ref2.Clone(), weights);

            ImgF img_mu1_sq = img_mu1 * img_mu1;
            ImgF img_mu2_sq = img_mu2 * img_mu2;
            ImgF img_mu1_mu2 = img_mu1 * img_mu2;
            var img_sigma1_sq = AA * AA;
            var img_sigma2_sq = BB * BB;
            var img_sigma12 = AA * BB;
            img_sigma1_sq = ImgF.Convolute(img_sigma1_sq, weights);
            img_sigma2_sq = ImgF.Convolute(img_sigma2_sq, weights);
            img_sigma12 = ImgF.Convolute(img_sigma12, weights);
            // Local variance and covariance as E[XY] - E[X]E[Y]: the windowed mean of each product
            // minus the product of the windowed means.
            img_sigma1_sq = img_sigma1_sq - img_mu1_sq;
            img_sigma2_sq = img_sigma2_sq - img_mu2_sq;
            img_sigma12 = img_sigma12 - img_mu1_mu2;
            ssim_map = new ImgF(ref1.w, ref1.h);
            double mssim_ = 0;
            for (int i = 0; i < ssim_map.d.Length; i++)
            {
                // Per-pixel SSIM. The overall score is the average of these values over all map
                // pixels.
                double ssim1 = (2 * img_mu1_mu2.d[i] + C1) * (2 * img_sigma12.d[i] + C2) / ((img_mu1_sq.d[i] + img_mu2_sq.d[i] + C1) * (img_sigma1_sq.d[i] + img_sigma2_sq.d[i] + C2));
                ssim_map.d[i] = (float)ssim1;
                mssim_ += ssim1;
            }
            float sz2 = ref1.w * ref1.h;
            float mssim = (float)mssim_ / sz2;
            // Remaps the stored map from s to 0.5 s + 0.5, matching the remapping of the returned
            // score.
            ssim_map.ScaleAndAddValue(0.5f, 0.5f);
            return (1.0f + mssim) / 2.0f;
        }

        /// <summary>
        /// Takes arguments as (y, x). Out-of-range coordinates read as 0, which gives bicubicresize
        /// its zero padding at the borders.
        /// </summary>
        public float GetPixel(int y, int x)
        {
            if (x >= 0 && y >= 0 && x < w && y < h)
            {
                return d[y * w + x];
            }
            return 0;
        }
        /// <summary>
        /// Has no bounds test. An x past the row end reads into the next row, as long as the flat
        /// index stays inside the array.
        /// </summary>
        public float GetPixelUnsafe(int y, int x)
        {
            return d[y * w + x];
        }

        /// <summary>
        /// Positive part: max(x, 0).
        /// </summary>
        static float P(float x)
        {
            return x > 0 ? x : 0;
        }

        /// <summary>
        /// Cubic B-spline weight built from truncated cubes, for the arguments bicubicresize
        /// passes, which lie in (-2, 2]. E.g. R(0) = (8 - 4) / 6 = 2/3, R(±1) = 1/6 and R(2) = 0,
        /// so the weights at whole-pixel offsets sum to 1.
        /// </summary>
        static float R(float x)
        {
            float a, b, c, e;
            a = P(x + 2);
            b = P(x + 1);
            c = P(x + 0);
            e = P(x - 1);
            var s = 1f / 6f;
            return s * (a * a * a - 4 * b * b * b + 6 * c * c * c - 4 * e * e * e);
        }


        /// <summary>
        /// Resizes with one ratio for both axes so the aspect ratio is kept; e.g. 512 x 384 resized
        /// to width 256 gives ratio 2 and height 192. Each output pixel is a 4x4 B-spline weighted
        /// sum around source position (x*ratio, y*ratio). Even at a whole-pixel position the
        /// neighbours get weights 1/6, 2/3, 1/6, so the output is smoothed rather than an exact
        /// copy of the samples.
        /// </summary>
        public static ImgF bicubicresize(ImgF im, int dest_width)
        {
            float x_ratio = im.w / (float)dest_width;
            float y_ratio = x_ratio;

            int dest_height = (int)(im.h / y_ratio);

            ImgF dst = new ImgF(dest_width, dest_height, 0, im.Bits);

            for (int y = 0; y < dest_height; y++)
            {
                for (int x = 0; x < dest_width; x++)
                {
                    int x1 = (int)(x_ratio * x);
                    int y1 = (int)(y_ratio * y);
                    // xd and yd are the fractional offsets, in [0, 1), of the sample position from
                    // source pixel (x1, y1).
                    float xd = ((x_ratio * x) - x1);
                    float yd = ((y_ratio * y) - y1);
                    float p = 0;
                    for (int m = -1; m <= 2; m++)
                    {
                        for (int n = -1; n <= 2; n++)
                        {
                            // R(m - xd) weights column x1 + m and R(yd - n) weights row y1 + n.
                            // Neighbours outside the source read as 0 through GetPixel.
                            p += im.GetPixel(y1 + n, x1 + m) * R(m - xd) * R(yd - n);
                        }
                    }
                    dst.d[y * dest_width + x] = p;
                }
            }
            return dst;
        }
        /// <summary>
        /// Dispatches on the upper-cased extension. Any extension other than TIF, TIFF, JPG, JPEG
        /// or PNG returns null without opening the file.
        /// </summary>
        public static ImgF Load(string filename)
        {
            string extension = Path.GetExtension(filename).ToUpper();
            ImgF img = null;
            if (extension == ".TIF" || extension == ".TIFF")
            {
                img = FormatExporter.Load(filename);
            }
            if (extension == ".JPG" || extension == ".JPEG")
            {
                img = FormatExporter.Load(filename);
            }
            if (extension == ".PNG")
            {
                img = FormatExporter.Load(filename);
            }
            return img;
        }
        /// <summary>
        /// FormatExporter.Save picks the file format from the extension.
        /// </summary>
        public void Save(string newfile)
        {
            FormatExporter.Save(this, newfile);
        }
        /// <summary>
        /// In place, each pixel v becomes maxcolor - v; with maxcolor 255, a pixel of 55 becomes
        /// 200.
        /// </summary>
        public ImgF Invert(float maxcolor = 1)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = maxcolor - d[i];
            }
            return this;
        }
        public ImgF get_Invert(float maxcolor = 1)
        {
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = maxcolor - d[i];
            }
            return im;
        }
        /// <summary>
        /// Pixels strictly above threshold become over; all others, including pixels equal to the
        /// threshold, become under.
        /// </summary>
        public ImgF Binarize(float threshold = 0.5f, float under = 0, float over = 1)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] > threshold ? over : under;
            }
            return this;
        }
        public ImgF get_Binarize(float threshold = 0.5f, float under = 0, float over = 1)
        {
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = d[i] > threshold ? over : under;
            }
            return im;
        }

        /// <summary>
        /// Adopts the rotated copy's storage so the result is visible through this instance.
        /// </summary>
        public ImgF Rotate(double angle_deg, float default_color = 0)
        {
            var im = get_Rotate(angle_deg, default_color);
            SwapImage(im);
            return this;
        }
        /// <summary>
        /// Rotates about (w/2, h/2), computed with integer division, by inverse mapping: each
        /// destination pixel is traced back to a source coordinate. That coordinate is cast to int,
        /// which truncates toward zero. Destination pixels whose source falls outside the image
        /// take default_color.
        /// </summary>
        public ImgF get_Rotate(double angle_deg, float default_color = 0)
        {
            double rad = Math.PI * angle_deg / 180;
            double sin = Math.Sin(rad);
            double cos = Math.Cos(rad);
            // Clone only supplies size and bit depth here; the loop overwrites every pixel.
            ImgF rotated = Clone();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int x2 = (int)(cos * (x - w / 2) + sin * (h / 2 - y) + w / 2);
                    int y2 = (int)(h / 2 - (-sin * (x - w / 2) + cos * (h / 2 - y)));

                    float value = default_color;
                    if (x2 >= 0 && x2 < w && y2 >= 0 && y2 < h)
                    {
                        value = d[y2 * w + x2];
                    }
                    rotated.d[y * w + x] = value;
                }
            }
            return rotated;
        }
        /// <summary>
        /// Wraps this image in an ImgCplx and returns the result of that object's FFT.
        /// </summary>
        public ImgCplx get_FFT()
        {
            var cpx = new ImgCplx(this);
            var fcoef = cpx.FFT();
            return fcoef;
        }
        /// <summary>
        /// Direction flag for customFFT. FORWARD also divides the result by the element count.
        /// </summary>
        public enum FFTDirection
        {
            FORWARD = 0,
            BACKWORD = 1
        }
        /// <summary>
        /// Transforms real and imag in place as one complex image. Both dimensions must be powers
        /// of two, otherwise fft1D throws.
        /// </summary>
        public static void DoFFT(ImgF real, ImgF imag, FFTDirection dir)
        {
            ImgF.customFFT.fft2D(dir, real.d, imag.d, real.Width, real.Height);
        }
        /// <summary>
        /// Extract a submage, from start x,y along w,h
        /// </summary>
        /// <param name="x1"></param>
        /// <param name="y1"></param>
        /// <param name="newW"></param>
        /// <param name="newH"></param>
        /// <returns></returns>
        public ImgF SubImage(int x1, int y1, int newW, int newH)
        {
            // Copies a newW x newH window starting at (x1, y1). The window must lie inside the
            // image, because source indices are not checked.
            ImgF im = new ImgF(newW, newH, 0, Bits);
            for (int y = 0; y < newH; y++)
            {
                for (int x = 0; x < newW; x++)
                {
                    im.d[y * newW + x] = d[(y + y1) * w + (x + x1)];
                }
            }
            return im;
        }
        /// <summary>
        /// Find the pixel coordinate of the maximum intensity value
        /// </summary>
        /// <returns></returns>
        public Point LocalizeMaximum()
        {
            // The first pixel is always taken as the starting maximum, and later pixels replace it
            // only when strictly greater, so ties keep the first in row-major order. An empty
            // image returns (-1, -1).
            int xx = -1, yy = -1;
            float max = float.MinValue;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float v = d[y * w + x];
                    if (v > max || (x == 0 && y == 0))
                    {
                        max = v;
                        xx = x;
                        yy = y;
                    }
                }
            }
            return new Point((float)xx, (float)yy);
        }
        /// <summary>
        /// Method of determining the offset of one image relative to another
        /// </summary>
        /// <param name="img1">First image</param>
        /// <param name="img2">Second image</param>
        /// <returns>Point - the shift in x and y of img2 relative to img1</returns>
        public static Point PhaseCorrelation(ImgF img1, ImgF img2)
        {
            // The product of f1 with f2, after Conj, is formed component by component and
            // transformed back. The peak of its real part gives the shift.
            ImgCplx f1 = img1.get_FFT();
            ImgCplx f2 = img2.get_FFT();

            f2.Conj();
            // Complex multiply: real = re1*re2 - im1*im2 and imaginary = im1*re2 + re1*im2.
            // get_Mul allocates a temporary, and Sub and Add then accumulate into it.
            ImgF mulre = f1.Re.get_Mul(f2.Re).Sub(f1.Im.get_Mul(f2.Im));
            var mulim = f1.Im.get_Mul(f2.Re).Add(f1.Re.get_Mul(f2.Im));
            var crosspower = ImgCplx.MakeFromTwoImagesNoCopy(mulre, mulim).IFFT();
            ImgF img = crosspower.Re;

            // Find where the maximum is

            Point location = img.LocalizeMaximum();

            //adjustment if it's in wrap around
            if (location.X > img.Width / 2.0f)
                location.X = location.X - (img.Width);
            // A peak past half the size is read as a negative shift; e.g. with height 256, a peak
            // at row 250 gives -6, and columns are handled the same way.
            if (location.Y > img.Height / 2.0f)
                location.Y = location.Y - (img.Height);

            return location;
        }

        /// <summary>
        /// Takes over im's pixel array reference, size and bit depth; contextAsString is left
        /// unchanged.
        /// </summary>
        void SwapImage(ImgF im)
        {
            d = im.d;
            w = im.w;
            h = im.h;
            bits = im.bits;
        }
        /// <summary>
        /// Approximates a Gaussian of standard deviation r with three box blurs. im1 is a clone
        /// because gaussBlur_4 overwrites its source array as scratch space; the result ends up in
        /// im2.
        /// </summary>
        public ImgF get_Blur(float r)
        {
            ImgF im1 = Clone();
            ImgF im2 = EmptyClone();

            gaussBlur_4(im1.d, im2.d, w, h, r);

            return im2;
        }
        public ImgF Blur(float r)
        {
            var im = get_Blur(r);
            SwapImage(im);
            return this;

        }

        /// <summary>
        /// Static locks serialize loads against each other and saves against each other across all
        /// instances, but a load and a save can run at the same time.
        /// </summary>
        class FormatExporter
        {
            static object _ReadLock = new object();
            static object _WriteLock = new object();

            /// <summary>
            /// Packs pixels into Gray8 or Gray16 bytes by truncating casts, 16-bit values low byte
            /// first, with stride bytesPerPixel * width and 96 DPI. Values are not rescaled, so
            /// data normalized to 0..1 becomes 0 or 1 after the cast.
            /// </summary>
            public static System.Windows.Media.Imaging.BitmapSource FromArray(ImgF im)
            {
                System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Default;
                int bytesPerPixel = im.Bits / 8;
                byte[] data_byte = new byte[im.w * im.h * bytesPerPixel];
                if (bytesPerPixel == 1)
                {
                    format = System.Windows.Media.PixelFormats.Gray8;
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        data_byte[i] = (byte)im.d[i];
                    }
                }
                if (bytesPerPixel == 2)
                {
                    format = System.Windows.Media.PixelFormats.Gray16;
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        ushort v = (ushort)(im.d[i]);
                        data_byte[2 * i] = (byte)(v & 0xFF);
                        data_byte[2 * i + 1] = (byte)(v >> 8);
                    }
                }
                var bitmap = new System.Windows.Media.Imaging.WriteableBitmap(im.w, im.h, 96, 96, format, null);
                bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, im.w, im.h), data_byte, bytesPerPixel * im.w, 0);
                return bitmap;
            }

            /// <summary>
            /// PGM and PNM go to SavePGM; JPEG (quality 90), TIFF and PNG go through WPF encoders.
            /// Any other extension writes nothing.
            /// </summary>
            public static void Save(ImgF im, string filename)
            {
                lock (_WriteLock)
                {
                    string extension = Path.GetExtension(filename).ToUpper();

                    if (extension == ".PGM" || extension == ".PNM")
                    {
                        SavePGM(im, filename);
                        return;
                    }

                    System.Windows.Media.Imaging.BitmapFrame frame = null;
                    System.Windows.Media.Imaging.BitmapEncoder encoder = null;
                    frame = System.Windows.Media.Imaging.BitmapFrame.Create(FromArray(im));
                    if (extension == ".JPG" || extension == ".JPEG")
                    {
                        var thisEncoder = new System.Windows.Media.Imaging.JpegBitmapEncoder() { Frames = { frame } };
                        var internalQuality = 90;
                        thisEncoder.QualityLevel = internalQuality;
                        encoder = thisEncoder;
                    }
                    else if (extension == ".TIF" || extension == ".TIFF")
                    {
                        encoder = new System.Windows.Media.Imaging.TiffBitmapEncoder() { Frames = { frame } };
                    }
                    else if (extension == ".PNG")
                    {
                        encoder = new System.Windows.Media.Imaging.PngBitmapEncoder() { Frames = { frame } };
                    }
                    if (encoder != null)
                    {
                        using (var stream = System.IO.File.Create(filename))
                        {
                            encoder.Save(stream);
                        }
                    }
                }
            }
            /// <summary>
            /// Decodes the first frame with its pixel format preserved and copies 8- or 16-bit gray
            /// samples into floats. Other depths give an all-zero image tagged with that bit depth,
            /// and an unsupported extension returns null.
            /// </summary>
            public static ImgF Load(string filename)
            {
                ImgF Im = null;
                lock (_ReadLock)
                {
                    string contextAsString = "";
                    using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        string extension = Path.GetExtension(filename).ToUpper();

                        System.Windows.Media.Imaging.BitmapSource bitmapSource = null;
                        if (extension == ".TIF" || extension == ".TIFF")
                        {
                            var decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                            bitmapSource = decoder.Frames[0];
                        }
                        else if (extension == ".JPG" || extension == ".JPEG")
                        {
                            var decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                            bitmapSource = decoder.Frames[0];
                        }
                        else if (extension == ".PNG")
                        {
                            var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.Default);
                            bitmapSource = decoder.Frames[0];
                        }
                        if (bitmapSource == null)
                            return null;
                        int width = bitmapSource.PixelWidth, height = bitmapSource.PixelHeight;
                        int bits = bitmapSource.Format.BitsPerPixel;
                        Im = new ImgF(width, height, 0, bits);
                        // Rows are packed with no padding, which matches the stride CopyPixels is
                        // given.
                        int stride = width * (bitmapSource.Format.BitsPerPixel / 8);

                        byte[] data = new byte[height * stride];
                        bitmapSource.CopyPixels(new System.Windows.Int32Rect(0,0,width, height), data, stride, 0);

                        if (bits == 8)
                        {
                            for (int i = 0; i < data.Length; i++)
                            {
                                Im.Values[i] = (int)data[i];
                            }
                        }
                        if (bits == 16)
                        {
                            for (int i = 0; i < data.Length / 2; i++)
                            {
                                // Samples are little-endian; e.g. bytes 0x34, 0x12 give 52 + 256 *
                                // 18 = 4660.
                                Im.Values[i] = (int)data[i * 2] + 256 * (int)data[i * 2 + 1];
                            }
                        }
                        // A string stored under this TIFF query becomes ContextAsString. If the
                        // metadata block is missing, the cast yields null and the query call
                        // throws inside the try; the exception is logged and the pixels are still
                        // returned.
                        try
                        {
                            var md = (System.Windows.Media.Imaging.BitmapMetadata)bitmapSource.Metadata;
                            var querystr = "/ifd/{ushort=34682}";
                            if (md.ContainsQuery(querystr))
                            {
                                contextAsString = md.GetQuery(querystr) as string;
                                Im.contextAsString = contextAsString;
                            }
                        }
                        catch (Exception ex) { AutoFunctionLibrarySem.Infrastructure.Logging.Logger.LogException(ex, "Error Metadata missing");/* has no metadata*/ }
                    }
                }
                return Im;
            }

            /// <summary>
            /// Writes a binary PGM: an ASCII header with the magic, a comment line, width and
            /// height, and maxcolor, then the raw samples row by row. Only 8- and 16-bit images get
            /// sample data; other depths produce the header alone.
            /// </summary>
            public static void SavePGM(ImgF im, string filename)
            {
                int magic;
                int Channels = 1;
                int maxcolor = im.CalculateIntegerMaxColor();

                // Channels is fixed at 1, so magic is 5, the binary graymap form.
                if (Channels == 1)
                    magic = 5;
                else if (Channels == 3)
                    magic = 6;
                else
                    magic = 5;

                string header =
                    "P" +
                    magic +
                    "\n" +
                    "#test" +
                    "\n" +
                    im.Width +
                    " " + im.Height + "\n" + maxcolor + "\n";

                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                using (var bw = new BinaryWriter(fs))
                {
                    byte[] buffer = Encoding.ASCII.GetBytes(header);
                    bw.Write(buffer, 0, buffer.Length);
                    if (Channels == 1)
                    {
                        if (im.bits == 8)
                        {
                            for (int y = 0; y < im.h; y++)
                            {
                                for (int x = 0; x < im.w; x++)
                                {
                                    bw.Write((byte)im.d[y * im.w + x]);
                                }
                            }
                        }
                        if (im.bits == 16)
                        {
                            for (int y = 0; y < im.h; y++)
                            {
                                for (int x = 0; x < im.w; x++)
                                {
                                    // PGM stores 16-bit samples most significant byte first.
                                    ushort v = (ushort)im.d[y * im.w + x];
                                    bw.Write((byte)(v >> 8));
                                    bw.Write((byte)(v & 0xFF));
                                }
                            }
                        }
                    }
                }
            }
        }

        #region blur
        /// <summary>
        /// Chooses n box widths whose repeated application approximates a Gaussian of the given
        /// sigma: m boxes of odd width ideal_w, then n - m boxes of width ideal_w + 2. For sigma 2
        /// and n 3, sqrt(17) floors to 4, which is made odd as 3. Then m = (48 - 27 - 36 - 9) / -16
        /// = 1.5, which Math.Round takes to 2, giving widths 3, 3, 5.
        /// </summary>
        static float[] boxesForGauss(float sigma, int n)  // standard deviation, number of boxes
        {
            int ideal_w = (int)Math.Floor(Math.Sqrt((12 * sigma * sigma / n) + 1));  // Ideal averaging filter width 
            // Box widths must be odd so each has a centre pixel, so an even width is reduced by
            // one.
            if (ideal_w % 2 == 0)
                ideal_w--;

            int wu = ideal_w + 2;

            float mIdeal_w = 12 * sigma * sigma - n * ideal_w * ideal_w - 4 * n * ideal_w - 3 * n;
            mIdeal_w /= (-4 * ideal_w - 4);
            var m = Math.Round(mIdeal_w);

            float[] sizes = new float[n];
            for (int i = 0; i < n; i++)
                sizes[i] = i < m ? ideal_w : wu;
            return sizes;
        }




        /// <summary>
        /// The three passes ping-pong between the arrays: pass 1 ends in tcl, pass 2 in scl and
        /// pass 3 in tcl. The result is therefore in tcl, and scl is left holding intermediate
        /// data. Each radius is (width - 1) / 2, e.g. 1, 1, 2 for widths 3, 3, 5.
        /// </summary>
        static void gaussBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            var bxs = boxesForGauss(r, 3);
            boxBlur_4(scl, tcl, w, h, (bxs[0] - 1) / 2);
            boxBlur_4(tcl, scl, w, h, (bxs[1] - 1) / 2);
            boxBlur_4(scl, tcl, w, h, (bxs[2] - 1) / 2);
        }

        /// <summary>
        /// Separable box blur: copy scl into tcl, run the horizontal pass from tcl into scl, then
        /// the vertical pass from scl into tcl. Both arrays are overwritten, and the result is in
        /// tcl.
        /// </summary>
        static void boxBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            for (int i = 0; i < scl.Length; i++) tcl[i] = scl[i];
            boxBlurH_4(tcl, scl, w, h, r);
            boxBlurT_4(scl, tcl, w, h, r);
        }
        /// <summary>
        /// Running-sum horizontal box filter. Samples past either end are taken as the edge pixel,
        /// held in fv and lv. The row length w must exceed 2r.
        /// </summary>
        static void boxBlurH_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // iarr normalizes the running sum of the 2r + 1 window; e.g. r = 1 gives 1/3.
            float iarr = 1f / (r + r + 1);
            for (int i = 0; i < h; i++)
            {
                int ti = i * w, li = ti, ri = (int)(ti + r);
                // val starts one step short of the column-0 window. After the first step adds
                // scl[r] and removes fv, it holds r replicated copies of fv plus pixels 0..r.
                float fv = scl[ti], lv = scl[ti + w - 1], val = (r + 1) * fv;
                for (int j = 0; j < r; j++) val += scl[ti + j];
                // Left zone: each sample leaving the window is the replicated first pixel fv.
                for (int j = 0; j <= r; j++)
                {
                    val += scl[ri++] - fv; tcl[ti++] = val * iarr;
                }
                // Middle zone: both the entering and the leaving sample lie inside the row.
                // Because r is a float, j is a float here.
                for (var j = r + 1; j < w - r; j++)
                {
                    val += scl[ri++] - scl[li++]; tcl[ti++] = val * iarr;
                }
                // Right zone: each sample entering the window is the replicated last pixel lv.
                for (var j = w - r; j < w; j++)
                {
                    val += lv - scl[li++]; tcl[ti++] = val * iarr;
                }
            }
        }
        static void boxBlurT_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Same running-sum scheme down each column with stride w. Rows above the top and below
            // the bottom are replicated from the first and last rows, and h must exceed 2r.
            float iarr = 1f / (r + r + 1);
            for (int i = 0; i < w; i++)
            {
                // ri starts r rows below the column's top pixel, at the first sample that enters
                // the window.
                int ti = i, li = ti, ri = (int)(ti + r * (float)w);
                float fv = scl[ti], lv = scl[ti + w * (h - 1)], val = (r + 1) * fv;
                for (int j = 0; j < r; j++) val += scl[ti + j * w];
                for (int j = 0; j <= r; j++)
                {
                    val += scl[ri] - fv; tcl[ti] = val * iarr; ri += w; ti += w;
                }
                for (var j = r + 1; j < h - r; j++)
                {
                    val += scl[ri] - scl[li]; tcl[ti] = val * iarr; li += w; ri += w; ti += w;
                }
                for (var j = h - r; j < h; j++)
                {
                    val += lv - scl[li]; tcl[ti] = val * iarr; li += w; ti += w;
                }
            }
        }
        #endregion

        /// <summary>
        /// Radix-2 FFT done in place, for 1-D arrays and, row by row then column by column, for 2-D
        /// arrays stored row-major.
        /// </summary>
        public class customFFT
        {
            /// <summary>
            /// Transforms the complex sequence x + i y in place. The length must be a power of two:
            /// unequal or odd lengths, including 1, throw at the first check, and other non-powers
            /// of two, including 0, throw after the size loop. Forward results are divided by n and
            /// inverse results are not, so a forward then inverse transform returns the input up to
            /// rounding.
            /// </summary>
            public static void fft1D(FFTDirection dir, float[] x, float[] y)
            {
                if (x.Length != y.Length || x.Length % 2 != 0)
                {
                    throw new Exception("Arrays are not of same size, or have odd size");
                }
                long n = (long)x.Length;
                /* Do the bit reversal */
                long i2 = n >> 1;
                long stageCount = 0;
                long twoPow = 1;
                // stageCount ends as log2(n), the number of butterfly stages; for n = 8 it is 3.
                while (twoPow < n)
                {
                    twoPow <<= 1;
                    stageCount++;
                }
                if (twoPow != n)
                    throw new Exception("size must by power of 2");


                // Bit-reversal permutation: j tracks the bit-reversed value of i through a
                // reversed carry, and swapping only when i < j exchanges each pair once. For n =
                // 8, j runs 0, 4, 2, 6, 1, 5, 3, 7.
                long j = 0;
                for (long i = 0; i < n - 1; i++)
                {
                    float tmp;
                    if (i < j)
                    {
                        tmp = x[i];
                        x[i] = x[j];
                        x[j] = tmp;

                        tmp = y[i];
                        y[i] = y[j];
                        y[j] = tmp;
                    }

                    long k = i2;
                    while (k <= j)
                    {
                        j -= k;
                        k >>= 1;
                    }
                    j += k;
                }

                /* Compute the FFT */
                var c1 = -1.0f;
                // c1 and c2 are the cosine and sine of the stage's twiddle angle. They start at pi
                // (cos -1, sin 0) for the 2-point butterflies.
                var c2 = 0.0f;

                long l2 = 1;
                for (long l = 0; l < stageCount; l++)
                {
                    var l1 = l2;
                    l2 <<= 1;
                    var u1 = 1.0f;
                    var u2 = 0.0f;
                    // u1 + i u2 is the current twiddle factor; it is multiplied by (c1 + i c2)
                    // after each butterfly group.
                    for (j = 0; j < l1; j++)
                    {
                        for (long i = j; i < n; i += l2)
                        {
                            // Butterfly: t = u * value[i1], then value[i1] = value[i] - t and
                            // value[i] = value[i] + t.
                            var i1 = i + l1;
                            var t1 = u1 * x[i1] - u2 * y[i1];
                            var t2 = u1 * y[i1] + u2 * x[i1];
                            x[i1] = x[i] - t1;
                            y[i1] = y[i] - t2;
                            x[i] += t1;
                            y[i] += t2;
                        }
                        var z = u1 * c1 - u2 * c2;
                        u2 = u1 * c2 + u2 * c1;
                        u1 = z;
                    }
                    // Half-angle formulas halve the angle for the next stage. From pi, c1 becomes
                    // 0 and c2 becomes 1, negated to -1 for FORWARD; the stage after that gets cos
                    // = sin ≈ 0.7071.
                    c2 = (float)Math.Sqrt((1.0 - c1) / 2.0);
                    if (dir == FFTDirection.FORWARD)
                        c2 = -c2;
                    c1 = (float)Math.Sqrt((1.0 + c1) / 2.0);
                }

                /* Scaling for forward transform */
                if (dir == FFTDirection.FORWARD)
                {
                    for (long i = 0; i < n; i++)
                    {
                        x[i] /= n;
                        y[i] /= n;
                    }
                }
            }

            /// <summary>
            /// Each of the ny rows (length nx), then each of the nx columns (length ny), is copied
            /// into a buffer, transformed with fft1D and written back. Each transformed length must
            /// be a power of two. A forward transform ends up scaled by 1/(nx*ny), since each 1-D
            /// pass divides by its own length.
            /// </summary>
            public static void fft2D(FFTDirection dir, float[] cRe, float[] cIm, int nx, int ny)
            {
                int i, j;

                var tRe = new float[nx];
                var tIm = new float[nx];
                /* Transform the rows */
                for (j = 0; j < ny; j++)
                {
                    for (i = 0; i < nx; i++)
                    {
                        tRe[i] = cRe[j * nx + i];
                        tIm[i] = cIm[j * nx + i];
                    }
                    fft1D(dir, tRe, tIm);
                    for (i = 0; i < nx; i++)
                    {
                        cRe[j * nx + i] = tRe[i];
                        cIm[j * nx + i] = tIm[i];
                    }
                }
                tRe = new float[ny];
                tIm = new float[ny];
                /* Transform the columns */
                for (i = 0; i < nx; i++)
                {
                    for (j = 0; j < ny; j++)
                    {
                        tRe[j] = cRe[j * nx + i];
                        tIm[j] = cIm[j * nx + i];
                    }
                    fft1D(dir, tRe, tIm);
                    for (j = 0; j < ny; j++)
                    {
                        cRe[j * nx + i] = tRe[j];
                        cIm[j * nx + i] = tIm[j];
                    }
                }
            }
        }
    }
}

/*
 * Holds a grayscale image as a flat row-major float array, with pixel (x, y) at index y*w+x,
 * together with a bit depth and a context string, and provides pixel arithmetic, filtering,
 * resampling, image similarity, geometry and file input/output on it. Most operations come in
 * pairs: a get_ variant writes into a fresh EmptyClone and leaves this image alone, while the
 * matching in-place variant overwrites d and returns this so calls can be chained. Images come
 * from an AdornedImage through CreateFrom, from a file through Load and the nested FormatExporter,
 * or from the constructor. The bits field drives the maximum color used by SSIM, SSIM_map and PGM
 * export. PhaseCorrelation chains get_FFT, a conjugate product, an inverse transform and
 * LocalizeMaximum to turn two images into a shift estimate.
 */
using System;
using System.Drawing;
using System.IO;
using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Logging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.Utilities
{
    /// <summary>
    /// Class based on float that implements a 2D image based by pixels values calculated as gray level (normalized to [0, 1])
    /// </summary>
    public class ImgF
    {
        /// <summary>
        /// Bit depth per pixel, set by the constructor, ChangeBits or the image source.
        /// CalculateIntegerMaxColor derives the maximum gray level from it, and the file exporters
        /// use it to pick the sample size.
        /// </summary>
        private int bits;
        /// <summary>
        /// Width in pixels; d always holds w*h values.
        /// </summary>
        private int w;
        private int h;
        /// <summary>
        /// Row-major pixel buffer. Values hands out this same array, so writes through Values
        /// change the image, and SwapImage may later replace it with another array.
        /// </summary>
        private float[] d;

        /// <summary>
        /// Context string taken over from the source image.
        /// </summary>
        private string contextAsString;

        /// <summary>
        /// Width of the image
        /// </summary>
        public int Width
        {
            get
            {
                return w;
            }
        }

        /// <summary>
        /// Height of the image
        /// </summary>
        public int Height
        {
            get
            {
                return h;
            }
        }

        /// <summary>
        /// Gets the number of bits
        /// </summary>
        public int Bits
        {
            get
            {
                return bits;
            }
        }

        /// <summary>
        /// Only gray8 and gray16 change the depth; any other Bitness leaves bits as it was. Pixel
        /// values are not rescaled, so an image converted to 16 bits keeps its 8-bit gray levels.
        /// </summary>
        public ImgF ChangeBits(Bitness bitness)
        {
            if (bitness == Bitness.gray8)
            {
                bits = 8;
            }

            if (bitness == Bitness.gray16)
            {
                bits = 16;
            }

            return this;
        }

        public string ContextAsString
        {
            get { return contextAsString; }
            set { contextAsString = value; }
        }

        /// <summary>
        /// Returns the live buffer, not a copy; FormatExporter.Load fills a new image through it.
        /// </summary>
        public float[] Values
        {
            get { return d; }
        }

        /// <summary>
        /// Constructor for an image
        /// </summary>
        /// <param name="width">width of the image</param>
        /// <param name="height">height of the image</param>
        /// <param name="default_val">Default value used for each pixel</param>
        /// <param name="default_bits">stores depth of the image (could be only 8 or 16)</param>
        /// <param name="sContextAsString">CAS for this image</param>
        public ImgF(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
        {
            // Every construction path goes through Initialize, so size, depth, buffer and context
            // are set in one place.
            Initialize(width, height, default_val, default_bits, sContextAsString);
        }

        /// <summary>
        /// Clones without copying the values
        /// </summary>
        /// <returns>Empty clone of the image</returns>
        public ImgF EmptyClone()
        {
            // Copies only the size and Bits. The pixels start at zero and the context string is
            // reset to empty, so no result built from an EmptyClone carries the source's context.
            return new ImgF(w, h, 0, Bits, "");
        }

        /// <summary>
        /// Clones with copy of the values
        /// </summary>
        /// <returns></returns>
        public ImgF Clone()
        {
            // Copies element by element into the zeroed clone. Because EmptyClone drops the
            // context, a clone also has an empty context string.
            ImgF im2 = EmptyClone();
            for (int i = 0; i < d.Length; i++)
            {
                im2.d[i] = this.d[i];
            }

            return im2;
        }

        /// <summary>
        /// Initialize the image with necessary size and default value
        /// </summary>
        /// <param name="width">width of the image</param>
        /// <param name="height">height of the image</param>
        /// <param name="default_val">default value for the pixels</param>
        /// <param name="default_bits">stores depth of the image</param>
        /// <param name="sContextAsString">CAS for this image</param>
        private void Initialize(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
        {
            this.w = width;
            this.h = height;
            this.bits = default_bits;
            // No range check on width or height; a negative product makes the array allocation
            // throw.
            this.d = new float[this.w * this.h];
            this.contextAsString = sContextAsString;
            /* Initializes the image with the default value */
            if (default_val != 0)
            {
                // Skipped when the default is 0, because a newly allocated float array is already
                // all zeros.
                for (int i = 0; i < this.d.Length; i++)
                {
                    this.d[i] = default_val;
                }
            }
        }

        /// <summary>
        /// Calculates maximum color coded with bits 
        /// </summary>
        /// <returns></returns>
        private int CalculateIntegerMaxColor()
        {
            // Gives 2^bits - 1, for example 255 for 8 bits and 65535 for 16 bits; zero or negative
            // bits fall back to 1, which leaves normalized values unscaled.
            if (Bits > 0)
            {
                return (int)Math.Pow(2, Bits) - 1;
            }

            return 1;
        }

        /// <summary>
        /// Factory that takes the gray levels from the given AdornedImage (acquire).
        /// </summary>
        /// <param name="adim">Given AdornedImage</param>
        /// <param name="divideAllValuesByMaxColor">When true, performs division of the all pixel values by the max color</param>
        /// <returns>New instance of ImgF containing all the pixels values</returns>
        public static ImgF CreateFrom(AdornedImage adim, bool divideAllValuesByMaxColor = false)
        {
            // The image is built with the source depth before maxval is computed, so that
            // CalculateIntegerMaxColor sees the source bits. pixelsize is whole bytes per sample,
            // so 8 bits gives 1 and 16 bits gives 2.
            int width = adim.Image.Descriptor.Width, height = adim.Image.Descriptor.Height, bits = adim.Image.Descriptor.Bits;
            int wh = width * height, pixelsize = bits / 8;
            ImgF newimg = new ImgF(width, height, 0, bits);
            // With divideAllValuesByMaxColor set, an 8-bit pixel of 128 is stored as 128/255,
            // about 0.502. Otherwise raw gray levels are stored as floats. Bits stays at the
            // source depth in both cases.
            float maxval = divideAllValuesByMaxColor ? (float)newimg.CalculateIntegerMaxColor() : 1.0f;
            // Walks wh consecutive byte samples from Ptr(0), so the source rows are read as one
            // contiguous run.
            if (pixelsize == 1)
            {
                using (var ra = adim.Image.GetReadAccess<byte>())
                {
                    unsafe
                    {
                        byte* pin = (byte*)ra.Ptr(0);
                        for (int i = 0; i < wh; i++)
                        {
                            byte v = *pin;
                            newimg.d[i] = v / maxval;
                            pin++;
                        }
                    }
                }
            }
            // Same walk for 16-bit samples. A depth that is neither one nor two bytes skips both
            // branches and leaves an all-zero image that still gets the context string.
            if (pixelsize == 2)
            {
                using (var ra = adim.Image.GetReadAccess<ushort>())
                {
                    unsafe
                    {
                        ushort* pin = (ushort*)ra.Ptr(0);
                        for (int i = 0; i < wh; i++)
                        {
                            ushort v = *pin++;
                            newimg.d[i] = v / maxval;
                        }
                    }
                }
            }

            // The context is taken from the adorned image, not from the raw pixel data.
            newimg.contextAsString = adim.ContextAsString;

            return newimg;
        }

        /// <summary>
        /// Variance of the matrix
        /// </summary>
        /// <param name="mean">reference parameter to output mean variable</param>
        /// <returns></returns>
        public float Variance_Mean(out float mean)
        {
            // Uses a shifted-data sum: each pixel is taken relative to the first pixel avg, which
            // keeps sum and sum2 small and reduces cancellation.
            float size = w * h;

            float sum = 0, sum2 = 0;

            // An empty image reports a mean and variance of 0 instead of dividing by zero.
            if (size == 0)
            {
                mean = 0;
                return 0;
            }

            var avg = d[0];

            for (int n = 0, len = d.Length; n < len; ++n)
            {
                float value = d[n] - avg;
                sum += value;
                sum2 += (value * value);
            }

            // Trace for pixels 2, 4, 6: avg=2, deviations 0, 2, 4, sum=6, sum2=20, mean=2+6/3=4,
            // variance=(20-36/3)/2=4, the sample variance with an N-1 divisor. A single pixel
            // gives 0/0, which is NaN in float arithmetic.
            mean = avg + sum / (float)size;
            return (sum2 - (sum * sum) / (float)size) / (size - 1);
        }

        /// <summary>
        /// Variance
        /// </summary>
        /// <returns></returns>
        public float Variance()
        {
            // Same computation as Variance_Mean; the mean is thrown away.
            return Variance_Mean(out float m);
        }

        /// <summary>
        /// Mean of the matrix
        /// </summary>
        /// <returns></returns>
        public float Mean()
        {
            // Plain running sum divided by the pixel count. Unlike Variance_Mean, an empty image
            // gives 0/0, which is NaN.
            float mean = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float val = this.d[i];
                mean += val;
            }
            return mean / d.Length;
        }

        /// <summary>
        /// Scales and adds value
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="add"></param>
        /// <returns></returns>
        public ImgF ScaleAndAddValue(float scale = 1.0f, float add = 0.0f)
        {
            // Works in place as d*scale+add. SSIM calls it with (1, -mean) to center an image, and
            // SSIM_map calls it with (0.5, 0.5) to map -1..1 onto 0..1.
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = scale * d[i] + add;
            }

            return this;
        }

        /// <summary>
        /// The result takes size and Bits from a, and the loop runs over a's length. b must have at
        /// least as many pixels, or indexing throws.
        /// </summary>
        public static ImgF operator +(ImgF a, ImgF b)
        {
            ImgF im2 = a.EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = a.d[i] + b.d[i];
            }

            return im2;
        }

        /// <summary>
        /// Element/Pixel-wise multiplication of two images.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static ImgF operator *(ImgF a, ImgF b)
        {
            // Multiplies pixel by pixel, with the same result as a.get_Mul(b).
            ImgF im2 = a.EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = a.d[i] * b.d[i];
            }

            return im2;
        }

        /// <summary>
        /// Element/Pixel-wize multiplication. 
        /// Not same as Matrix multiplication (which is not implemented).
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public ImgF get_Mul(ImgF b)
        {
            // Multiplies pixel by pixel into a new image. PhaseCorrelation relies on the result
            // being a fresh image, so that it can chain in-place calls on it.
            ImgF im2 = EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = d[i] * b.d[i];
            }
            return im2;
        }

        /// <summary>
        /// Inplace version of get_Mul
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public ImgF Mul(ImgF b)
        {
            // Overwrites this image. Passing this as b squares every pixel.
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] * b.d[i];
            }
            return this;
        }

        /// <summary>
        /// Adds pixel by pixel into a new image.
        /// </summary>
        public ImgF get_Add(ImgF b)
        {
            ImgF im2 = EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = d[i] + b.d[i];
            }
            return im2;
        }

        /// <summary>
        /// Adds b into this image and returns this.
        /// </summary>
        public ImgF Add(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] + b.d[i];
            }
            return this;
        }

        /// <summary>
        /// Subtracts pixel by pixel into a new image.
        /// </summary>
        public ImgF get_Sub(ImgF b)
        {
            ImgF im2 = EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = d[i] - b.d[i];
            }

            return im2;
        }

        /// <summary>
        /// Subtracts b from this image in place.
        /// </summary>
        public ImgF Sub(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] - b.d[i];
            }

            return this;
        }

        /// <summary>
        /// Each pixel becomes alpha1*this + alpha2*b + beta. For example, alpha1=1 and alpha2=-1
        /// give a difference image, and 0.5 with 0.5 gives the average.
        /// </summary>
        public ImgF get_LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0)
        {
            ImgF im2 = EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = alpha1 * d[i] + alpha2 * b.d[i] + beta;
            }

            return im2;
        }

        /// <summary>
        /// In-place form of get_LinearCombine; b is only read.
        /// </summary>
        public ImgF LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = alpha1 * d[i] + alpha2 * b.d[i] + beta;
            }

            return this;
        }

        /// <summary>
        /// Subtracts pixel by pixel into a new image. It is also what a compound -= on two ImgF
        /// values calls, so -= builds a new image and rebinds the variable.
        /// </summary>
        public static ImgF operator -(ImgF a, ImgF b)
        {
            ImgF im2 = a.EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = a.d[i] - b.d[i];
            }

            return im2;
        }

        /// <summary>
        /// Scalar product in a new image. The float-first overload below gives the same result.
        /// </summary>
        public static ImgF operator *(ImgF a, float b)
        {
            ImgF im2 = a.EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = b * a.d[i];
            }

            return im2;
        }

        public static ImgF operator *(float b, ImgF a)
        {
            ImgF im2 = a.EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = b * a.d[i];
            }

            return im2;
        }

        /// <summary>
        /// Dividing by zero gives infinities, or NaN for zero pixels, under IEEE float rules.
        /// </summary>
        public static ImgF operator /(ImgF a, float b)
        {
            ImgF im2 = a.EmptyClone();
            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = a.d[i] / b;
            }

            return im2;
        }

        /// <summary>
        /// Element/Pixel-wise divison of self (Dest) by scalar
        /// </summary>
        /// <remarks>
        /// Dest will not be cleared (or copied), it's value will be destroyed
        /// and replaced by the values of the components of Dest called.
        /// </remarks>
        /// <param name="b"></param>
        /// <returns>Dest.</returns>
        public ImgF Div(float b)
        {
            // Divides in place. A zero divisor gives infinities, or NaN for pixels that are 0.
            for (int i = 0; i < d.Length; i++)
            {
                this.d[i] /= b;
            }

            return this;
        }

        /// <summary>
        /// Element/Pixel-wise divison of self (Dest) by an image
        /// </summary>
        /// <remarks>
        /// Dest will not be cleared (or copied), it's value will be destroyed
        /// and replaced by the values of the components of Dest called.
        /// </remarks>
        /// <param name="b"></param>
        /// <returns></returns>
        public ImgF Div(ImgF b)
        {
            // Each pixel is divided by the pixel at the same index in b. A zero in b gives an
            // infinity, or NaN where both values are 0.
            for (int i = 0; i < d.Length; i++)
            {
                this.d[i] /= b.d[i];
            }

            return this;
        }

        public static ImgF operator -(ImgF a)
        {
            // Negates into a new image; the source is unchanged.
            ImgF im2 = a.EmptyClone();

            for (int i = 0; i < im2.d.Length; i++)
            {
                im2.d[i] = -a.d[i];
            }

            return im2;
        }

        /// <summary>
        /// Raises the image itself to the power pow.
        /// </summary>
        /// <param name="pow"></param>
        /// <returns></returns>
        public ImgF Pow(float pow)
        {
            // Computed in double and narrowed to float. A negative pixel with a non-integer power
            // gives NaN.
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)Math.Pow(d[i], pow);
            }

            return this;
        }

        /// <summary>
        /// Returns power pow of the image
        /// </summary>
        /// <param name="pow">power</param>
        /// <returns>Copy of the image raised to power</returns>
        public ImgF get_Pow(float pow)
        {
            // Same as Pow, but the result goes into a zeroed clone.
            var clone = this.EmptyClone();
            for (int i = 0; i < clone.d.Length; i++)
            {
                clone.d[i] = (float)Math.Pow(this.d[i], pow);
            }

            return clone;
        }

        /// <summary>
        /// Squares the image itself.
        /// </summary>
        /// <returns>This image</returns>
        public ImgF Sqr()
        {
            // Same result as Pow(2), done with a plain multiplication.
            for (int i = 0; i < this.d.Length; i++)
            {
                d[i] = this.d[i] * this.d[i];
            }

            return this;
        }

        /// <summary>
        /// Returns squared image
        /// </summary>
        /// <returns>Copy of the image squared</returns>
        public ImgF get_Sqr()
        {
            var clone = this.EmptyClone();
            for (int i = 0; i < clone.d.Length; i++)
            {
                clone.d[i] = this.d[i] * this.d[i];
            }

            return clone;
        }

        /// <summary>
        /// Log of the image itself
        /// </summary>
        /// <returns>This image</returns>
        public ImgF log()
        {
            for (int i = 0; i < this.d.Length; i++)
            {
                // Natural logarithm in place. A 0 pixel becomes negative infinity and a negative
                // pixel becomes NaN.
                d[i] = (float)Math.Log(this.d[i]);
            }

            return this;
        }

        /// <summary>
        /// Return Log of the image
        /// </summary>
        /// <returns></returns>
        public ImgF get_Log()
        {
            // Copying form of log, with the same handling of 0 and negative pixels.
            var clone = this.EmptyClone();
            for (int i = 0; i < clone.d.Length; i++)
            {
                clone.d[i] = (float)Math.Log(this.d[i]);
            }

            return clone;
        }

        /// <summary>
        /// Square root in place; negative pixels become NaN.
        /// </summary>
        public ImgF Sqrt()
        {
            for (int i = 0; i < this.d.Length; i++)
            {
                d[i] = (float)Math.Sqrt(this.d[i]);
            }

            return this;
        }

        public ImgF get_Sqrt()
        {
            var clone = this.EmptyClone();
            for (int i = 0; i < clone.d.Length; i++)
            {
                clone.d[i] = (float)Math.Sqrt(this.d[i]);
            }

            return clone;
        }

        /// <summary>
        /// Performs convolution of the given image by the given kernel
        /// </summary>
        /// <param name="im1">Given Image</param>
        /// <param name="kernel">Kernel</param>
        /// <returns></returns>
        public static ImgF Convolute(ImgF im1, ImgF kernel)
        {
            // True convolution: the kernel is read flipped, at (kh-1-ki, kw-1-kj), and is centered
            // at (kw/2, kh/2). Neighbors outside the image are skipped, which acts as zero
            // padding, and the sum is kept in double. The result has im1's size and Bits.
            ImgF im2 = im1.EmptyClone();
            int kw = kernel.w;
            int kh = kernel.h;
            int imw = im1.w;
            int imh = im1.h;
            int kw2 = kw / 2;
            int kh2 = kh / 2;
            for (int row = 0; row < imh; row++)
            {
                for (int col = 0; col < imw; col++)
                {
                    double sumresult = 0;
                    for (int ki = 0; ki < kh; ki++)
                    {
                        int flipki = kh - 1 - ki;
                        for (int kj = 0; kj < kw; kj++)
                        {
                            int flipkj = kw - 1 - kj;
                            int rowsearch = row + (ki - kh2);
                            int colsearch = col + (kj - kw2);
                            // Because of the zero padding, a 3x3 kernel of 1/9 over an all-ones
                            // image gives 1 inside but 4/9 at a corner, where only four neighbors
                            // exist.
                            if ((rowsearch >= 0) && (rowsearch < imh) && (colsearch >= 0) && (colsearch < imw))
                            {
                                sumresult += im1.d[rowsearch * imw + colsearch] * kernel.d[flipki * kw + flipkj];
                            }
                        }
                    }
                    im2.d[row * imw + col] = (float)sumresult;
                }
            }
            return im2;
        }

        /// <summary>
        /// Uses the same zero padding and centering as Convolute. For a symmetric kernel, such as
        /// the uniform SSIM window, the two methods give the same result.
        /// </summary>
        public static ImgF Convolute1(ImgF im1, ImgF kernel)
        {
            ImgF im2 = im1.EmptyClone();
            int kw = kernel.w;
            int kh = kernel.h;
            int imw = im1.w;
            int imh = im1.h;
            for (int row = 0; row < imh; row++)
            {
                for (int col = 0; col < imw; col++)
                {
                    double sumresult = 0;
                    int num = 0;
                    for (int gi = 0; gi < kh; gi++)
                    {
                        for (int gj = 0; gj < kw; gj++)
                        {
                            // This version does not flip the kernel, which makes it a correlation.
                            // num is counted but never used.
                            int colsearch = col + (gj - kw / 2);
                            int rowsearch = row + (gi - kh / 2);
                            if (colsearch >= 0 && (colsearch < im1.w) && (rowsearch >= 0) && (rowsearch < im1.h))
                            {
                                sumresult += im1.d[rowsearch * imw + colsearch] * kernel.d[gi * kw + gj];
                                num++;
                            }
                        }
                    }
                    im2.d[row * imw + col] = (float)(sumresult);
                }
            }
            return im2;
        }

        /// <summary>
        /// Compares this image with other through the static whole-image SSIM.
        /// </summary>
        public float SSIM(ImgF other, float k1 = 0.01f, float k2 = 0.03f)
        {
            return SSIM(this, other, k1, k2);
        }

        /// <summary>
        /// Draws a horizontal line
        /// </summary>
        /// <param name="x1"></param>
        /// <param name="x2"></param>
        /// <param name="y"></param>
        /// <param name="value"></param>
        public void HLine(int x1, int x2, int y, float value)
        {
            // Rows outside the image are ignored and nothing is drawn.
            if (y < 0 || y >= this.h)
            {
                return;
            }

            // Reversed endpoints are swapped, then clamped to the image, and both ends are
            // inclusive. HLine(-3, 5, 0, v) on a width of 4 fills x 0 to 3. A span lying wholly
            // off one side clamps to x1>x2, so the loop draws nothing.
            if (x1 > x2)
            {
                int tmp = x1;
                x1 = x2;
                x2 = tmp;
            }

            x1 = Math.Max(x1, 0);
            x2 = Math.Min(x2, this.w - 1);

            for (int i = x1; i <= x2; i++)
            {
                d[y * this.w + i] = value;

            }
        }

        /// <summary>
        /// Draws a vertical line
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y1"></param>
        /// <param name="y2"></param>
        /// <param name="value"></param>
        public void VLine(int x, int y1, int y2, float value)
        {
            // Columns outside the image are ignored, and the endpoints are swapped and clamped as
            // in HLine.
            if (x < 0 || x >= this.w)
            {
                return;
            }

            if (y1 > y2)
            {
                int tmp = y1;
                y1 = y2;
                y2 = tmp;
            }

            y1 = Math.Max(y1, 0);
            y2 = Math.Min(y2, this.h - 1);

            for (int i = y1; i <= y2; i++)
            {
                d[i * this.w + x] = value;
            }
        }

        /// <summary>
        /// Draws a frame thickness pixels wide on all four sides. A thickness of 0 or less draws
        /// nothing. A thickness past half the image size overwrites everything, and any row or
        /// column index that falls outside is dropped by HLine or VLine.
        /// </summary>
        public void MakeEdge(int thickness, float value)
        {
            for (int i = 0; i < thickness; i++)
            {
                HLine(0, this.w - 1, i, value);
                HLine(0, this.w - 1, this.h - 1 - i, value);
            }

            for (int i = 0; i < thickness; i++)
            {
                VLine(i, 0, this.h - 1, value);
                VLine(this.w - 1 - i, 0, this.h - 1, value);
            }
        }

        /// <summary>
        /// Single-window SSIM over whole images: whole-image means, sample variances from
        /// Variance_Mean, and a covariance taken as the mean product of the centered images. No
        /// size check is made, so img2 must have at least as many pixels as img1.
        /// </summary>
        public static float SSIM(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            var maxColor = img1.CalculateIntegerMaxColor();
            float mu1 = 0;

            float sigma1_2 = img1.Variance_Mean(out mu1);
            var mu1_sq = mu1 * mu1;

            float mu2 = 0;

            float sigma2_2 = img2.Variance_Mean(out mu2);
            var mu2_sq = mu2 * mu2;

            // The centered images are built from clones, so neither input is modified.
            var img1_1 = img1.Clone();
            img1_1.ScaleAndAddValue(1.0f, -mu1);

            var img2_1 = img2.Clone();
            img2_1.ScaleAndAddValue(1.0f, -mu2);

            var mssim = (img1_1 * img2_1).Mean();

            // The constants use img1's depth. For 8 bits with the default k values:
            // C1=(0.01*255)^2=6.5025 and C2=(0.03*255)^2=58.5225.
            var C1 = (float)Math.Pow(k1 * maxColor, 2);
            var C2 = (float)Math.Pow(k2 * maxColor, 2);

            var invformula2 = 1 / (mu1_sq + mu2_sq + C1);
            var invformula3 = 1 / (sigma1_2 + sigma2_2 + C2);

            var formula1 = (2f * mu1 * mu2 + C1);
            var formula2 = (2f * mssim + C2);
            var formula3 = invformula2 * invformula3;
            var formula4 = formula1 * formula2 * formula3;

            // The raw SSIM, which lies in -1..1, is mapped onto 0..1 by (1+s)/2, so identical
            // images score 1.
            return (1f + formula4) / 2f;
        }

        /// <summary>
        /// Returns the same score as SSIM_map and discards the map.
        /// </summary>
        public static float SSIM1(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            ImgF ssim_map = null;
            return SSIM_map(img1, img2, out ssim_map, k1, k2);
        }

        public static float SSIM_map(ImgF img1, ImgF img2, out ImgF ssim_map, float k1 = 0.01f, float k2 = 0.03f)
        {
            // Images that are null, differ in size or differ in Bits give 0 and a null map without
            // any computation.
            if (img1 == null || img2 == null || img1.w != img2.w || img1.h != img2.h || img1.Bits != img2.Bits)
            {
                ssim_map = null;
                return 0.0f;
            }

            // The window size, the window kind and the K constants are fixed locally. An 11x11
            // window is used.
            double sigma = 1.5;
            int window_size = 11;
            int gaussian = 0;
            double K1 = 0.01;
            double K2 = 0.03;

            // The scale factor comes from the height and targets about 256 rows. A 1024-row image
            // gives a factor of 4; under 256 rows the factor drops below 1 and full-size clones
            // are used.
            var fit_size_preferably = 256.0;
            var downsampling_factor = img1.h / fit_size_preferably;

            int default_bits = img1.Bits;
            // The variable L holds the first stabilizing constant, (0.01*(2^bits-1))^2. For 8 bits
            // that is 6.5025, and C2 is (0.03*255)^2=58.5225.
            double L = ((float)Math.Pow(2, default_bits) - 1.0) * K1;
            L *= L;
            double C2 = ((float)Math.Pow(2, default_bits) - 1.0) * K2;
            C2 *= C2;
            var window = new ImgF(window_size, window_size, 0, 8);
            var window_norm = new ImgF(window_size, window_size, 0, 8);
            var ws2 = window_size * window_size;

            // In the Gaussian branch, each weight is exp(-r^2/(2*sigma^2)) of its distance from
            // the center, and all weights are divided by their sum so that they add to 1.
            if (gaussian != 0)
            {
                double g = 0;
                int shift = window_size / 2;
                double window_sum = 0;
                double s2 = sigma;
                for (int i = 0; i < window_size; i++)
                {
                    for (int j = 0; j < window_size; j++)
                    {
                        g = Math.Pow(Math.Abs(j - shift), 2) + Math.Pow(Math.Abs(i - shift), 2);
                        var id_window = i * window_size + j;

                        var exp = (float)Math.Exp(-0.5 * (g / (s2 * s2)));
                        window_norm.d[id_window] = exp;


                        window_sum += exp;
                    }
                }

                for (int i = 0; i < window_norm.d.Length; i++)
                {
                    window_norm.d[i] = (float)(window_norm.d[i] / window_sum);
                    window.d[i] = (float)window_norm.d[i];
                }
            }
            else
            {

                // In the uniform branch, each of the 121 weights is 1/121, so convolving gives a
                // local 11x11 mean.
                for (int i = 0; i < window_norm.d.Length; i++)
                {
                    window_norm.d[i] = (float)(1.0 / ws2);
                    window.d[i] = (float)window_norm.d[i];
                }
            }

            ImgF I1 = null;
            ImgF I2 = null;

            if (downsampling_factor < 1)
            {
                I1 = img1.Clone();
                I2 = img2.Clone();
            }
            else
            {
                // The destination width is the source width divided by the height-based factor.
                // For 1024x1024 and a factor of 4 this gives 256, and bicubicresize keeps the
                // aspect ratio.
                var dest = (int)((float)img1.w / downsampling_factor);

                I1 = (ImgF.bicubicresize(img1, dest));
                I2 = (ImgF.bicubicresize(img2, dest));
            }

            var I1_copy = I1.Clone();

            var I2_copy = I2.Clone();

            // The local means are window-weighted averages around each pixel.
            var mu1 = Convolute(I1.Clone(), window);
            var mu2 = Convolute(I2.Clone(), window);

            var mu1_sq = mu1 * mu1;
            var mu2_sq = mu2 * mu2;
            var mu1_mu2 = mu1 * mu2;

            // Pixel products are formed first and then smoothed, so E[x^2]-mu^2 and E[xy]-mu1*mu2
            // become the local variances and the covariance.
            var sigma1_sq = I1_copy * I1_copy;
            var sigma2_sq = I2_copy * I2_copy;
            var sigma12 = I1_copy * I2_copy;

            sigma1_sq = Convolute(sigma1_sq, window);
            sigma2_sq = Convolute(sigma2_sq, window);
            sigma12 = Convolute(sigma12, window);

            // Each -= calls the binary operator, which creates a new image and reassigns the
            // variable. Nothing is subtracted in place.
            sigma1_sq -= mu1_sq;
            sigma2_sq -= mu2_sq;
            sigma12 -= mu1_mu2;

            ssim_map = new ImgF(I1.w, I1.h, 0, 8);

            double sum = 0;
            for (int i = 0; i < ssim_map.d.Length; i++)
            {
                // Per-pixel SSIM. For identical inputs, sigma12 equals sigma1_sq and mu1_mu2
                // equals mu1_sq, so both factors are (2a+C)/(2a+C)=1 and the map is all ones.
                var big_stat =
                    ((2 * sigma12.d[i] + C2) *
                     (2 * mu1_mu2.d[i] + L)) /
                    ((sigma1_sq.d[i] + sigma2_sq.d[i] + C2) *
                     (mu1_sq.d[i] + mu2_sq.d[i] + L));

                ssim_map.d[i] = (float)big_stat;
                sum += big_stat;
            }

            // The index is the mean of the per-pixel SSIM over the resized image.
            float w2 = I1.w * I1.h;
            float index = (float)sum / w2;
            // The map is moved from -1..1 to 0..1, for example 1 stays 1 and -1 becomes 0,
            // matching the (1+index)/2 applied to the score.
            ssim_map.ScaleAndAddValue(0.5f, 0.5f);

            return (1 + index) / 2f;
        }

        /// <summary>
        /// Gets pixel by item (does boundry checking)
        /// </summary>
        /// <param name="y">Point.Y</param>
        /// <param name="x">Point.X</param>
        /// <returns></returns>
        public float GetPixel(int y, int x)
        {
            // Arguments are row first, then column. Any out-of-range position reads as 0, which
            // bicubicresize relies on to treat samples past the border as black.
            if ((x >= 0) && (y >= 0) && (x < w) && (y < h))
            {
                return d[y * w + x];
            }

            return 0.0f;
        }

        /// <summary>
        /// Gets pixel by item (does not does boundry checking)
        /// </summary>
        /// <param name="y">Point.Y</param>
        /// <param name="x">Point.X</param>
        /// <returns></returns>
        public float GetPixelUnsafe(int y, int x)
        {
            // No range check. A column past the width silently reads from the next row, and a
            // position outside the buffer throws.
            return d[y * w + x];
        }

        private static float P(float x)
        {
            // Positive part used by the spline. The negated test also sends NaN to 0.
            if (!(x > 0))
            {
                return 0;
            }

            return x;
        }

        private static float R(float x)
        {
            float y = 0;
            float x_plus_2 = P(x + 2f);
            float x_plus_1 = P(x + 1f);
            float x1 = P(x + 0f);
            float x_minus_1 = P(x - 1f);

            // Cubic B-spline kernel built from truncated cubes. R(0)=(8-4)/6=2/3, R(1)=R(-1)=1/6
            // and R(2)=0, so the weights at an exact grid point are 1/6, 2/3 and 1/6 and add to 1.
            y = (1f / 6f) * ((x_plus_2 * x_plus_2 * x_plus_2) -
                             (4 * (x_plus_1 * x_plus_1 * x_plus_1)) +
                             (6 * (x1 * x1 * x1)) -
                             (4 * (x_minus_1 * x_minus_1 * x_minus_1)));
            return y;
        }

        public static ImgF bicubicresize(ImgF im, int dest_width)
        {
            ImgF dst = null;

            // One scale factor serves both axes, so the aspect ratio is kept. For a 1024x768
            // source with dest_width=256: sx=sy=4 and dest_height=192.
            float sx = im.w / (float)dest_width;
            float sy = sx;

            int dest_height = (int)(im.h / sy);

            dst = new ImgF(dest_width, dest_height, 0, im.Bits);

            for (int dy = 0; dy < dest_height; dy++)
            {
                for (int dx = 0; dx < dest_width; dx++)
                {
                    // Each destination pixel maps to source position (sx*dx, sy*dy), with the
                    // top-left corners aligned. The integer part picks the base pixel and the
                    // fraction gives dx2 and dy2.
                    int x = (int)(sx * dx);
                    int y = (int)(sy * dy);
                    float dx2 = (sx * dx) - x;
                    float dy2 = (sy * dy) - y;

                    float accum = .0f;

                    // A 4x4 neighborhood from offset -1 to 2 is weighted by R along each axis.
                    // Since the spline is a smoothing kernel, even an exact grid hit is blended
                    // with its neighbors, as (f(-1)+4f(0)+f(1))/6 per axis.
                    for (int i = -1; i <= 2; i++)
                    {
                        for (int j = -1; j <= 2; j++)
                        {
                            var fu = im.GetPixel(y + j, x + i);

                            float k1 = R(i - dx2);
                            float k2 = R(dy2 - j);
                            accum += fu * k1 * k2;
                        }
                    }

                    dst.d[dy * dest_width + dx] = accum;
                }
            }

            return dst;
        }

        /// <summary>
        /// Loads image from file.
        /// </summary>
        /// <param name="filename">Given filename (or path)</param>
        /// <returns></returns>
        public static ImgF Load(string filename)
        {
            // The extension is compared in upper case. Every supported type goes to
            // FormatExporter.Load. Any other extension, including none, returns null without
            // opening the file.
            string ext = Path.GetExtension(filename).ToUpper();
            ImgF loadedim = null;
            if (ext == ".TIF" || ext == ".TIFF")
            {
                loadedim = ImgF.FormatExporter.Load(filename);
            }

            if (ext == ".JPG" || ext == ".JPEG")
            {
                loadedim = ImgF.FormatExporter.Load(filename);
            }

            if (ext == ".PNG")
            {
                loadedim = ImgF.FormatExporter.Load(filename);
            }

            return loadedim;
        }

        /// <summary>
        /// Saves image to file.
        /// </summary>
        /// <param name="newfile">Given filename (or path)</param>
        public void Save(string newfile)
        {
            // FormatExporter chooses the file format from the extension of newfile.
            FormatExporter.Save(this, newfile);
        }

        /// <summary>
        /// Inverts itself (this)
        /// </summary>
        /// <param name="maxcolor"></param>
        /// <returns></returns>
        public ImgF Invert(float maxcolor = 1.0f)
        {
            // Works in place as maxcolor - value. The default of 1 suits images normalized to
            // 0..1; raw 8-bit data needs 255.
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = maxcolor - d[i];
            }

            return this;
        }

        /// <summary>
        /// Returns inverted image
        /// </summary>
        /// <param name="maxcolor"></param>
        /// <returns></returns>
        public ImgF get_Invert(float maxcolor = 1.0f)
        {
            ImgF clone = EmptyClone();
            for (int i = 0; i < clone.d.Length; i++)
            {
                clone.d[i] = maxcolor - d[i];
            }

            return clone;
        }

        /// <summary>
        /// Binarize itself (this)
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="under"></param>
        /// <param name="over"></param>
        /// <returns></returns>
        public ImgF Binarize(float threshold = 0.5f, float under = 0, float over = 1.0f)
        {
            for (int i = 0; i < d.Length; i++)
            {
                // Only values strictly above the threshold become over. A pixel equal to the
                // threshold, such as 0.5 with the default, becomes under.
                d[i] = d[i] > threshold ? over : under;
            }

            return this;
        }

        /// <summary>
        /// Get binarized image
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="under"></param>
        /// <param name="over"></param>
        /// <returns></returns>
        public ImgF get_Binarize(float threshold = 0.5f, float under = 0, float over = 1.0f)
        {
            ImgF clone = EmptyClone();
            for (int i = 0; i < clone.d.Length; i++)
            {
                clone.d[i] = d[i] > threshold ? over : under;
            }

            return clone;
        }

        /// <summary>
        /// Rotates itself (this) of the angle given.
        /// </summary>
        /// <param name="angle_deg">angle given in degrees (360 circle)</param>
        /// <param name="default_color">default color for the background</param>
        /// <returns>Itself - rotated</returns>
        public ImgF Rotate(double angle_deg, float default_color = 0f)
        {
            // The rotated image's array replaces this image's buffer. Any array obtained earlier
            // through Values keeps the old, unrotated pixels.
            ImgF rotated = get_Rotate(angle_deg, default_color);
            SwapImage(rotated);

            return this;
        }

        /// <summary>
        /// Get a rotaded image of the given angle.
        /// </summary>
        /// <param name="angle_deg">angle in degrees (360 circle)</param>
        /// <param name="default_color">default color for the backgorund</param>
        /// <returns>ImgF - rotated image</returns>
        public ImgF get_Rotate(double angle_deg, float default_color = 0f)
        {
            // Inverse mapping: for each destination pixel, the source position is computed by
            // rotating about (w/2, h/2) with y measured upward from the center. The int cast
            // truncates toward zero, which picks the nearest pixel in that direction.
            double angle_rads = Math.PI * angle_deg / 180.0;
            double s = Math.Sin(angle_rads);
            double c = Math.Cos(angle_rads);
            ImgF imgnew = this.Clone();
            for (int y = 0; y < this.h; y++)
            {
                for (int x = 0; x < this.w; x++)
                {
                    // For a 4x4 image at 90 degrees, s=1 and c=0. Destination (0, 1) gives
                    // newi=(2-1)+2=3 and newj=2-(-(0-2))=0, so it takes source pixel (3, 0).
                    int newi = (int)(c * (x - this.w / 2) + s * (this.h / 2 - y) + this.w / 2);
                    int newj = (int)(this.h / 2 - (-s * (x - this.w / 2) + c * (this.h / 2 - y)));
                    float v = default_color;

                    // Source positions that fall outside the image give default_color. The result
                    // starts as a Clone, so Bits is kept but the context is empty.
                    if (newi >= 0 && newi < w && newj >= 0 && newj < h)
                    {
                        v = d[newj * this.w + newi];
                    }

                    imgnew.d[y * this.w + x] = v;
                }
            }

            return imgnew;
        }

        /// <summary>
        /// Performs FFT of the image (this)
        /// </summary>
        /// <returns>Resulting complex number image</returns>
        public ImgCplx get_FFT()
        {
            // Wraps this image in an ImgCplx and returns what that type's FFT produces.
            return (new ImgCplx(this)).FFT();
        }

        /// <summary>
        /// Calculates DFT of the given image as complex number
        /// real and imag. The transform is always performed in forward direction.
        /// </summary>
        /// <param name="real">Real part of the given image</param>
        /// <param name="imag">Imaginary part of the given image</param>
        /// <param name="dir">Direction: See <seealso cref="FFTDirection"/></param>
        public static void DoFFT(ImgF real, ImgF imag, FFTDirection dir)
        {
            // Transforms real.d and imag.d in place, overwriting the caller's images. Width and
            // height must each be a power of two, or fft1D throws.
            customFFT.fft2D(FFTDirection.FORWARD, real.d, imag.d, real.Width, real.Height);
        }

        /// <summary>
        /// Performs subimage from the given image based on the four variables
        /// </summary>
        /// <param name="x1">X-coordinate of the Region of Interest's (ROI) top left corner</param>
        /// <param name="y1">Y-coordinate of the Region of Interest's (ROI) top left corner</param>
        /// <param name="newW">Width of the subimage</param>
        /// <param name="newH">Height of the subimage</param>
        /// <returns>New subimage</returns>
        public ImgF SubImage(int x1, int y1, int newW, int newH)
        {
            // No bounds check. x1+newW must not exceed the width and y1+newH must not exceed the
            // height, or rows wrap into one another or the indexing throws.
            ImgF imgnew = new ImgF(newW, newH, 0.0f, this.Bits);

            for (int y = 0; y < newH; y++)
            {
                for (int x = 0; x < newW; x++)
                {
                    imgnew.d[y * newW + (x)] =
                        this.d[(y + y1) * w + (x + x1)];
                }
            }

            return imgnew;
        }

        public PointF LocalizeMaximum()
        {
            // Scans row by row. The strict comparison keeps the first maximum found, so ties go to
            // the lowest row and then the lowest column.
            int maxPointX = -1;
            int maxPointY = -1;
            float maximum = float.MinValue;

            for (int r = 0; r < h; r++)
            {
                for (int c = 0; c < w; c++)
                {
                    float val = d[r * w + c];
                    // The (0, 0) clause seeds the search with the first pixel even if it is NaN or
                    // equal to float.MinValue. An empty image returns (-1, -1). X is the column
                    // and Y is the row.
                    if (val > maximum || (c == 0 && r == 0))
                    {
                        maximum = val;
                        maxPointX = c;
                        maxPointY = r;
                    }
                }
            }

            return new PointF(
                maxPointX,
                maxPointY);
        }

        public static PointF PhaseCorrelation(ImgF img1, ImgF img2)
        {
            ImgCplx fft1 = img1.get_FFT();
            ImgCplx fft2 = img2.get_FFT();

            // After conjugation, the next two lines form the complex product (a+ib)(c+id) with d
            // already negated: real part ac-bd, imaginary part bc+ad. The product is not divided
            // by its magnitude, so its inverse transform is a circular cross-correlation.
            fft2.Conj();
            // get_Mul returns a fresh image, so the chained in-place Sub and Add change only that
            // temporary and leave fft1 and fft2 intact.
            var ReR = fft1.Re.get_Mul(fft2.Re).Sub(fft1.Im.get_Mul(fft2.Im));
            var ImR = fft1.Im.get_Mul(fft2.Re).Add(fft1.Re.get_Mul(fft2.Im));

            // Both parts are handed over without copying.
            ImgCplx R = ImgCplx.MakeFromTwoImagesNoCopy(ReR, ImR);

            ImgCplx r = R.IFFT();

            ImgF backtoRealWithoutPerf =r.Re;

            var retPoint = backtoRealWithoutPerf.LocalizeMaximum();

            // Peak positions past half the size stand for negative shifts because of circular
            // wrap-around. On a width of 256, a peak at x=250 becomes -6, while x=128 stays 128.
            if (retPoint.X > backtoRealWithoutPerf.Width / 2)
            {
                retPoint.X = retPoint.X - backtoRealWithoutPerf.Width;
            }

            if (retPoint.Y > backtoRealWithoutPerf.Height / 2)
            {
                retPoint.Y = retPoint.Y - backtoRealWithoutPerf.Height;
            }

            return retPoint;
        }

        /// <summary>
        /// Automatically called by 
        /// <seealso cref="Rotate(double, float)"/>
        /// <seealso cref="Blur(float)"/>
        /// </summary>
        /// <param name="im"></param>
        private void SwapImage(ImgF im)
        {
            // Takes over im's array reference instead of copying it. The context string of this
            // image is kept. Both callers discard im right afterwards.
            d = im.d;
            w = im.w;
            h = im.h;
            bits = im.bits;
        }

        /// <summary>
        /// Performs Gaussian Blur (it uses box blurring because
        /// that provides much faster results
        /// </summary>
        /// <param name="r">Radius of circle.</param>
        /// <returns></returns>
        public ImgF get_Blur(float r)
        {
            // The clone is needed because gaussBlur_4 also uses its source array as scratch space
            // and overwrites it. The blurred pixels end up in ret.
            var clone = Clone();

            ImgF ret = this.EmptyClone();

            ImgF.gaussBlur_4(clone.d, ret.d, w, h, r);

            return ret;
        }

        /// <summary>
        /// Version which performs the blur itself (no cloning needed).
        /// </summary>
        /// <param name="r">Radius of circle</param>
        /// <returns>Itself.</returns>
        public ImgF Blur(float r)
        {
            // The blurred buffer replaces this image's array through SwapImage.
            ImgF ret = get_Blur(r);
            this.SwapImage(ret);
            return this;
        }

        private static float[] boxesForGauss(float sigma, int n)  // standard deviation, number of boxes
        {
            // Picks n odd box widths whose combined variance approximates sigma^2; a box of width
            // w contributes (w^2-1)/12. The ideal width is floored and made odd to give wl, and wu
            // is the next odd width.
            float wIdeal = (float)Math.Floor(Math.Sqrt((12 * sigma * sigma / n) + 1));  // Ideal averaging filter width 
            if (wIdeal % 2 == 0)
            {
                wIdeal--;
            }

            int wl = (int)wIdeal;
            int wu = wl + 2;

            // mIdeal is the number of boxes that should use the smaller width. For sigma=2 and
            // n=3: wIdeal=floor(sqrt(17))=4, made odd gives 3, so wl=3 and wu=5;
            // mIdeal=(48-27-36-9)/(-16)=1.5.
            double mIdeal = (double)(
                (12 * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) /
                (-4 * wl - 4));

            // Math.Round rounds halves to even by default, so 1.5 becomes 2. That gives sizes {3,
            // 3, 5}.
            double m = Math.Round(mIdeal);

            float[] sizes = new float[n];

            for (int i = 0; i < n; i++)
            {
                sizes[i] = i < m ? wl : wu;
            }
            return sizes;
        }

        private static void gaussBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Box widths become radii by (width-1)/2; for {3, 3, 5} that is 1, 1 and 2. The three
            // passes alternate between the two buffers, so the final result lands in tcl and scl
            // is left holding intermediate data.
            var bxs = boxesForGauss(r, 3);
            boxBlur_4(scl, tcl, w, h, (bxs[0] - 1) / 2);
            boxBlur_4(tcl, scl, w, h, (bxs[1] - 1) / 2);
            boxBlur_4(scl, tcl, w, h, (bxs[2] - 1) / 2);
        }

        private static void boxBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // The source is copied into the target first, because the horizontal pass then reads
            // from tcl and writes into scl, and the vertical pass writes the result back into tcl.
            // scl is destroyed either way.
            for (int i = 0; i < scl.Length; i++)
            {
                tcl[i] = scl[i];
            }

            boxBlurH_4(tcl, scl, w, h, r);
            boxBlurT_4(scl, tcl, w, h, r);
        }

        private static void boxBlurH_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Sliding window of 2r+1 samples along each row, with the running total updated by one
            // add and one subtract per pixel. Samples before the start repeat the first value fv,
            // and samples past the end repeat the last value lv.
            float iarr = 1.0f / (r + r + 1.0f);
            for (int i = 0; i < h; i++)
            {
                int ti = i * w;
                int li = ti; float val = scl[ti]; float val2 = scl[ti + w - 1];
                int ri = (int)(ti + r);
                float fv = val;
                float lv = val2;
                float val3 = (r + 1) * fv; // padding y
                for (int j = 0; j < r; j++)
                {
                    val3 += scl[ti + j];
                }

                // For row [a, b, c, d] with r=1: the total starts at 3a and the outputs are
                // (2a+b)/3, (a+b+c)/3, (b+c+d)/3 and, from the last loop, (c+2d)/3.
                for (int j = 0; j <= r; j++) { val3 += scl[ri++] - fv; tcl[ti++] = val3 * iarr; }
                for (float j = r + 1; j < w - r; j++) { val3 += scl[ri++] - scl[li++]; tcl[ti++] = val3 * iarr; }
                for (float j = w - r; j < w; j++) { val3 += lv - scl[li++]; tcl[ti++] = val3 * iarr; }
            }
        }

        private static void boxBlurT_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Same sliding window as boxBlurH_4, but down each column with a stride of w. The
            // padding repeats the column's top value fv and bottom value lv.
            float iarr = 1.0f / (r + r + 1);
            for (int i = 0; i < w; i++)
            {
                int ti = i;
                int li = ti; float val = scl[ti]; float val2 = scl[ti + w * (h - 1)];
                int ri = (int)(ti + r * w);
                float fv = val;
                float lv = val2;
                float val3 = (r + 1) * val; // padding x
                for (int j = 0; j < r; j++)
                {
                    val3 += scl[ti + j * w];
                }

                // Leading part: the window takes in new samples while the top padding drops out.
                for (int j = 0; j <= r; j++)
                {
                    val3 += scl[ri] - fv;
                    tcl[ti] = val3 * iarr;
                    ri += w;
                    ti += w;
                }

                // Middle part: one sample enters at ri and one leaves at li each step.
                for (float j = r + 1; j < h - r; j++)
                {
                    val3 += scl[ri] - scl[li];
                    tcl[ti] = val3 * iarr;
                    li += w;
                    ri += w;
                    ti += w;
                }

                // Trailing part: the bottom value lv enters while samples leave at li.
                for (float j = h - r; j < h; j++)
                {
                    val3 += lv - scl[li];
                    tcl[ti] = val3 * iarr;
                    li += w;
                    ti += w;
                }
            }
        }

        /// <summary>
        /// Converts between ImgF and the Windows imaging bitmap types. Loads and saves use separate
        /// locks, so they serialize among themselves but a load can run during a save.
        /// </summary>
        private class FormatExporter
        {
            static Object _ReadLock = new object();
            static Object _WriteLock = new object();

            public static System.Windows.Media.Imaging.BitmapSource FromArray(ImgF im)
            {
                System.Windows.Media.PixelFormat pf = System.Windows.Media.PixelFormats.Default;

                // Pixel values are truncated to integers with no rescaling. An image normalized to
                // 0..1 must first be multiplied by its maximum color, or it exports as only 0s and
                // 1s.
                Int32 bytes_per_pixel = im.Bits / 8;
                Byte[] ucArr = new Byte[im.w * im.h * bytes_per_pixel];

                if (bytes_per_pixel == 1)
                {
                    pf = System.Windows.Media.PixelFormats.Gray8;

                    for (int i = 0; i < im.d.Length; i++)
                    {
                        ucArr[i] = (byte)im.d[i];
                    }
                }

                if (bytes_per_pixel == 2)
                {
                    pf = System.Windows.Media.PixelFormats.Gray16;

                    // Each 16-bit sample is written low byte first into the buffer.
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        ushort val = (ushort)im.d[i];
                        ucArr[2 * i] = (byte)(val & 0xFF);
                        ucArr[2 * i + 1] = (byte)(val >> 8);
                    }
                }

                System.Windows.Media.Imaging.WriteableBitmap bitmap =
                    new System.Windows.Media.Imaging.WriteableBitmap(im.w, im.h, 96, 96, pf, null);

                // The stride is bytes per pixel times the width, which matches the tightly packed
                // buffer filled above.
                bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, im.w, im.h), ucArr, bytes_per_pixel * im.w, 0);

                return (System.Windows.Media.Imaging.BitmapSource)bitmap;
            }

            public static void Save(ImgF im, string filename)
            {
                lock (_WriteLock)
                {
                    string ext = Path.GetExtension(filename).ToUpper();

                    // PGM and PNM are written by SavePGM before any bitmap is built.
                    if (ext == ".PGM" || ext == ".PNM")
                    {
                        SavePGM(im, filename);
                        return;
                    }

                    System.Windows.Media.Imaging.BitmapFrame frame = null;
                    System.Windows.Media.Imaging.BitmapEncoder enc = null;

                    frame = System.Windows.Media.Imaging.BitmapFrame.Create(FromArray(im));

                    // JPEG is encoded at quality 90. An extension that matches no encoder leaves
                    // enc null, and no file is written.
                    if (ext == ".JPG" || ext == ".JPEG")
                    {
                        var jpegenc = new System.Windows.Media.Imaging.JpegBitmapEncoder
                        {
                            Frames = { frame }
                        };
                        int quality = 90;
                        jpegenc.QualityLevel = quality;
                        enc = jpegenc;
                    }
                    else if (ext == ".TIF" || ext == ".TIFF")
                    {
                        enc = new System.Windows.Media.Imaging.TiffBitmapEncoder
                        {
                            Frames = { frame }
                        };
                    }
                    else if (ext == ".PNG")
                    {
                        enc = new System.Windows.Media.Imaging.PngBitmapEncoder
                        {
                            Frames = { frame }
                        };
                    }

                    // File.Create replaces any existing file of that name.
                    if (enc != null)
                        using (var stm = File.Create(filename))
                        {
                            enc.Save(stm);
                        }
                }
            }

            public static ImgF Load(string filename)
            {
                lock (_ReadLock)
                {
                    ImgF im = null;

                    string contextAsString = "";

                    using (var stm = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        string ext = Path.GetExtension(filename).ToUpper();

                        System.Windows.Media.Imaging.BitmapSource bmpsrc = null;

                        // The decoder is chosen by extension and only the first frame is read.
                        // PreservePixelFormat keeps the file's depth, so BitsPerPixel reflects
                        // what is stored.
                        if (ext == ".TIF" || ext == ".TIFF")
                        {
                            bmpsrc = new System.Windows.Media.Imaging.TiffBitmapDecoder(
                                stm,
                                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                                System.Windows.Media.Imaging.BitmapCacheOption.Default).Frames[0];
                        }
                        else if (ext == ".JPG" || ext == ".JPEG")
                        {
                            bmpsrc = new System.Windows.Media.Imaging.JpegBitmapDecoder(
                                stm,
                                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                                System.Windows.Media.Imaging.BitmapCacheOption.Default).Frames[0];
                        }
                        else if (ext == ".PNG")
                        {
                            bmpsrc = new System.Windows.Media.Imaging.PngBitmapDecoder(
                                stm,
                                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                                System.Windows.Media.Imaging.BitmapCacheOption.Default).Frames[0];
                        }

                        if (bmpsrc == null)
                        {
                            // Returning here still closes the stream and releases the lock.
                            return null;
                        }

                        int w = bmpsrc.PixelWidth;
                        int h = bmpsrc.PixelHeight;

                        var format = bmpsrc.Format;
                        int default_bits = format.BitsPerPixel;

                        im = new ImgF(w, h, 0, default_bits);

                        // Stride is whole bytes per row, which holds for the 8- and 16-bit gray
                        // cases copied below.
                        int stride = w * (bmpsrc.Format.BitsPerPixel / 8);
                        byte[] data = new byte[h * stride];
                        System.Windows.Int32Rect rect1 = new System.Windows.Int32Rect(0, 0, w, h);
                        bmpsrc.CopyPixels(rect1, data, stride, 0);

                        // 8-bit samples are stored as raw gray levels 0..255, not normalized.
                        if (default_bits == 8)
                        {
                            for (int i = 0; i < data.Length; i++)
                            {
                                im.Values[i] = data[i];
                            }
                        }

                        // 16-bit samples are read low byte first: bytes 0x34 and 0x12 give
                        // 0x1234=4660. Any other depth, for example a color format, skips both
                        // loops and yields an all-zero image whose Bits is set to the file's bits
                        // per pixel.
                        if (default_bits == 16)
                        {
                            for (int i = 0; i < data.Length / 2; i++)
                            {
                                im.Values[i] = data[2 * i] + 256 * data[2 * i + 1];
                            }
                        }

                        try
                        {
                            /* Read map information from TIFF */
                            var metadata = (System.Windows.Media.Imaging.BitmapMetadata)bmpsrc.Metadata;
                            // Reads one fixed IFD tag as the context string. If the metadata is
                            // missing, has another type or the query fails, the exception is
                            // logged and the image is still returned without a context.
                            var query_contextAsString = "/ifd/{ushort=34682}";

                            if (metadata.ContainsQuery(query_contextAsString))
                            {
                                contextAsString = metadata.GetQuery(query_contextAsString) as string;
                                im.contextAsString = contextAsString;
                            }
                        }
                        catch(Exception e)
                        {
                            Logger.LogException(e, "Error Metadata missing");
                        }
                    }

                    return im;
                }
            }

            /// <summary>
            /// Saves the image as binary PGM (P5)
            /// </summary>
            /// <param name="im"></param>
            /// <param name="filename"></param>
            public static void SavePGM(ImgF im, string filename)
            {
                // The header is the binary grayscale magic P5, a comment line, the width and
                // height, and the maximum value 2^bits-1. A 640x480 8-bit image gets
                // "P5\n#test\n640 480\n255\n".
                var maxcolor = im.CalculateIntegerMaxColor();

                string head = string.Format("P{0}\n#test\n{1} {2}\n{3}\n", new object[] { 5, im.Width, im.Height, maxcolor });

                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    byte[] data = System.Text.Encoding.ASCII.GetBytes(head);
                    bw.Write(data, 0, data.Length);

                    // Samples are truncated to integers, one byte each at 8 bits. Bits other than
                    // 8 or 16 produce a file with the header only.
                    if (im.bits == 8)
                    {
                        for (int i = 0; i < im.h; i++)
                        {
                            for (int j = 0; j < im.w; j++)
                            {
                                bw.Write((byte)im.d[i * im.w + j]);
                            }
                        }
                    }

                    if (im.bits == 16)
                    {
                        for (int i = 0; i < im.h; i++)
                        {
                            for (int j = 0; j < im.w; j++)
                            {
                                // PGM stores 16-bit samples most significant byte first.
                                ushort v = (ushort)im.d[i * im.w + j];
                                bw.Write((byte)(v >> 8));
                                bw.Write((byte)(v & 0xFF));
                            }
                        }
                    }
                }
            }
        }

        #region Custom naive implementation of FFT

        /// <summary>
        /// A naive and simple implementation of FFT 
        /// without any lib. Allows to calculate FFT
        /// in floating points.
        /// 
        /// You must first create ImgF as an image containing only real coeficents, second
        /// an ImgF imaginary part, then call the method (static) DoFFT, meaning direct
        /// FFT. You can use the proper wrapper methods instead :
        /// 
        /// See <seealso cref="get_FFT"/>
        /// See <seealso cref="ImgCplx.IFFT"/>
        /// </summary>
        public class customFFT
        {

            /// <summary>
            /// Implements plain in-place FFT 1D algorithm (iterative radix-2 with bit reversal)
            /// for complex vectors whose size is a power of 2.
            /// </summary>
            /// <remarks>
            /// This method is also used as a part of the 2D FFT.
            /// </remarks>
            /// <returns>This method is void, return is put directly in x and y</returns>
            public static void fft1D(FFTDirection dir, float[] x, float[] y)
            {
                // First rejects lengths that differ or are odd. An empty array passes this test
                // but fails the power-of-two test below.
                if (x.Length != y.Length || x.Length % 2 != 0)
                {
                    throw new Exception("Arrays are not of same size, or have odd size");
                }

                long n = x.Length, i, j, k, n2, l, l1, l2;
                float c1, c2, tx, ty, t1, t2, u1, u2, z;

                long nu = 0;
                long _g = 1;

                // Doubles _g until it reaches n, counting the stages in nu. For n=8, _g goes 1, 2,
                // 4, 8 and nu=3. Any n that is not a power of two overshoots and throws.
                while (_g < n)
                {
                    _g *= 2;
                    nu++;
                }

                if (_g != n)
                {
                    throw new Exception("size must by power of 2");
                }

                /* Do the bit reversal */
                n2 = n >> 1;
                j = 0;

                // j follows the bit-reversed value of i through a reversed carry: high bits are
                // cleared while set, then the next one is added. Each pair is swapped once, when
                // i<j; for n=8, index 1 swaps with 4 and 3 with 6.
                for (i = 0; i < n - 1; i++)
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

                    k = n2;

                    while (k <= j)
                    {
                        j -= k;
                        k >>= 1;
                    }

                    j += k;
                }

                /* Compute the FFT */
                c1 = (float)-1.0;
                c2 = (float)0.0;
                l2 = (long)1;

                for (l = 0; l < nu; l++)
                {
                    l1 = l2;
                    l2 <<= 1;
                    u1 = (float)1.0;
                    u2 = (float)0.0;
                    j = (long)0;

                    // For stage l, butterflies pair i with i+l1 inside blocks of l2=2*l1. (u1, u2)
                    // is rotated by (c1, c2) once per j to step through that stage's twiddle
                    // factors.
                    for (j = 0; j < l1; j++)
                    {
                        i = j;

                        while (i < n)
                        {
                            k = i + l1;
                            t1 = u1 * x[k] - u2 * y[k];
                            t2 = u1 * y[k] + u2 * x[k];
                            x[k] = x[i] - t1;
                            y[k] = y[i] - t2;
                            x[i] += t1;
                            y[i] += t2;
                            i += l2;
                        }

                        z = u1 * c1 - u2 * c2;
                        u2 = u1 * c2 + u2 * c1;
                        u1 = z;
                    }

                    // Half-angle formulas move to the next stage's angle. c2 must be computed from
                    // the old c1 before c1 is overwritten. The forward direction takes the
                    // negative sine.
                    c2 = (float)Math.Sqrt((1.0 - c1) / 2.0);
                    if (dir == FFTDirection.FORWARD)
                    {
                        c2 = -c2;
                    }

                    c1 = (float)Math.Sqrt((1.0 + c1) / 2.0);
                }

                /* Scaling for forward transform */
                if (dir == FFTDirection.FORWARD)
                {
                    // Only the forward transform divides by n, so a forward and inverse round trip
                    // returns the input. In 2D the forward result is scaled by 1/(nx*ny) overall.
                    for (i = 0; i < n; i++)
                    {
                        x[i] /= n;
                        y[i] /= n;
                    }
                }
            }

            /// <summary>
            /// Implements FFT for two dimensional array based on
            /// 1D FFT methods repeated over the rows and then the columns,
            /// using an intermediary memory holding a row or a column respectively.
            /// </summary>
            /// <param name="dir"></param>
            /// <param name="cRe">Points to real representation by 2D</param>
            /// <param name="cIm">Points to imaginary representation by 2D</param>
            /// <param name="nx">Size of a single row</param>
            /// <param name="ny">Size of a single column</param>
            public static void fft2D(FFTDirection dir, float[] cRe, float[] cIm, int nx, int ny)
            {
                // Transforms every row, then every column. Each is copied into a temporary array
                // because column elements are nx apart. Both nx and ny must be powers of two, and
                // the arrays must hold at least nx*ny values.
                int i, j;
                /* Transform rows */
                float[] real_tmp = new float[nx];
                float[] imag_tmp = new float[nx];

                for (j = 0; j < ny; j++)
                {
                    for (i = 0; i < nx; i++)
                    {
                        real_tmp[i] = cRe[j * nx + i];
                        imag_tmp[i] = cIm[j * nx + i];
                    }

                    ImgF.customFFT.fft1D(dir, real_tmp, imag_tmp);

                    for (i = 0; i < nx; i++)
                    {
                        cRe[j * nx + i] = real_tmp[i];
                        cIm[j * nx + i] = imag_tmp[i];
                    }
                }

                real_tmp = new float[ny];
                imag_tmp = new float[ny];

                for (i = 0; i < nx; i++)
                {
                    for (j = 0; j < ny; j++)
                    {
                        real_tmp[j] = cRe[j * nx + i];
                        imag_tmp[j] = cIm[j * nx + i];
                    }

                    ImgF.customFFT.fft1D(dir, real_tmp, imag_tmp);

                    for (j = 0; j < ny; j++)
                    {
                        cRe[j * nx + i] = real_tmp[j];
                        cIm[j * nx + i] = imag_tmp[j];
                    }
                }
            }
        }

        /// <summary>
        /// Used as direction of FFT for single 1D and 2D FFT algorithms
        /// </summary>
        public enum FFTDirection
        {
            /// <summary>
            /// fft1D compares against FORWARD only: it selects the negative-sine twiddles and the
            /// 1/n scaling, and any other value runs unscaled with positive sines.
            /// </summary>
            FORWARD = 0,
            BACKWORD = 1
        }

        #endregion
    }
}

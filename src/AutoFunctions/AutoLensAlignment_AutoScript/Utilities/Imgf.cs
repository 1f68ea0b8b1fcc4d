/*
 * Holds a grayscale image as a row-major float array with a bit-depth label and a context string,
 * and supplies arithmetic, filtering, resampling, similarity and registration routines on it.
 * Pixels come in through CreateFrom (from an AdornedImage) or Load. They go out through Save or a
 * WPF bitmap, both handled by the nested FormatExporter, which converts between floats and 8- or
 * 16-bit integer samples. Most operations come in pairs: a get_ form builds a new image from
 * EmptyClone, and an in-place form overwrites the buffer and returns this for chaining. SSIM_map,
 * PhaseCorrelation and get_Blur are built from convolution, bicubic resizing, the radix-2 FFT in
 * customFFT and a three-pass box blur, and two-image operations size their loops by one operand,
 * so both images need the same dimensions.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Drawing;
using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Logging;

using System.IO;
using System.Runtime.InteropServices;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript.Utilities
{
    /// <summary>
    /// Simplified Double Represenation of an Image, Can export to BitmapSource 
    /// </summary>
    public class ImgF
    {
        /// <summary>
        /// Depth label used to pick the integer pixel format on export and the maximum colour
        /// value; the float values themselves are not limited by it.
        /// </summary>
        int bits;
        /// <summary>
        /// Size in pixels; pixel (x, y) is stored at d[y * w + x].
        /// </summary>
        int w, h;
        public int Width => w;
        public int Height => h;
        public int Bits => bits;

        /// <summary>
        /// Change the color depth (8 bits or 16 bits) of the image.
        /// </summary>
        public ImgF ChangeBits(Bitness bitness)
        {
            // Only the label changes: pixel values keep their range, and any Bitness other than
            // gray8 or gray16 leaves bits as it was.
            if (bitness == Bitness.gray8)
                bits = 8;
            if (bitness == Bitness.gray16)
                bits = 16;
            return this;
        }

        /// <summary>
        /// Free text carried with the pixels; CreateFrom copies it from the AdornedImage and Load
        /// fills it from TIFF metadata, while EmptyClone, and so Clone, SubImage and every get_
        /// result, start with it empty.
        /// </summary>
        string contextAsString;
        public string ContextAsString { get => contextAsString; set => contextAsString = value; }

        /// <summary>
        /// Buffer of length w * h; SwapImage replaces it with another image's array rather than
        /// copying into it.
        /// </summary>
        float[] d;                          // dimensions, data buffer image data, 
        /// <summary>
        /// Only the reference is read-only: callers get the live array, and FormatExporter.Load
        /// writes pixels through it.
        /// </summary>
        public float[] Values => d;     // readonly

        /// <summary>
        /// A width or height of 0 gives an empty buffer, which FormatExporter.Load uses as a
        /// placeholder; the depth defaults to 8 bits.
        /// </summary>
        public ImgF(int width, int height, float default_val = 0, int default_bits = 8, String sContextAsString = "")
        {
            Initialize(width, height, default_val, default_bits, sContextAsString);
        }

        /// <summary>
        /// Same size and depth, all pixels zero and the context string dropped; every get_ method
        /// and operator builds its result from this.
        /// </summary>
        public ImgF EmptyClone()
        {
            return new ImgF(w, h, 0, Bits, "");
        }

        /// <summary>
        /// Copies the pixel values, but because it starts from EmptyClone the context string is not
        /// carried over.
        /// </summary>
        public ImgF Clone()
        {
            ImgF res = EmptyClone();
            for (int n = 0; n < d.Length; n++)
                res.d[n] = d[n];
            return res;
        }

        void Initialize(int width, int height, float default_val = 0, int default_bits = 8, String sContextAsString = "")
        {
            this.w = width;
            this.h = height;
            bits = default_bits;
            d = new float[w * h];
            contextAsString = sContextAsString;
            // A new float array is already all zeros, so the fill loop only runs for a non-zero
            // default.
            if (default_val != 0)
            {
                for (int i = 0; i < d.Length; i++)
                    d[i] = default_val;
            }
        }

        private int CalculateIntegerMaxColor()
        {
            // A non-positive depth yields 1, so dividing by the result never divides by zero; 12
            // bits gives 2^12 − 1 = 4095.
            if (Bits <= 0) return 1;
            int maxColor = (int)Math.Pow(2, Bits) - 1;      // 255 for 8 bit , 65535 for 16 bit images
            return maxColor;
        }

        /// <summary>
        /// Creates an ImgF based on the given AdornedImage.
        /// </summary>
        /// <param name="adim">An adorned image</param>
        /// <param name="divideAllValuesByMaxColor">If true all values will be divided by the value range</param>
        /// <returns>An ImgF having the same dimensions as the AdornedImage holding a similar image (optionally scaled between 0 and 1)</returns>
        public unsafe static ImgF CreateFrom(AdornedImage adim, bool divideAllValuesByMaxColor = false)
        {
            // Reads n consecutive samples starting at Ptr(0), so the k-th sample in memory becomes
            // d[k] in row-major order.
            int w = adim.Image.Descriptor.Width;
            int h = adim.Image.Descriptor.Height;
            int bits = adim.Image.Descriptor.Bits;
            int n = w * h;

            // Depths other than 8 or 16 bits match neither branch and leave every pixel at 0.
            int bytes = bits / 8;
            ImgF im = new ImgF(w, h, 0, bits);
            // With the flag set, an 8-bit sample of 255 becomes 255 / 255 = 1 and 128 becomes
            // about 0.502; without it the divisor is 1 and values keep their integer range.
            float scale = divideAllValuesByMaxColor ? im.CalculateIntegerMaxColor() : 1;
            if (bytes == 1)
            {
                using (var acc = adim.Image.GetReadAccess<byte>())
                {
                    // The pointer advances one byte per pixel and is used only while the read
                    // access is held by the using block.
                    byte* bt = (byte*)acc.Ptr(0);
                    for (int i = 0; i < n; i++)
                    {
                        byte dd = *bt++;
                        im.d[i] = dd / scale;
                    }
                }
            }

            if (bytes == 2)
            {
                using (var acc = adim.Image.GetReadAccess<ushort>())
                {
                    ushort* bt = (ushort*)acc.Ptr(0);
                    for (int i = 0; i < n; i++)
                    {
                        ushort dd = *bt++;
                        im.d[i] = dd / scale;
                    }
                }
            }

            // Set after the pixel copy because the constructor above was given an empty context.
            im.contextAsString = adim.ContextAsString;
            return im;
        }

        /// <summary>
        /// Internal helper class for exporting the image and rendering to a windows bitmap
        /// </summary>
        class FormatExporter
        {
            /// <summary>
            /// Each float is truncated to a byte or ushort, so an image scaled to 0..1 exports as 0
            /// everywhere except pixels exactly equal to 1, unless it is first multiplied back by
            /// the maximum colour.
            /// </summary>
            public static BitmapSource FromArray(ImgF im)
            {
                PixelFormat format = PixelFormats.Default;

                int bytesPerPixel = im.Bits / 8;
                // Buffer size follows the depth: a 100 × 50 image at 16 bits needs 100 * 50 * 2 =
                // 10000 bytes.
                byte[] dat = new byte[im.w * im.h * bytesPerPixel];      // image data target, 8bit

                if (bytesPerPixel == 1)
                {
                    format = PixelFormats.Gray8;
                    for (int i = 0; i < im.d.Length; i++)
                        dat[i] = (byte)(im.d[i]);
                }
                if (bytesPerPixel == 2)
                {
                    format = PixelFormats.Gray16;
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        // Gray16 expects the low byte first, so the value 0x1234 is stored as 0x34
                        // followed by 0x12.
                        ushort val = (ushort)(im.d[i]);
                        dat[2 * i] = (byte)(val & 0xff);                 // convert to little endian
                        dat[2 * i + 1] = (byte)((val >> 8) & 0xff);      // convert to little endian
                    }
                }
                WriteableBitmap bitmap = new WriteableBitmap(im.w, im.h, 96, 96, format, null);
                // The stride is exactly one row of bytes, bytesPerPixel * width, because dat has
                // no row padding; the bitmap is created at 96 dpi.
                bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, im.w, im.h), dat, bytesPerPixel * im.w, 0);
                return bitmap;
            }

            /// <summary>
            /// Shared by every call to Save, so saves run one at a time even when they target
            /// different files.
            /// </summary>
            static object _WriteLock = new object();
            public static void Save(ImgF im, string filename)
            {
                lock (_WriteLock)
                {
                    // ToUpper makes the extension test case-insensitive, so .png and .PNG behave
                    // alike.
                    string fileExt = Path.GetExtension(filename).ToUpper();
                    if (fileExt == ".PGM" || fileExt == ".PNM")
                    {
                        // Use own methods
                        SavePGM(im, filename); return;
                    }

                    BitmapFrame frame = null;
                    BitmapEncoder encoder = null;
                    // Encoding goes through FromArray, so only 8- and 16-bit depths map to a gray
                    // pixel format.
                    frame = BitmapFrame.Create(FromArray(im));
                    if (fileExt == ".JPG" || fileExt == ".JPEG")
                    {
                        // JPEG is lossy even at quality 90, so pixels read back after saving can
                        // differ from the stored floats.
                        int jpegquality = 90;
                        encoder = new JpegBitmapEncoder() { Frames = { frame }, QualityLevel = jpegquality };
                    }
                    else if (fileExt == ".TIF" || fileExt == ".TIFF")
                        encoder = new TiffBitmapEncoder() { Frames = { frame } };
                    else if (fileExt == ".PNG")
                        encoder = new PngBitmapEncoder() { Frames = { frame } };

                    // An unrecognized extension leaves encoder null, so nothing is written and no
                    // error is raised.
                    if (encoder != null)
                    {
                        using (FileStream stream = File.Create(filename))
                        {
                            encoder.Save(stream);
                        }
                    }
                }
            }

            /// <summary>
            /// Load an image from fileName. Considers metadata. Beware: returns null for an unsupported format.
            /// </summary>
            /// <param name="filename">filename inc. path</param>
            /// <returns></returns>
            static object _ReadLock = new object();
            /// <summary>
            /// Decodes only the first frame of a TIFF, JPEG or PNG with its pixel format preserved,
            /// copies the raw bytes, and converts only 8- and 16-bit samples to floats.
            /// </summary>
            public static ImgF Load(string filename)
            {
                lock (_ReadLock)
                {
                    // Placeholder that is replaced once a frame is decoded; when no frame is
                    // decoded the method returns null, so the placeholder itself is never
                    // returned.
                    ImgF im = new ImgF(0, 0);
                    string context = "";
                    // FileShare.Read lets other readers open the same file while it is decoded,
                    // and the pixel copy and metadata read both happen before the stream is
                    // closed.
                    using (Stream istream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        string extension = Path.GetExtension(filename).ToUpper();
                        BitmapSource frame = null;
                        if (extension == ".TIF" || extension == ".TIFF")
                            frame = new TiffBitmapDecoder(istream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default)   // allow for multiple opens
                                .Frames[0];
                        else if (extension == ".JPG" || extension == ".JPEG")
                            frame = new JpegBitmapDecoder(istream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default)
                                .Frames[0];
                        else if (extension == ".PNG")
                            frame = new PngBitmapDecoder(istream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default)
                                .Frames[0];
                        // frame stays null only for an extension none of the three decoders
                        // handles.
                        if (frame != null)
                        {
                            int width = frame.PixelWidth, height = frame.PixelHeight;
                            int bits = frame.Format.BitsPerPixel;
                            im = new ImgF(width, height, 0, bits);
                            // Assumes whole bytes per pixel and no row padding, so dat holds
                            // height rows of exactly stride bytes.
                            int stride = width * (frame.Format.BitsPerPixel / 8);
                            byte[] dat = new byte[height * stride];
                            frame.CopyPixels(new System.Windows.Int32Rect(0, 0, width, height), dat, stride, 0);
                            if (bits == 8)
                                for (int i = 0; i < dat.Length; i++)
                                    im.Values[i] = dat[i];
                            // 16-bit samples arrive low byte first: bytes 0x34, 0x12 give 52 + 256
                            // * 18 = 4660, which is 0x1234.
                            if (bits == 16)
                                for (int i = 0; i < dat.Length / 2; i++)
                                    im.Values[i] = dat[2 * i] + 256 * dat[2 * i + 1];
                            // Metadata is optional: any exception while reading it is logged and
                            // the already converted pixels are still returned.
                            try
                            {
                                BitmapMetadata bitmapMetadata = (BitmapMetadata)frame.Metadata;
                                // Looks up a TIFF IFD entry by its numeric tag; if present, its
                                // text becomes the image's context string.
                                string query = "/ifd/{ushort=34682}";
                                if (bitmapMetadata.ContainsQuery(query))
                                {
                                    context = bitmapMetadata.GetQuery(query) as string;
                                    im.contextAsString = context;
                                }
                            }
                            catch (Exception messageError)
                            {
                                Logger.LogException(messageError, "Error Metadata missing");
                            }
                            return im;
                        }
                        return null;
                    }
                }
            }

            /// <summary>
            /// Raw image formats are PGM (monochrome), and PPM (color) images,  Works for bits 8 an 16 bit images.
            /// </summary>
            public static void SavePGM(ImgF im, string filename)
            {
                // P5 Monochrome PGM
                int format = 5;
                // channels is fixed at 1, so the header always starts with P5, binary grayscale.
                int channels = 1;
                int colorMax = im.CalculateIntegerMaxColor();
                if (channels == 1) format = 5;
                else if (channels == 3) format = 6;
                else format = 5;

                // The header holds the magic number, a '#' comment line, width and height, then
                // the maximum sample value; a 16-bit image writes 65535, and Netpbm readers take
                // any maximum above 255 to mean two bytes per sample.
                string header = String.Format("P{0}\n#test\n{1} {2}\n{3}\n", format, im.Width, im.Height, colorMax);
                using (FileStream FS = new FileStream(filename, FileMode.Create, System.IO.FileAccess.Write))
                using (BinaryWriter BW = new BinaryWriter(FS))
                {
                    // Write header
                    byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                    BW.Write(headerBytes, 0, headerBytes.Length);
                    if (channels == 1)      // Monochrome
                    {
                        // Values are truncated by the cast; depths other than 8 or 16 write the
                        // header and no pixels.
                        if (im.bits == 8)
                            for (int y = 0; y < im.h; y++)
                            {
                                for (int x = 0; x < im.w; x++)
                                    BW.Write((byte)im.d[y * im.w + x]);
                            }
                        if (im.bits == 16)
                            for (int y = 0; y < im.h; y++)
                            {
                                for (int x = 0; x < im.w; x++)
                                {
                                    UInt16 val = (UInt16)im.d[y * im.w + x];
                                    // Netpbm stores two-byte samples most significant byte first,
                                    // the reverse of FromArray, so 0x1234 is written as 0x12 then
                                    // 0x34.
                                    BW.Write((byte)(val >> 8));
                                    BW.Write((byte)(val & 0xff));
                                }
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Shifted-data variance: subtracting the first pixel keeps the sums small, the mean is
        /// restored as offset + s / n, and the sample variance divides by n − 1. Example d = {2, 4,
        /// 6}: offset 2, v = 0, 2, 4, s = 6, sq = 20, mean = 4, variance = (20 − 36 / 3) / 2 = 4.
        /// </summary>
        public float Variance_Mean(out float mean)
        {
            float n = w * h;
            float s = 0;
            float sq = 0;
            // An empty image returns 0 for both values before d[0] is read.
            if (n == 0) { mean = 0; return 0; }
            float offset = d[0];                // need to offset the values to improve numerical stability, otherwise high rounding errors
            for (int pos = 0; pos < d.Length; pos++)
            {
                float v = d[pos] - offset;
                s += v;
                sq += v * v;
            }

            mean = offset + s / n;
            // With a single pixel both the numerator and n − 1 are 0, so the float result is NaN.
            return (sq - s * s / n) / (n - 1.0f);
        }
        public float Variance()
        {
            float m; return Variance_Mean(out m);
        }

        /// <summary>
        /// Plain sum without the offset trick of Variance_Mean; an empty image gives 0 / 0, which
        /// is NaN for floats.
        /// </summary>
        public float Mean()
        {
            float s = 0;
            for (int pos = 0; pos < d.Length; pos++)
            {
                float v = d[pos];
                s += v;
            }
            return s / d.Length;
        }
        /// <summary>
        /// In place, each value becomes sc * v + add; sc = 2, add = −1 maps 3 to 5, and SSIM uses
        /// sc = 1 to subtract a mean.
        /// </summary>
        public ImgF ScaleAndAddValue(float sc = 1, float add = 0)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = sc * d[i] + add;
            return this;
        }

        // binary op
        public static ImgF operator +(ImgF im1, ImgF im2)
        {
            // The result size comes from im1; im2 must hold at least as many values or indexing
            // throws, and the same holds for the other two-image operators and methods below.
            ImgF res = im1.EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = im1.d[i] + im2.d[i];
            return res;
        }
        public static ImgF operator *(ImgF im1, ImgF im2)
        {
            ImgF res = im1.EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = im1.d[i] * im2.d[i];
            return res;
        }

        /// <summary>
        /// Element-wise product into a new image, unlike Mul, which overwrites this;
        /// PhaseCorrelation relies on the copy so its spectra stay unchanged.
        /// </summary>
        public ImgF get_Mul(ImgF im2)
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = d[i] * im2.d[i];
            return res;
        }

        /// <summary>
        /// In-place counterpart of get_Mul; returning this lets calls be chained.
        /// </summary>
        public ImgF Mul(ImgF im2)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = d[i] * im2.d[i];
            return this;
        }
        public ImgF get_Add(ImgF im2)
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = d[i] + im2.d[i];
            return res;
        }

        public ImgF Add(ImgF im2)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = d[i] + im2.d[i];
            return this;
        }


        public ImgF get_Sub(ImgF im2)
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = d[i] - im2.d[i];
            return res;
        }

        public ImgF Sub(ImgF im2)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = d[i] - im2.d[i];
            return this;
        }

        /// <summary>
        /// Computes alpha1 * this + alpha2 * im2 + beta per pixel; alpha1 = 1, alpha2 = −1 gives a
        /// difference, and alpha1 = alpha2 = 0.5 gives an average.
        /// </summary>
        public ImgF get_LinearCombine(ImgF im2, float alpha1, float alpha2, float beta = 0)
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = alpha1 * d[i] + alpha2 * im2.d[i] + beta;
            return res;
        }

        public ImgF LinearCombine(ImgF im2, float alpha1, float alpha2, float beta = 0)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = alpha1 * d[i] + alpha2 * im2.d[i] + beta;
            return this;
        }


        public static ImgF operator -(ImgF im1, ImgF im2)
        {
            ImgF res = im1.EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = im1.d[i] - im2.d[i];
            return res;
        }
        /// <summary>
        /// Scalar multiplication exists in both operand orders so that im * 2 and 2 * im both
        /// produce a new scaled image.
        /// </summary>
        public static ImgF operator *(ImgF im1, float alpha)
        {
            ImgF res = im1.EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = alpha * im1.d[i];
            return res;
        }
        public static ImgF operator *(float alpha, ImgF im1)
        {
            ImgF res = im1.EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = alpha * im1.d[i];
            return res;
        }

        /// <summary>
        /// Division by 0 follows float rules: positive values become +Infinity, negative values
        /// −Infinity and 0 becomes NaN.
        /// </summary>
        public static ImgF operator /(ImgF im1, float alpha)
        {
            ImgF res = im1.EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = im1.d[i] / alpha;
            return res;
        }

        public ImgF Div(float alpha)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] /= alpha;
            return this;
        }
        /// <summary>
        /// Per-pixel division in place; a zero in img gives Infinity or NaN at that pixel rather
        /// than an exception.
        /// </summary>
        public ImgF Div(ImgF img)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] /= img.d[i];
            return this;
        }


        /// <summary>
        /// Negation into a new image; the source keeps its values.
        /// </summary>
        public static ImgF operator -(ImgF im1)
        {
            ImgF res = im1.EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = -im1.d[i];
            return res;
        }

        /// <summary>
        /// Math.Pow of a negative pixel with a non-integer exponent, such as 0.5, gives NaN.
        /// </summary>
        public ImgF Pow(float pow)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = (float)Math.Pow(d[i], pow);
            return this;
        }

        public ImgF get_Pow(float pow)
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = (float)Math.Pow(d[i], pow);
            return res;
        }


        /// <summary>
        /// Multiplies each value by itself, which also works for negative pixels where Pow with a
        /// fractional exponent would not.
        /// </summary>
        public ImgF Sqr()
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = d[i] * d[i];
            return this;
        }

        public ImgF get_Sqr()
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = d[i] * d[i];
            return res;
        }


        /// <summary>
        /// Natural logarithm in place: 0 becomes −Infinity and negative pixels become NaN.
        /// </summary>
        public ImgF log()
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = (float)Math.Log(d[i]);
            return this;
        }
        public ImgF get_Log()
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = (float)Math.Log(d[i]);
            return res;
        }

        /// <summary>
        /// Negative pixels become NaN.
        /// </summary>
        public ImgF Sqrt()
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = (float)Math.Sqrt(d[i]);
            return this;
        }

        public ImgF get_Sqrt()
        {
            ImgF res = EmptyClone();
            for (int i = 0; i < res.d.Length; i++)
                res.d[i] = (float)Math.Sqrt(d[i]);
            return res;
        }

        /// <summary>
        /// True 2D convolution with zero padding: the kernel is read mirrored through kr_reverse
        /// and kc_reverse, neighbours outside the image add nothing, and sums build up in double. A
        /// 3 × 3 kernel has centre (1, 1) and covers i − 1..i + 1 and j − 1..j + 1; a kernel 4 wide
        /// has centre 2 and reaches two columns before j and one after.
        /// </summary>
        public static ImgF Convolute(ImgF im1, ImgF kernel)
        {
            ImgF res = im1.EmptyClone();
            int kernel_dx = kernel.w;
            int kernel_dy = kernel.h;

            int im1_dx = im1.w;
            int im1_dy = im1.h;
            int x_center = kernel_dx / 2;  // center of the kernel im1
            int y_center = kernel_dy / 2;  // center of the kernel im1
            int kr = 0, kc = 0;             // kernel row, kernel col
            for (int i = 0; i < im1_dy; i++) // y position  
                for (int j = 0; j < im1_dx; j++) // x position
                {
                    double sum = 0;
                    for (kr = 0; kr < kernel_dy; kr++)
                    {
                        int kr_reverse = kernel_dy - 1 - kr;
                        for (kc = 0; kc < kernel_dx; kc++)
                        {
                            int kc_reverse = kernel_dx - 1 - kc;
                            int y = i + (kr - y_center);        // position im1 (around x,y)
                            int x = j + (kc - x_center);
                            if (y >= 0 && y < im1_dy && x >= 0 && x < im1_dx)
                            {
                                // Because of the mirroring, the kernel's top-left weight
                                // multiplies the pixel below and to the right of the centre.
                                sum += im1.d[y * im1_dx + x] * kernel.d[kr_reverse * kernel_dx + kc_reverse];
                            }
                        }
                    }
                    res.d[i * im1_dx + j] = (float)sum;
                }
            return res;
        }

        /// <summary>
        /// Variant of Convolute without flipping the kernel, easier to debug
        /// </summary>
        public static ImgF Convolute1(ImgF im1, ImgF kernel)
        {
            // Correlation: the kernel is applied without mirroring, so for a symmetric kernel such
            // as the box or Gaussian built in SSIM_map it gives the same result as Convolute.
            ImgF res = im1.EmptyClone();
            int kernel_dx = kernel.w;
            int kernel_dy = kernel.h;

            int im1_dx = im1.w;
            int im1_dy = im1.h;
            for (int i = 0; i < im1_dy; i++) // y position  
                for (int j = 0; j < im1_dx; j++) // x position
                {
                    double sum = 0;
                    int num_sum = 0;
                    for (int kr = 0; kr < kernel_dy; kr++)
                    {
                        for (int kc = 0; kc < kernel_dx; kc++)
                        {
                            int x = j + (kc - kernel_dx / 2);        // position im1 (around x,y)
                            int y = i + (kr - kernel_dy / 2);

                            if (x >= 0 && x < im1.w && y >= 0 && y < im1.h)
                            {
                                sum += im1.d[y * im1_dx + x] * kernel.d[kr * kernel_dx + kc];
                                num_sum++;
                            }
                        }
                    }
                    res.d[i * im1_dx + j] = (float)(sum);
                }
            return res;
        }

        /// <summary>
        /// see https://en.wikipedia.org/wiki/Structural_similarity
        /// </summary>
        public float SSIM(ImgF other, float k1 = 0.01f, float k2 = 0.03f)
        {
            // Forwards to the static SSIM, which treats the whole image as a single window.
            return SSIM(this, other, k1 , k2 );
        }
        /// <summary>
        /// Sets a horizontal run on row y, swapping reversed ends and clipping them to the image; a
        /// row outside the image draws nothing. On a width-10 image HLine(12, −3, 2, v) fills x =
        /// 0..9 of row 2.
        /// </summary>
        public void HLine(int x1, int x2, int y, float value)
        {
            if (y < 0 || y >= h) return;
            if (x1 > x2) { int t = x1; x1 = x2; x2 = t; }       // swap
            x1 = Math.Max(x1, 0);
            x2 = Math.Min(x2, w - 1);
            for (int x = x1; x <= x2; x++)
                d[y * w + x] = value;
        }
        /// <summary>
        /// Vertical counterpart of HLine, with the same swap and clipping applied to y.
        /// </summary>
        public void VLine(int x, int y1, int y2, float value)
        {
            if (x < 0 || x >= w) return;
            if (y1 > y2) { int t = y1; y1 = y2; y2 = t; }       // swap
            y1 = Math.Max(y1, 0);
            y2 = Math.Min(y2, h - 1);
            for (int y = y1; y <= y2; y++)
                d[y * w + x] = value;
        }

        /// <summary>
        /// Paints a frame thickness pixels wide with two HLine and two VLine calls per layer;
        /// thickness 0 draws nothing, and a thickness of at least half the size fills the whole
        /// image because out-of-range rows and columns are clipped away.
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
        /// Global SSIM: one mean, variance and covariance per image instead of local windows, with
        /// C1 and C2 taken from img1's depth; for 8 bits C1 = (0.01 * 255)² ≈ 6.50 and C2 = (0.03 *
        /// 255)² ≈ 58.52.
        /// </summary>
        public static float SSIM(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            float maxBrightness = img1.CalculateIntegerMaxColor();
            float var1 = img1.Variance_Mean(out float mu1);
            float mu1_sq = mu1 * mu1;
            float var2 = img2.Variance_Mean(out float mu2);
            float mu2_sq = mu2 * mu2;
            // Centring copies by their means makes the mean of their product the covariance;
            // cloning leaves the input images unchanged.
            ImgF t1 = img1.Clone();
            t1.ScaleAndAddValue(1, -mu1);
            ImgF t2 = img2.Clone();
            t2.ScaleAndAddValue(1, -mu2);
            float var12 = (t1 * t2).Mean();             // covariance

            float C1 = (float)Math.Pow(k1 * maxBrightness, 2);  // to avoid division by zero
            float C2 = (float)Math.Pow(k2 * maxBrightness, 2);  // to avoid division by zero

            // SSIM = (2 * μx * μy + C1) * (2 * σxy + C2) Divided by (μ2x + μ2y + C1) * (σ2x + σ2y + C2) where C1 and C2 are constants. 

            float denom_var = 1 / (mu1_sq + mu2_sq + C1);                // small number
            float denom_cov = 1 / (var1 + var2 + C2);                    // small number
            float SSIM = ((2 * mu1 * mu2 + C1) * (2 * var12 + C2) * denom_var * denom_cov);
            // Identical images give a raw SSIM of 1, which stays 1; a raw 0 maps to 0.5 and −1 to
            // 0.
            SSIM = (1 + SSIM) / 2;          // scale between 0.5.. 1

            return SSIM;
        }



        /// <summary>
        /// Fast simplication of SSIM by using Box Filter (Image is convoluted with a 11x11 Kernel) and otherwise two Gaussian Filter with a 11x11 kernels with stdev=1.5
        /// </summary>
        public static float SSIM1(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            // Discards the map and returns only the mean score from SSIM_map.
            ImgF ssim_map = null;
            return SSIM_map(img1, img2, out ssim_map, k1, k2);
        }

        /// <summary>
        /// Fast simplication of SSIM
        /// </summary>
        public static float SSIM_map(ImgF img1, ImgF img2, out ImgF ssim_map, float k1 = 0.01f, float k2 = 0.03f)
        {
            // A null input or a mismatch in size or depth yields 0 and a null map rather than an
            // exception.
            if (img1 == null || img2 == null || img1.w != img2.w || img1.h != img2.h || img1.Bits != img2.Bits)
            {
                ssim_map = null;
                return 0;
            }

            // Local SSIM: local means, variances and covariance come from convolving each image,
            // its square and the product with an 11 × 11 kernel; the SSIM formula is then applied
            // per pixel and averaged.
            double sigma = 1.5;
            int K_DIM = 11;
            int avg_window = 0;
            double K1 = 0.01, K2 = 0.03;
            // Images taller than 256 rows are shrunk to about 256 rows before filtering: 1024 ×
            // 768 gives factor 3, a width of 341 and, through bicubicresize's aspect rule, a
            // height of 255. A height of exactly 256 gives factor 1 and still passes through
            // bicubicresize.
            double downsample_factor = img1.h / 256.0;
            int bits = img1.Bits;
            // The stabilising constants scale with the shared depth: for 16 bits C1 = (0.01 *
            // 65535)² ≈ 429484.
            double C1 = (Math.Pow(2, bits) - 1) * K1;
            C1 *= C1;
            double C2 = (Math.Pow(2, bits) - 1) * K2;
            C2 *= C2;
            ImgF window = new ImgF(K_DIM, K_DIM, 0, 8, "");
            ImgF kernel = new ImgF(K_DIM, K_DIM, 0, 8, "");

            // Calculate Kernel
            int ker_count = K_DIM * K_DIM;
            // Gaussian branch: the weights are exp(−d / (2σ²)), with d the squared distance from
            // the centre index 5, normalised to sum to 1; the else branch gives every weight
            // 1/121, a plain 11 × 11 average.
            if (avg_window != 0)
            {
                double sum = 0;
                int r = K_DIM / 2;
                double sigma_sq = sigma * sigma;
                for (int i = 0; i < K_DIM; ++i)
                {
                    for (int j = 0; j < K_DIM; ++j)
                    {
                        double d = (Math.Abs(j - r) * Math.Abs(j - r)) + (Math.Abs(i - r) * Math.Abs(i - r));
                        int kk = i * K_DIM + j;
                        float gauss_val = (float)Math.Exp(-0.5 * d / sigma_sq);
                        kernel.d[kk] = gauss_val;
                        sum += gauss_val;
                    }
                }
                for (int kk = 0; kk < kernel.d.Length; kk++)
                {
                    kernel.d[kk] = (float)(kernel.d[kk] / sum);
                    window.d[kk] = (float)kernel.d[kk];
                }
            }
            else
            {
                for (int kk = 0; kk < kernel.d.Length; kk++)
                {
                    kernel.d[kk] = (float)(1.0 / ker_count);
                    window.d[kk] = (float)kernel.d[kk];
                }
            }

            // Optionally Resize down the images to accelerate computation for large images
            ImgF img1_r;
            ImgF img2_r;
            if (downsample_factor < 1)
            {
                // Clones keep the later steps from touching the caller's images.
                img1_r = img1.Clone();
                img2_r = img2.Clone();
            }
            else
            {
                int dest_width = (int)(img1.w / downsample_factor);
                img1_r = bicubicresize(img1, dest_width);
                img2_r = bicubicresize(img2, dest_width);
            }


            // Calculate mu (mean)
            ImgF img1_matrix = img1_r.Clone();
            ImgF img2_matrix = img2_r.Clone();
            ImgF sigma1_sq_matrix = null, sigma2_sq_matrix, sigma12_matrix, mu1_sq, mu2_sq, mu1_mu2;

            ImgF mu1 = Convolute(img1_r.Clone(), kernel);
            ImgF mu2 = Convolute(img2_r.Clone(), kernel);
            mu1_sq = mu1 * mu1;
            mu2_sq = mu2 * mu2;
            mu1_mu2 = mu1 * mu2;

            // Squares and product of the unfiltered images; after filtering, subtracting the
            // squared local means gives local variance E[x²] − μ² and covariance E[xy] − μxμy.
            sigma1_sq_matrix = img1_matrix * img1_matrix;
            sigma2_sq_matrix = img2_matrix * img2_matrix;
            sigma12_matrix = img1_matrix * img2_matrix;

            sigma1_sq_matrix = Convolute(sigma1_sq_matrix, kernel);
            sigma2_sq_matrix = Convolute(sigma2_sq_matrix, kernel);
            sigma12_matrix = Convolute(sigma12_matrix, kernel);

            sigma1_sq_matrix = sigma1_sq_matrix - mu1_sq;
            sigma2_sq_matrix = sigma2_sq_matrix - mu2_sq;
            sigma12_matrix = sigma12_matrix - mu1_mu2;

            // The map has the size of the possibly resized images, not of the inputs, and is
            // labelled 8-bit whatever the input depth.
            ssim_map = new ImgF(img1_r.w, img1_r.h, 0, 8, "");
            double mssim = 0;
            for (int i = 0; i < ssim_map.d.Length; i++)
            {
                // Per-pixel SSIM; for identical images the numerator and denominator are the same
                // product, so every value is 1.
                double s1 = ((2 * mu1_mu2.d[i] + C1) * (2 * sigma12_matrix.d[i] + C2)) / ((mu1_sq.d[i] + mu2_sq.d[i] + C1) * (sigma1_sq_matrix.d[i] + sigma2_sq_matrix.d[i] + C2));
                ssim_map.d[i] = (float)s1;
                mssim += s1;
            }
            // The mean is taken over all map pixels before the map itself is rescaled.
            float imgSize = img1_r.w * img1_r.h;
            float MSSIM = (float)mssim / imgSize;

            // Scale SSIM map to 0.5 - 1
            ssim_map.ScaleAndAddValue(0.5f, 0.5f);

            return (1 + MSSIM) / 2;                         // scale between 0.5.. 1
        }

        /// <summary>
        /// Get px in x= 0.. (w-1), y= 0..(h-1)
        /// </summary>
        public float GetPixel(int y, int x)
        {
            // Arguments are (y, x); outside the image it returns 0, which gives bicubicresize zero
            // padding at the borders.
            if (x >= 0 && y >= 0 && x < w && y < h)
                return d[y * w + x];
            return 0;
        }
        /// <summary>
        /// No bounds check: an x outside 0..w − 1 with y inside reads a pixel from a neighbouring
        /// row, and an index beyond the buffer throws.
        /// </summary>
        public float GetPixelUnsafe(int y, int x)
        {
            return d[y * w + x];
        }

        /// <summary>
        /// Bicubic kernel. (B-spine cubic)
        /// https://en.wikipedia.org/wiki/Bicubic_interpolation
        /// </summary>
        static float P(float x)
        {
            // Positive part, max(x, 0), the building block of the cubic B-spline in R.
            if (x > 0) return x;
            return 0;
        }
        static float R(float x)
        {
            // Cubic B-spline weight from truncated cubes: R(0) = (8 − 4) / 6 = 4/6, R(−1) = R(1) =
            // 1/6 and R(2) = 0. The four weights at an integer position sum to 1, and the result
            // smooths rather than passing exactly through the samples.
            float P1 = P(x + 2), P2 = P(x + 1), P3 = P(x), P4 = P(x - 1);
            return 1.0f / 6.0f * ((P1) * (P1) * (P1) - 4.0f * (P2) * (P2) * (P2) + 6.0f * (P3) * (P3) * (P3) - 4.0f * (P4) * (P4) * (P4));
        }

        /// <summary>
        /// Resize an image through bicubic interpolation using the equally scaled dimensions. Scaling to a new width in any direction.
        /// </summary>
        public static ImgF bicubicresize(ImgF im, int dest_width)
        {
            int src_w = im.w;
            int src_h = im.h;

            // Define the scale factor
            float src_ratio_w = ((float)src_w / (float)dest_width);
            // One ratio from the widths scales both axes, keeping the aspect ratio: 512 × 256 to
            // width 128 gives ratio 4 and height 64, and destination (3, 1) samples source (12, 4)
            // with u = v = 0.
            float ratio = src_ratio_w;

            int dest_h = (int)(src_h / ratio);
            ImgF res = new ImgF(dest_width, dest_h, 0, im.Bits);
            for (int dest_y = 0; dest_y < dest_h; dest_y++)
            {
                for (int dest_x = 0; dest_x < dest_width; dest_x++)
                {
                    // Source positions are dest * ratio with no half-pixel shift, so destination 0
                    // always samples source 0.
                    int src_x = (int)(src_ratio_w * (float)dest_x);
                    int src_y = (int)(ratio * (float)dest_y);

                    // calculate fractional part
                    float u = src_ratio_w * dest_x - src_x;
                    float v = ratio * dest_y - src_y;

                    float tem = 0.0f;
                    // Uses a 4 × 4 neighbourhood from −1 to +2 around the source pixel; R(n − u)
                    // weights the columns and R(v − m) the rows.
                    for (int m = -1; m <= 2; m++) // y-offset, look at the neighbourhood  
                        for (int n = -1; n <= 2; n++) // x-offset
                            tem += im.GetPixel(src_y + m, src_x + n) * R((float)n - u) * R(v - (float)m);
                    res.d[dest_y * dest_width + dest_x] = tem;
                }
            }
            return res;
        }


        /// <summary>
        /// Uses file extension to determine Load operation.  Supports: TIFF, JPEG, PNG 
        /// </summary>
        public static ImgF Load(string filename)
        {
            // Every accepted extension goes to the same FormatExporter.Load, which picks its
            // decoder again; any other extension returns null without opening the file.
            string extension = Path.GetExtension(filename).ToUpper();
            ImgF im = null;
            if (extension == ".TIF" || extension == ".TIFF")
                im = FormatExporter.Load(filename);
            if (extension == ".JPG" || extension == ".JPEG")
                im = FormatExporter.Load(filename);
            if (extension == ".PNG")
                im = FormatExporter.Load(filename);
            return im;
        }

        /// <summary>
        /// Uses file extension to determine Save format.  Supports: TIFF, JPEG, PNG, PGM 
        /// </summary>
        public void Save(string newfile)
        {
            // Writes PGM/PNM, TIFF, JPEG and PNG; any other extension writes nothing and raises no
            // error.
            FormatExporter.Save(this, newfile);
        }


        /// <summary>
        /// Each value becomes maxcolor − v; the default 1 suits 0..1 data, while passing 255 for
        /// 8-bit data swaps 0 and 255.
        /// </summary>
        public ImgF Invert(float maxcolor = 1)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = maxcolor - d[i];
            return this;
        }
        public ImgF get_Invert(float maxcolor = 1)
        {
            ImgF newimage = EmptyClone();
            for (int i = 0; i < newimage.d.Length; i++)
                newimage.d[i] = maxcolor - d[i];
            return newimage;
        }


        /// <summary>
        /// Only values strictly above threshold become over, so with the default threshold a pixel
        /// of exactly 0.5 becomes under.
        /// </summary>
        public ImgF Binarize(float threshold = 0.5f, float under = 0, float over = 1)
        {
            for (int i = 0; i < d.Length; i++)
                d[i] = d[i] > threshold ? over : under;
            return this;
        }

        public ImgF get_Binarize(float threshold = 0.5f, float under = 0, float over = 1)
        {
            ImgF newimage = EmptyClone();
            for (int i = 0; i < newimage.d.Length; i++)
                newimage.d[i] = d[i] > threshold ? over : under;
            return newimage;
        }

        /// <summary>
        /// In place operation, rotate the image with arbitrary angle and return it.
        /// 0 degrees =  right, 90 degrees = up, 270 = down
        /// </summary> 
        /// <param name="angle_deg">in Degrees</param>
        public ImgF Rotate(double angle_deg, float default_color = 0)
        {
            // Builds the rotated copy and adopts its buffer through SwapImage, so the context
            // string is kept.
            ImgF im1 = get_Rotate(angle_deg, default_color);
            SwapImage(im1);
            return this;
        }

        /// <summary>
        /// Returns a rotated image with arbitrary angle.
        /// 0 degrees =  right, 90 degrees = up, 270 = down 
        /// </summary> 
        /// <param name="angle_deg">in Degrees</param>
        public ImgF get_Rotate(double angle_deg, float default_color = 0)
        {
            // Inverse mapping: for each destination pixel the source is found by rotating about
            // the integer centre (w / 2, h / 2) with y flipped to point up, then truncated to a
            // pixel, so every output pixel is set and no holes appear. Sources outside the image
            // give default_color.
            double angle_rad = Math.PI * angle_deg / 180;
            double sin = Math.Sin(angle_rad), cos = Math.Cos(angle_rad);
            ImgF res = Clone();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Example w = h = 10 at 90°: destination (5, 0) gives x2 = 5 + 5 = 10, outside
                    // the image, so it gets default_color, while destination (5, 1) reads source
                    // (9, 5).
                    int x2 = (int)(cos * (x - w / 2) + sin * ((h / 2) - y) + w / 2);
                    int y2 = (int)((h / 2) - (-sin * (x - w / 2) + cos * ((h / 2) - y)));
                    float val = default_color;
                    if (x2 >= 0 && x2 < w && y2 >= 0 && y2 < h)
                        val = d[y2 * w + x2];
                    res.d[y * w + x] = val;
                }
            return res;
        }

        public ImgCplx get_FFT()
        {
            return new ImgCplx(this).FFT();
        }



        /// <summary>
        /// Transforms the two buffers in place as real and imaginary parts; both need the same
        /// length, and width and height must be powers of two, or fft1D throws.
        /// </summary>
        public static void DoFFT(ImgF real, ImgF imag, FFTDirection dir)
        {
            customFFT.fft2D(dir, real.d, imag.d, real.Width, real.Height);
        }

        /// <summary>
        /// Subsample an image at position x1,y1 and with new Width newW and new Height newH. Warning, no bounds checking is done.
        /// </summary>
        public ImgF SubImage(int x1, int y1, int newW, int newH)
        {
            // Copies newW × newH pixels starting at column x1 and row y1; the result keeps the
            // depth but not the context string.
            ImgF im = new ImgF(newW, newH, 0, Bits);
            for (int y = 0; y < newH; y++)
                for (int x = 0; x < newW; x++)
                    im.d[y * newW + x] = d[(y + y1) * (w) + (x + x1)];
            return im;
        }

        /// <summary>
        /// Find the maximum of an image. Works for positive and negative images.
        /// </summary>
        public PointF LocalizeMaximum()
        {
            // Row-major scan; the first pixel is always taken, and later pixels replace it only
            // when strictly larger, so ties keep the earliest position. Results are (x, y), and an
            // empty image returns (−1, −1).
            int xpos = -1, ypos = -1;
            float val_max = float.MinValue;
            for (int ypo = 0; ypo < h; ypo++)
                for (int xpo = 0; xpo < w; xpo++)
                {
                    float val = d[ypo * w + xpo];
                    if (val > val_max || (xpo == 0 && ypo == 0))
                    {
                        val_max = val;
                        xpos = xpo;
                        ypos = ypo;
                    }
                }
            return new PointF(xpos, ypos);
        }

        public static PointF PhaseCorrelation(ImgF img1, ImgF img2)
        {
            // Multiplies the first spectrum by the conjugate of the second and transforms back;
            // the peak of the result gives the offset between the two images.
            ImgCplx im1Fft = img1.get_FFT();
            ImgCplx im2Fft = img2.get_FFT();
            im2Fft.Conj();
            // dz1 and dz2 follow the complex product rule (a·c − b·d, b·c + a·d); get_Mul returns
            // new images, so the following Sub and Add only change those temporaries and not the
            // spectra.
            ImgF dz1 = im1Fft.Re.get_Mul(im2Fft.Re).Sub(im1Fft.Im.get_Mul(im2Fft.Im));       // Real part of product
            ImgF dz2 = im1Fft.Im.get_Mul(im2Fft.Re).Add(im1Fft.Re.get_Mul(im2Fft.Im));       // Imaginary part of product

            ImgF corr = ImgCplx.MakeFromTwoImagesNoCopy(dz1, dz2).IFFT().Re;         // crosscorrelation function in spatial frequency space
            PointF pos = corr.LocalizeMaximum();                                     // get the position of the maximum

            // Peaks beyond half the size stand for negative offsets: on a width of 64, a peak at x
            // = 60 becomes −4, while x = 32 stays 32 because the test is strict.
            if (pos.X > (corr.Width) / 2) pos.X = pos.X - corr.Width;                // adjust for quadrants that are swapped by FFT
            if (pos.Y > (corr.Height) / 2) pos.Y = pos.Y - corr.Height;
            return pos;
        }
        /// <summary>
        /// Adopts the other image's array by reference along with its size and depth; the context
        /// string stays, and both images now share one buffer.
        /// </summary>
        void SwapImage(ImgF im)
        {
            d = im.d;
            w = im.w;
            h = im.h;
            bits = im.bits;
        }



        /// <summary>
        /// Returns a new blurred image, fast gaussian blur
        /// </summary>
        public ImgF get_Blur(float r)
        {
            // gaussBlur_4 overwrites both arrays it is given, using the first as scratch, so the
            // source is a clone and this image stays unchanged; the blurred pixels end up in
            // target.
            ImgF source = Clone();
            ImgF target = EmptyClone();
            gaussBlur_4(source.d, target.d, w, h, r);
            return target;
        }

        /// <summary>
        /// Helper function for fast Gaussian Blur
        /// </summary>
        static float[] boxesForGauss(float sigma, int n)
        {
            // Splits a Gaussian of standard deviation sigma into n box filters of odd widths
            // wIdeal or wIdeal + 2 whose combined variance approximates sigma². Example sigma = 2,
            // n = 3: wIdeal = floor(√17) = 4, made odd as 3, wu = 5, mIdeal = round(−24 / −16) =
            // round(1.5) = 2 (Math.Round rounds to even), giving widths 3, 3, 5.
            int wIdeal = (int)Math.Floor(Math.Sqrt((12 * sigma * sigma / n) + 1));  // Ideal averaging filter width 
            if (wIdeal % 2 == 0) wIdeal--;
            int wu = wIdeal + 2;

            double mIdeal = Math.Round((12 * sigma * sigma - n * wIdeal * wIdeal - 4 * n * wIdeal - 3 * n) / (-4 * wIdeal - 4));
            var m = mIdeal;

            float[] sizes = new float[n];
            for (int i = 0; i < n; i++) sizes[i] = i < m ? wIdeal : wu;
            return sizes;
        }

        /// <summary>
        /// Helper function for fast Gaussian Blur
        /// </summary>
        static void gaussBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Three box passes alternate between the arrays, scl→tcl, tcl→scl, scl→tcl, so the
            // result lands in tcl and scl is overwritten. Each radius is (width − 1) / 2, so
            // widths 3, 3, 5 give radii 1, 1, 2.
            float[] bxs = boxesForGauss(r, 3);
            boxBlur_4(scl, tcl, w, h, (bxs[0] - 1) / 2);
            boxBlur_4(tcl, scl, w, h, (bxs[1] - 1) / 2);
            boxBlur_4(scl, tcl, w, h, (bxs[2] - 1) / 2);
        }

        /// <summary>
        /// Helper function for fast Gaussian Blur
        /// </summary>
        static void boxBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Copies scl into tcl, blurs rows from tcl into scl, then blurs columns from scl back
            // into tcl, so the result is in tcl.
            for (int i = 0; i < scl.Length; i++) tcl[i] = scl[i];

            boxBlurH_4(tcl, scl, w, h, r);
            boxBlurT_4(scl, tcl, w, h, r);
        }

        /// <summary>
        /// Helper function for fast Gaussian Blur
        /// </summary>
        static void boxBlurH_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Running-sum box filter along each row: the 2r + 1 window extends past the row ends
            // by repeating the first value fv and the last value lv. Each step adds the entering
            // pixel and drops the leaving one, so the cost does not depend on r; the indexing
            // assumes 2r + 1 ≤ w.
            float iarr = 1f / (r + r + 1);
            for (int i = 0; i < h; i++)
            {
                int ti = i * w, li = ti, ri = (int)(ti + r);
                // The first window starts as r + 1 copies of fv plus the first r pixels; the next
                // loop then adds incoming pixels while dropping copies of fv.
                float fv = (scl[ti]), lv = (scl[ti + w - 1]), val = (r + 1) * fv;
                for (int j = 0; j < r; j++) val += scl[ti + j];
                // The three loops write r + 1, w − 2r − 1 and r outputs, which covers the row
                // exactly: with r = 1 and w = 5 that is 2 + 2 + 1 = 5.
                for (int j = 0; j <= r; j++) { val += scl[ri++] - fv; tcl[ti++] = val * iarr; }
                for (float j = r + 1; j < w - r; j++) { val += scl[ri++] - scl[li++]; tcl[ti++] = val * iarr; }
                for (float j = w - r; j < w; j++) { val += lv - scl[li++]; tcl[ti++] = val * iarr; }
            }
        }


        /// <summary>
        /// Helper function for fast Gaussian Blur
        /// </summary>
        static void boxBlurT_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            // Same running-sum scheme down each column, stepping indices by w instead of 1 and
            // repeating the top and bottom pixels at the ends; the indexing assumes 2r + 1 ≤ h.
            float iarr = 1f / (r + r + 1);
            for (int i = 0; i < w; i++)
            {
                int ti = i, li = ti, ri = (int)(ti + r * w);
                float fv = scl[ti], lv = scl[ti + w * (h - 1)], val = (r + 1) * fv;
                for (int j = 0; j < r; j++) val += scl[ti + j * w];
                for (int j = 0; j <= r; j++) { val += scl[ri] - fv; tcl[ti] = val * iarr; ri += w; ti += w; }
                for (float j = r + 1; j < h - r; j++) { val += scl[ri] - scl[li]; tcl[ti] = val * iarr; li += w; ri += w; ti += w; }
                for (float j = h - r; j < h; j++) { val += lv - scl[li]; tcl[ti] = val * iarr; li += w; ti += w; }
            }
        }

        /// <summary>
        /// In place version of fast gaussian blur
        /// </summary>
        public ImgF Blur(float r)
        {
            // Blurs into a new buffer and adopts it, keeping the context string.
            ImgF im = get_Blur(r);
            SwapImage(im);
            return this;
        }
        

        /// <summary>
        /// Only FORWARD is tested by fft1D, so any other value, BACKWORD included, runs the inverse
        /// transform without the 1/n scaling.
        /// </summary>
        public enum FFTDirection { FORWARD, BACKWORD }

        /// <summary>
        /// Radix-2 FFT routines (1D and row-column 2D)
        /// </summary>
        public class customFFT
        {
            /// <summary>
            /// one dimesniona fft, in place
            /// </summary>
            ///<param name="dir">0 for Forward and 1 for backward FFT</param>
            public static void fft1D(FFTDirection dir, float[] x, float[] y)
            {
                // Rejects unequal or odd lengths; the loop below then rejects any other length
                // that is not a power of two: 6 passes here but reaches pow2 = 8 and throws, and
                // length 0 throws because pow2 starts at 1.
                if (x.Length != y.Length || x.Length % 2 != 0)
                {
                    throw new Exception("Arrays are not of same size, or have odd size");
                }
                // m ends as log2(n), the number of butterfly stages; n = 8 gives m = 3.
                long n = x.Length;
                long m = 0;
                long pow2 = 1;
                while (pow2 < n)
                {
                    pow2 *= 2;
                    m++;
                }
                // Write an error - if size of the array is not a power of 2.
                if (pow2 != n)
                {
                    throw new Exception("size must by power of 2");
                }
                // Bit reversal order: 
                long nv2 = n >> 1;
                long i, k;
                long j = 0;
                // Reorders samples into bit-reversed index order, keeping j as the bit-reversed
                // counterpart of i; swapping only when i < j exchanges each pair once. For n = 8,
                // index 1 (001) swaps with 4 (100) and 3 (011) swaps with 6 (110).
                for (i = 0; i < n - 1; i++)
                {
                    if (i < j)
                    {
                        var tmprx = x[i];
                        var tmpry = y[i];
                        x[i] = x[j];
                        y[i] = y[j];
                        x[j] = tmprx;
                        y[j] = tmpry;
                    }
                    k = nv2;
                    // Reversed-order increment: leading ones are cleared from the top of j and the
                    // next bit is set; with n = 8, j = 4 becomes 2 and j = 6 becomes 1.
                    while (k <= j)
                    {
                        j -= k;
                        k >>= 1;
                    }
                    j += k;
                }
                // end of bit reversal


                // Start of FFT
                float x_real_part = -1.0f;
                // (x_real_part, x_imag_part) is the per-stage twiddle step, starting at angle π,
                // (−1, 0), for the 2-point butterflies; u is the running twiddle and is multiplied
                // by the step after each group.
                float x_imag_part = 0.0f;
                long le2 = 1;
                long le;
                for (long l = 0; l < m; l++)
                {
                    le = le2;
                    le2 <<= 1;
                    float u_real_part = 1.0f;
                    float u_immginary_part = 0.0f;
                    for (j = 0; j < le; j++)
                    {
                        i = j;
                        long ip;
                        // Each butterfly pairs index i with i + le, moving le2 apart, and applies
                        // twiddle u: the lower entry gets the sum and the upper entry the
                        // difference.
                        while (i < n)   // Butterfly diagram begin here
                        {
                            ip = i + le;
                            float tr = u_real_part * x[ip] - u_immginary_part * y[ip];
                            float ti = u_real_part * y[ip] + u_immginary_part * x[ip];
                            x[ip] = x[i] - tr;
                            y[ip] = y[i] - ti;
                            x[i] += tr;
                            y[i] += ti;
                            i += le2;
                        }
                        float ua = u_real_part * x_real_part - u_immginary_part * x_imag_part;
                        float uar = u_real_part * x_imag_part + u_immginary_part * x_real_part;
                        u_real_part = ua;
                        u_immginary_part = uar;
                    }

                    // Half-angle update for the next stage: sin(θ/2) = √((1 − cos θ) / 2) must be
                    // computed from the old cosine before cos(θ/2) = √((1 + cos θ) / 2) replaces
                    // it. Starting from −1 the step becomes (0, ∓1), then (√0.5, ∓√0.5), and the
                    // negative sine gives the forward transform's e^(−iθ) kernel.
                    x_imag_part = (float)(Math.Sqrt((1.0 - x_real_part) / 2.0));

                    if (FFTDirection.FORWARD == dir)
                        x_imag_part = -x_imag_part;

                    x_real_part = (float)Math.Sqrt((1.0 + x_real_part) / 2.0);
                }
                // scaling fft by dividing 1/n for the forward transform
                if (FFTDirection.FORWARD == dir)
                {
                    // Only the forward transform divides by n, so a forward pass followed by an
                    // inverse pass returns the original values.
                    for (i = 0; i < n; i++)
                    {
                        x[i] /= n;
                        y[i] /= n;
                    }
                }
            }



            /// <summary>
            /// row-column FFT (2d FFT)
            /// </summary>
            /// <param name="dir">0 is to calculate 1D Forward FFT for all rows (nx) and colums(ny)</param>
            /// <param name="cRe">Real array</param>
            /// <param name="cIm">Imaginary array</param>
            ///<param name="nx">Each complex has x values</param>
            ///<param name="ny">Each complex has y values</param>
            public static void fft2D(FFTDirection dir, float[] cRe, float[] cIm, int nx, int ny)
            {
                // Separable 2D FFT: every row of nx samples is transformed, then every column of
                // ny samples, through temporary buffers because columns are not contiguous in
                // row-major storage. nx and ny must be powers of two, and the arrays must hold nx
                // * ny values.
                int i, j;

                var tmpRex = new float[nx]; // temporary target arrays
                var tmpImx = new float[nx];

                // Transform the rows (ny rows with length nx  )
                for (j = 0; j < ny; j++)
                {
                    for (i = 0; i < nx; i++)   // copy
                    {
                        tmpRex[i] = cRe[j * nx + i];
                        tmpImx[i] = cIm[j * nx + i];
                    }
                    fft1D(dir, tmpRex, tmpImx);  // inplace FFT
                    for (i = 0; i < nx; i++)
                    {
                        cRe[j * nx + i] = tmpRex[i];
                        cIm[j * nx + i] = tmpImx[i];
                    }
                }


                // Transform the columns (nx columns with length ny)
                tmpRex = new float[ny];
                tmpImx = new float[ny];

                // Columns are processed only after all rows are done; since each forward 1D pass
                // divides by its length, the combined forward scaling is 1 / (nx * ny).
                for (i = 0; i < nx; i++)
                {
                    for (j = 0; j < ny; j++)   // copy
                    {
                        tmpRex[j] = cRe[j * nx + i];
                        tmpImx[j] = cIm[j * nx + i];
                    }
                    fft1D(dir, tmpRex, tmpImx);  // inplace FFT
                    for (j = 0; j < ny; j++)
                    {
                        cRe[j * nx + i] = tmpRex[j];
                        cIm[j * nx + i] = tmpImx[j];
                    }
                }
            }
        }
    }       // End class ImgF

}

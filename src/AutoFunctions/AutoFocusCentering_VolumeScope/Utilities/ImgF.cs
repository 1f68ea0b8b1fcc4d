/*
 * Holds a grayscale image as a row-major float array with a width, a height and a nominal bit
 * depth, and provides arithmetic, filtering, resizing, rotation, FFT, phase correlation, SSIM and
 * file input and output on it. Most pixel operations come in pairs: the plain method changes this
 * image and returns it for chaining, and the get_ variant leaves this image alone and fills a new
 * one made by EmptyClone. Binary operations index the second image with the first image's indices,
 * so both images must have the same dimensions. File reading and writing go through the private
 * FormatExporter, which uses the WPF bitmap decoders and encoders or writes binary PGM. The nested
 * customFFT runs the in-place radix-2 transforms behind DoFFT, and Blur chains three box-blur
 * passes to approximate a Gaussian.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using Fei.Imaging;


namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Utilities
{
    /// <summary>
    /// The state is w, h, bits, d and contextAsString. Pixel (x, y) lives at d[y * w + x].
    /// </summary>
    public class ImgF
    {
        /// <summary>
        /// Converts between ImgF and image files. Loads share one lock and saves share another, so
        /// loads run one at a time and saves run one at a time, but a load can overlap a save.
        /// </summary>
        private class FormatExporter
        {
            
            /// <summary>
            /// Serializes Load, while _WriteLock serializes Save.
            /// </summary>
            static private object _ReadLock = new object();
            static private object _WriteLock = new object();


            /// <summary>
            /// Builds a 96-DPI WriteableBitmap from the float values. Only 8-bit data (Gray8) and
            /// 16-bit data (Gray16) are packed. For any other depth, the byte buffer stays zeroed
            /// and the format stays PixelFormats.Default.
            /// </summary>
            public static BitmapSource FromArray(ImgF im)
            {
                System.Windows.Media.PixelFormat format = System.Windows.Media.PixelFormats.Default;

                // Integer division maps 8 bits to 1 byte per pixel and 16 bits to 2.
                int bytesPerPixel = im.Bits / 8;
                byte[] data = new byte[im.w * im.h * bytesPerPixel];

                if (bytesPerPixel == 1)
                {
                    format = System.Windows.Media.PixelFormats.Gray8;
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        // The cast drops the fractional part, so 200.7 is written as 200.
                        data[i] = (byte)im.d[i];
                    }
                }
                if (bytesPerPixel == 2)
                {
                    format = System.Windows.Media.PixelFormats.Gray16;
                    for (int i = 0; i < im.d.Length; i++)
                    {
                        // Example: 4660 is split into data[2i] = 52 and data[2i+1] = 18, which is
                        // the little-endian order that Load reassembles.
                        ushort value = (ushort)im.d[i];
                        data[2 * i] = (byte)(value & 255);     // lower index is lsb
                        data[2 * i + 1] = (byte)(value >> 8);  // higher index is msb
                    }
                }

                WriteableBitmap bmp = new WriteableBitmap(im.w, im.h,
                    96, 96, // These are DPI
                    format, null);

                // The stride is bytesPerPixel * w, so rows are packed with no padding. For
                // example, a 100-pixel-wide 16-bit image has a stride of 200 bytes.
                bmp.WritePixels(new Int32Rect(0, 0, im.w, im.h),
                     data, bytesPerPixel * im.w,
                     0);
                return bmp;
            }

            /// <summary>
            /// Chooses the writer from the file extension. .PGM and .PNM go to SavePGM; .JPG/.JPEG,
            /// .TIF/.TIFF and .PNG go to WPF encoders. Any other extension leaves the encoder null,
            /// and nothing is written.
            /// </summary>
            public static void Save(ImgF im, string filename)
            {
                lock (_WriteLock)
                {
                    // ToUpper lets ".png" and ".PNG" match the same branch.
                    string ext = System.IO.Path.GetExtension(filename).ToUpper();
                    if (ext == ".PGM" || ext == ".PNM")
                    {
                        SavePGM(im, filename);
                        return;
                    }


                    BitmapFrame frame = null;
                    System.Windows.Media.Imaging.BitmapEncoder encoder = null;
                    // The bitmap frame is built before the format is checked, so FromArray runs
                    // even when no encoder ends up chosen.
                    frame = BitmapFrame.Create(FromArray(im));
                    if (ext == ".JPG" || ext == ".JPEG")
                    {
                        var jpg = new JpegBitmapEncoder
                        {
                            Frames = { frame }
                        };

                        // QualityLevel runs from 1 to 100 on JpegBitmapEncoder, so 90 trades a
                        // small loss of quality for a smaller file.
                        const int jpegQuality = 90;
                        jpg.QualityLevel = jpegQuality;

                        encoder = jpg;
                    }
                    else if (ext == ".TIF" || ext == ".TIFF")
                    {
                        encoder = new TiffBitmapEncoder
                        {
                            Frames = { frame }
                        };
                    }
                    else if (ext == ".PNG")
                    {
                        encoder = new PngBitmapEncoder
                        {
                            Frames = { frame }
                        };
                    }
                    if (encoder != null)
                    {
                        // File.Create truncates an existing file of the same name.
                        using (Stream stream = File.Create(filename))
                        {
                            encoder.Save(stream);
                        }
                    }
                }
            }
            /// <summary>
            /// Decodes the first frame of a TIFF, JPEG or PNG file and returns null for any other
            /// extension. Bits comes from the decoded pixel format. Only 8-bit and 16-bit buffers
            /// are copied into Values; other formats yield an image of zeros that still carries the
            /// decoded bit depth.
            /// </summary>
            public static ImgF Load(string filename)
            {
                lock (_ReadLock)
                {
                    string InfoProduct = "";
                    // FileShare.Read lets other readers open the file while it is being decoded.
                    // The pixel copy and the metadata read both happen inside this using block,
                    // while the stream is still open.
                    using (Stream stream = new FileStream(filename,
                        System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        string ext = System.IO.Path.GetExtension(filename).ToUpper();
                        BitmapSource bs = null;
                        if (ext == ".TIF" || ext == ".TIFF")
                        {
                            // PreservePixelFormat keeps the stored pixel format instead of
                            // converting it, so Bits reflects the depth actually stored in the
                            // file.
                            TiffBitmapDecoder decoder = new TiffBitmapDecoder(
                               stream,
                               BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);

                            bs = decoder.Frames[0];
                        }

                        if (ext == ".JPG" || ext == ".JPEG")
                        {
                            JpegBitmapDecoder decoder = new JpegBitmapDecoder(
                                 stream,
                                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                            bs = decoder.Frames[0];
                        }
                        if (ext == ".PNG")
                        {
                            PngBitmapDecoder decoder = new PngBitmapDecoder(
                                stream,
                                BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                            bs = decoder.Frames[0];
                        }

                        // A null result here means the extension matched no decoder.
                        if (bs == null) return null;

                        int w = bs.PixelWidth;
                        int h = bs.PixelHeight;
                        System.Windows.Media.PixelFormat format = bs.Format;

                        int Bits = format.BitsPerPixel;
                        ImgF im = new ImgF(w, h, default_bits: Bits);

                        // Example: a 16-bit image 640 pixels wide has a stride of 640 * (16 / 8) =
                        // 1280 bytes.
                        int stride = w * (format.BitsPerPixel / 8);
                        byte[] data = new byte[h * stride];
                        Int32Rect rect = new Int32Rect(0, 0, w, h);
                        bs.CopyPixels(rect, data, stride, 0);

                        // For 8-bit data the buffer length equals w * h, so each byte becomes one
                        // value.
                        if (Bits == 8)
                        {
                            for (int i = 0; i < data.Length; i++)
                                im.Values[i] = (float)data[i];
                        }
                        if (Bits == 16)
                        {
                            // Reassembles little-endian pairs. For example, bytes 52 and 18 give
                            // 52 + 256 * 18 = 4660.
                            for (int i = 0; i < data.Length / 2; i++)
                                im.Values[i] = (float)data[2 * i] + 256 * data[2 * i + 1];
                        }
                        // Any failure while reading metadata is logged and the image is still
                        // returned, with an empty context string.
                        try
                        {
                            var metadata = (BitmapMetadata)bs.Metadata;
                            // Reads the TIFF IFD tag whose number appears in the query path and
                            // stores it as the image's context string.
                            var path = "/ifd/{ushort=34682}";
                            if (metadata.ContainsQuery(path))
                            {
                                // The `as string` cast yields null when the tag is not a string,
                                // and contextAsString then becomes null.
                                InfoProduct = metadata.GetQuery(path) as string;
                                im.contextAsString = InfoProduct;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "Error Metadata missing");
                        }
                        return im;
                    }
                }
            }



            /// <summary>
            /// Writes a binary PGM file: an ASCII header with the magic number, a comment line, the
            /// width and height, and the maximum value, followed by raw samples row by row. 8-bit
            /// images get one byte per sample and 16-bit images get two. For any other depth, only
            /// the header is written.
            /// </summary>
            public static void SavePGM(ImgF im, string filename)
            {

                int binaryPGMVersion = 5;// 5 pour les images en nuances de gris

                int channels = 1;

                // Example: 8 bits give 255 and 16 bits give 65535. Under the PGM format, a maximum
                // above 255 means two bytes per sample.
                int maxValueColor = im.CalculateIntegerMaxColor();

                if (channels == 1)
                {//graycale PGM file
                    binaryPGMVersion = 5;
                }
                else if (channels == 3)
                {//color PPM file
                    binaryPGMVersion = 6;
                }
                else
                {//NOT supported
                    binaryPGMVersion = 5;
                }


                //write header
                string headerStr = String.Format("P{0}\n#test\n{1} {2}\n{3}\n",
                    binaryPGMVersion, im.Width, im.Height, maxValueColor);

                // FileMode.Create overwrites an existing file.
                using (FileStream fs = new FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        // For a 640x480 8-bit image the header is "P5\n#test\n640 480\n255\n".
                        byte[] headerDataToBytes = Encoding.ASCII.GetBytes(headerStr);
                        bw.Write(headerDataToBytes, 0, headerDataToBytes.Length);

                        if (channels == 1)
                        {//graycale PGM
                            // Each value is truncated to a byte, so values are expected to already
                            // lie in 0..255.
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
                                        // PGM stores each 16-bit sample most significant byte first.
                                        UInt16 v = (UInt16)im.d[i * im.w + j];
                                        bw.Write((byte)(v >> 8));
                                        bw.Write((byte)(v & 255));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } // End of class file importer exporter

        /// <summary>
        /// An in-place complex FFT that keeps real and imaginary parts in separate float arrays.
        /// </summary>
        public class customFFT
        {
            // real: float[], imag: float[], dir == 0 : FORWARD (i.e. apply "-" to get "x")
            public static void fft1D(FFTDirection dir, float[] x, float[] y)
            {
                // The arrays must match in length and be even. The loop below also requires a
                // power of two. Example: length 6 passes this check but fails the next one,
                // because mmax climbs to 8. Length 0 also throws there, because mmax stays 1.
                if (x.Length != y.Length || (x.Length % 2 != 0))
                {
                    throw new Exception("Arrays are not of same size, or have odd size");
                }
                long n = x.Length;
                long nm1 = n - 1;
                long nd2 = n >> 1;

                // m becomes log2(n). For n = 8, mmax steps through 2, 4 and 8, so m = 3.
                long m = 0;
                long mmax = 1;
                while (mmax < n)
                {
                    mmax = mmax << 1;
                    m++;
                }
                if (mmax != n)
                    throw new Exception("size must by power of 2");

                long j, i, m2, le, le1, ip, l;
                float tr, ti, CVr, CVi, SVr, SVi, t1r, t2r, t2i;
                // Bit-reversal permutation. j tracks the bit-reversed value of i, and swapping
                // only when i < j exchanges each pair once. For n = 8 the swaps are 1 with 4 and 3
                // with 6.
                j = 0;
                for (i = 0; i < nm1; i++)
                {
                    if (i < j)
                    {
                        tr = x[i];
                        ti = y[i];
                        x[i] = x[j];
                        y[i] = y[j];
                        x[j] = tr;
                        y[j] = ti;
                    }
                    // Adds one to the reversed counter by clearing set high bits from the top
                    // until a clear one is found, then setting it.
                    m2 = nd2;
                    while (m2 <= j)
                    {
                        j -= m2;
                        m2 = m2 >> 1;
                    }
                    j += m2;
                }


                // CV is the per-step twiddle rotation. It starts at -1, the rotation for a stage
                // with butterflies of span 2, and each later stage halves its angle.
                CVr = -1;
                CVi = 0;
                le = 1;
                // Runs m butterfly stages. le1 is the distance between butterfly partners, and le
                // is the block length, which doubles each stage.
                for (l = 0; l < m; l++)
                {
                    le1 = le;
                    le = le << 1;
                    // SV is the running twiddle factor. It starts at 1 and is multiplied by CV
                    // after each j.
                    SVr = 1;
                    SVi = 0;
                    // C  loop over subtransform length
                    for (j = 0; j < le1; j++)
                    {
                        for (i = j; i < n; i += le)
                        {
                            // Butterfly: the partner at i + le1 is multiplied by SV, then
                            // subtracted from and added to element i.
                            ip = i + le1;
                            t2r = SVr * x[ip] - SVi * y[ip];
                            t2i = SVr * y[ip] + SVi * x[ip];
                            x[ip] = x[i] - t2r;
                            y[ip] = y[i] - t2i;
                            x[i] = x[i] + t2r;
                            y[i] = y[i] + t2i;
                        }
                        // Complex product SV *= CV. t1r holds the new real part because the
                        // imaginary update still needs the old SVr.
                        t1r = SVr * CVr - SVi * CVi;
                        SVi = SVr * CVi + SVi * CVr;
                        SVr = t1r;
                    }
                    // Half-angle formulas for sine and cosine. CVi must be computed before CVr is
                    // overwritten, because it uses the old cosine. The forward transform takes the
                    // negative sine.
                    CVi = (float)System.Math.Sqrt((1.0 - CVr) / 2.0);
                    if (dir == FFTDirection.FORWARD)
                        CVi = -CVi;
                    CVr = (float)System.Math.Sqrt((1.0 + CVr) / 2.0);
                }

                // scaling for forward transform
                if (dir == FFTDirection.FORWARD)
                {
                    // Only the forward pass divides by n, so FORWARD followed by BACKWORD returns
                    // the original data.
                    for (i = 0; i < n; i++)
                    {
                        // Example: a forward pass on four values of 1 gives x[0] = 4 / 4 = 1 and
                        // zeros elsewhere.
                        x[i] = (x[i]) / n;
                        y[i] = (y[i]) / n;
                    }

                }
            }



            // 2D-FFT
            public static void fft2D(FFTDirection dir, float[] cRe, float[] cIm, int nx, int ny)
            {
                // Transforms a row-major nx by ny complex image in place: first every row, then
                // every column. Both sizes must be powers of two for fft1D. Because each 1D
                // forward pass divides by its own length, the whole forward transform divides by
                // nx * ny.
                int x, y;
                float[] real, imag;


                // Transform ny 1D FFTs of nx points each
                real = new float[nx];
                imag = new float[nx];
                // Each row is copied into the buffers, transformed, and copied back.
                for (y = 0; y < ny; y++)
                {
                    for (x = 0; x < nx; x++)
                    {
                        real[x] = cRe[y * nx + x];
                        imag[x] = cIm[y * nx + x];
                    }
                    fft1D(dir, real, imag);
                    for (x = 0; x < nx; x++)
                    {
                        cRe[y * nx + x] = real[x];
                        cIm[y * nx + x] = imag[x];
                    }
                }

                // Transform nx 1D FFTs of ny points each
                real = new float[ny];
                imag = new float[ny];
                // Columns are gathered with stride nx into the ny-length buffers.
                for (x = 0; x < nx; x++)
                {
                    for (y = 0; y < ny; y++)
                    {
                        real[y] = cRe[y * nx + x];
                        imag[y] = cIm[y * nx + x];
                    }
                    fft1D(dir, real, imag);
                    for (y = 0; y < ny; y++)
                    {
                        cRe[y * nx + x] = real[y];
                        cIm[y * nx + x] = imag[y];
                    }
                }
            } // End of method fft2D()

        } // End of CustomFFT class

        /// <summary>
        /// fft1D treats any value other than FORWARD as the inverse: positive exponent and no 1/n
        /// scaling.
        /// </summary>
        public enum FFTDirection { FORWARD, BACKWORD };



        /// <summary>
        /// Nominal bit depth. It sets the maximum color 2^bits - 1 used by SSIM, PGM and
        /// normalization, and the format used when saving. It does not limit the values stored in
        /// d.
        /// </summary>
        int bits;
        public int Width { get { return w; } }
        public int Height { get { return h; } }

        public int Bits { get { return bits; } }

        /// <summary>
        /// Only relabels the depth; no pixel values are rescaled. Bitness values other than gray8
        /// and gray16 leave bits unchanged.
        /// </summary>
        public ImgF ChangeBits(Bitness bitness)
        {
            if (bitness == Bitness.gray8) bits = 8;
            if (bitness == Bitness.gray16) bits = 16;
            return this;
        }
        /// <summary>
        /// d always has w * h entries until SwapImage replaces all three fields together.
        /// </summary>
        int w, h;
        float[] d;

        /// <summary>
        /// Free-form text carried from an AdornedImage or a TIFF tag. The constructor sets it to ""
        /// by default, so EmptyClone, Clone and every derived image drop it.
        /// </summary>
        string contextAsString;
        public string ContextAsString { get {
                return contextAsString;
            } set {
                contextAsString = value;
            } }


        /// <summary>
        /// Returns the array itself, so writes through Values change this image.
        /// </summary>
        public float[] Values { get { return d; } }

        public ImgF(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
        {
            Initialize(width, height, default_val, default_bits, sContextAsString);
        }



        /// <summary>
        /// Same size and bit depth, with every pixel zero and an empty context string.
        /// </summary>
        public ImgF EmptyClone()
        {
            return new ImgF(w, h, default_bits: this.Bits);
        }

        /// <summary>
        /// Copies the pixels into a fresh array, so changes to the clone do not reach this image.
        /// </summary>
        public ImgF Clone()
        {
            ImgF im = EmptyClone();
            for (int i = 0; i < d.Length; i++)
            {
                im.d[i] = d[i];
            }
            return im;
        }

        /// <summary>
        /// The runtime already zeroes a new float array, so the fill loop runs only for a nonzero
        /// default value.
        /// </summary>
        void Initialize(int width, int height, float default_val = 0, int default_bits = 8, string sContextAsString = "")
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
        /// Example: 8 bits give 255 and 16 bits give 65535. A depth of zero or less gives 1.
        /// </summary>
        int CalculateIntegerMaxColor()
        {
            if (Bits <= 0) return 1;
            return (int)Math.Pow(2, Bits) - 1;
        }

        /// <summary>
        /// Copies the raw pixels of an AdornedImage through a read accessor pointer, reading one
        /// byte or one UInt16 per pixel. Other depths leave the image zeroed. With
        /// divideAllValuesByMaxColor set, values are normalized so that, for example, a 16-bit
        /// value of 65535 becomes 1.0 and 32768 becomes about 0.5.
        /// </summary>
        public static ImgF CreateFrom(AdornedImage adim, bool divideAllValuesByMaxColor = false)
        {
            int w = adim.Image.Descriptor.Width;
            int h = adim.Image.Descriptor.Height;
            int bits = adim.Image.Descriptor.Bits;
            int pixelCount = w * h;
            int bytesPerPixel = bits / 8;
            var im = new ImgF(w, h, default_bits: bits);
            // A divisor of 1 keeps the raw counts.
            float maxColor = (divideAllValuesByMaxColor) ? im.CalculateIntegerMaxColor() : 1;
            unsafe
            {
                if (bytesPerPixel == 1)
                {
                    // The pointer is valid only while the accessor is held, so the copy must stay
                    // inside the using block.
                    using (var accessor1 = adim.Image.GetReadAccess<byte>())
                    {
                        byte* start1 = (byte*)(void*)accessor1.Ptr(0);
                        // pixelCount is w*h. The read assumes the rows are
                        // contiguous, without padding.
                        for (int idx = 0; idx < pixelCount; idx++)
                        {
                            byte x = *start1++;
                            im.d[idx] = ((float)x) / maxColor;
                        }
                    }
                }
                // Same contiguous-row assumption as the 8-bit branch, with two bytes per pixel.
                if (bytesPerPixel == 2)
                {
                    using (var accessor1 = adim.Image.GetReadAccess<UInt16>())
                    {
                        UInt16* start1 = (UInt16*)(void*)accessor1.Ptr(0);
                        for (int idx = 0; idx < pixelCount; idx++)
                        {
                            UInt16 x = *start1++;
                            im.d[idx] = ((float)x) / maxColor;
                        }
                    }
                }
            }

            // Carries the source context over, which Clone and the operators do not do.
            im.contextAsString = adim.ContextAsString;
            return im;
        }

        /// <summary>
        /// Sample variance with n - 1 in the denominator, computed from values shifted by the first
        /// pixel. The returned variance is (sum2 - sum^2 / n) / (n - 1). Example: values 2, 4, 6
        /// shift to 0, 2, 4, giving sum 6 and sum2 20. The mean is 2 + 6/3 = 4 and the variance is
        /// (20 - 12) / 2 = 4.
        /// </summary>
        public float Variance_Mean(out float mean)
        {
            float n = w * h;
            float sum = 0;
            float sum2 = 0;
            // An empty image returns 0 for both results. A single pixel reaches 0/0, which is NaN
            // in float arithmetic.
            if (n == 0)
            {
                mean = 0;
                return 0;
            }
            float Ex = d[0];
            // such a trick may avoid numerical accuracy problems
            for (int i = 0; i < d.Length; i++)
            {
                double x = d[i] - Ex;
                sum += (float)x;
                sum2 += (float)x * (float)x;
            }
            mean = Ex + sum / n;
            // The shift cancels out of the variance and is added back only to the mean.
            return (sum2 - sum * sum / n) / (n - 1);
        }

        public float Variance()
        {
            float mean;
            return Variance_Mean(out mean);
        }

        /// <summary>
        /// Accumulates in float. An empty image gives 0/0, which is NaN.
        /// </summary>
        public float Mean()
        {
            float sum = 0;
            for (int i = 0; i < d.Length; i++)
            {
                double val = d[i];
                sum += (float)val;
            }
            return (float)(sum / d.Length);
        }

        /// <summary>
        /// In place, each d becomes multi_factor * d + value. For example, (1, -mu) centers the
        /// image on zero, as SSIM does.
        /// </summary>
        public ImgF ScaleAndAddValue(float multi_factor = 1, float value = 0)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)(multi_factor * d[i] + value);
            }
            return this;
        }

        // ============= Image operations ========================

        public static ImgF operator +(ImgF a, ImgF b)
        {
            // The result takes a's size and bit depth. b must have at least as many values,
            // because it is indexed the same way.
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = a.d[i] + b.d[i];
            }
            return im;
        }

        /// <summary>
        /// Element-wise product, not a matrix product.
        /// </summary>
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
        /// Same as operator *, called as a method.
        /// </summary>
        public ImgF get_Mul(ImgF b)
        {
            ImgF a = this;
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = a.d[i] * b.d[i];
            }
            return im;
        }

        /// <summary>
        /// Changes this image. b is only read.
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
            ImgF a = this;
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = a.d[i] + b.d[i];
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
            ImgF a = this;
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = a.d[i] - b.d[i];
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
        /// Element-wise alpha1 * this + alpha2 * b + beta into a new image. For example, alpha1 = 1
        /// and alpha2 = -1 give the difference.
        /// </summary>
        public ImgF get_LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0)
        {
            ImgF a = this;
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = (float)(alpha1 * a.d[i] + alpha2 * b.d[i] + beta);
            }
            return im;
        }

        public ImgF LinearCombine(ImgF b, float alpha1, float alpha2, float beta = 0)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = alpha1 * d[i] + alpha2 * b.d[i] + beta;
            }
            return this;
        }

        /// <summary>
        /// Element-wise difference into a new image. The compound `-=` in SSIM_map goes through
        /// this operator, so it makes a new image each time.
        /// </summary>
        public static ImgF operator -(ImgF a, ImgF b)
        {
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = a.d[i] - b.d[i];
            }
            return im;
        }

        /// <summary>
        /// Scalar multiplication is defined in both operand orders, so 2f * im and im * 2f give the
        /// same result.
        /// </summary>
        public static ImgF operator *(ImgF a, float b)
        {
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = b * a.d[i];
            }
            return im;
        }

        public static ImgF operator *(float b, ImgF a)
        {
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = b * a.d[i];
            }
            return im;
        }

        /// <summary>
        /// Float division by zero gives infinities, or NaN for 0/0, rather than throwing.
        /// </summary>
        public static ImgF operator /(ImgF a, float b)
        {
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = a.d[i] / b;
            }
            return im;
        }

        public ImgF Div(float b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] /= b;
            }
            return this;
        }

        public ImgF Div(ImgF b)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] /= b.d[i];
            }
            return this;
        }

        /// <summary>
        /// Unary minus negates each value into a new image.
        /// </summary>
        public static ImgF operator -(ImgF a)
        {
            ImgF im = a.EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = -a.d[i];
            }
            return im;
        }

        /// <summary>
        /// Math.Pow returns NaN for a negative base with a fractional exponent.
        /// </summary>
        public ImgF Pow(float pow)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (float)Math.Pow(d[i], pow);
            }
            return this;
        }

        public ImgF get_Pow(float pow)
        {
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = (float)Math.Pow(d[i], pow);
            }
            return im;
        }

        public ImgF Sqr()
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = d[i] * d[i];
            }
            return this;
        }

        public ImgF get_Sqr()
        {
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = d[i] * d[i];
            }
            return im;
        }

        /// <summary>
        /// Natural logarithm in place. Zero gives negative infinity and negative values give NaN.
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
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = (float)Math.Log(d[i]);
            }
            return im;
        }

        /// <summary>
        /// Negative values give NaN.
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
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = (float)Math.Sqrt(d[i]);
            }
            return im;
        }

        // === filtering ===========================01-MAR-2013
        public static ImgF Convolute(ImgF im1, ImgF kernel)
        {
            // True 2D convolution: the kernel is flipped through ko and io and centered at (width
            // / 2, height / 2). Neighbours outside the image add nothing, which amounts to zero
            // padding, so a positive kernel darkens the borders. Example with a 3x3 kernel: at x =
            // 0, the offset i = 0 gives xi = -1, which is skipped.
            ImgF im = im1.EmptyClone();
            int kernelWidth = kernel.w;
            int kernelHeight = kernel.h;
            int imageWidth = im1.w;
            int imageHeight = im1.h;

            int kx = kernelWidth / 2;
            int ky = kernelHeight / 2;
            for (int y = 0; y < imageHeight; y++)
            {
                for (int x = 0; x < imageWidth; x++)
                {
                    double sum = 0;
                    for (int j = 0; j < kernelHeight; j++)
                    {
                        // The flip makes this convolution rather than correlation. For symmetric
                        // kernels, such as the uniform SSIM window, the two give the same result.
                        int ko = kernelHeight - 1 - j;
                        for (int i = 0; i < kernelWidth; i++)
                        {

                            int io = kernelWidth - 1 - i;
                            int yi = y + (j - ky);
                            int xi = x + (i - kx);
                            if (yi >= 0 && yi < imageHeight &&
                                xi >= 0 && xi < imageWidth)
                            {
                                sum += im1.d[yi * imageWidth + xi] * kernel.d[ko * kernelWidth + io];
                            }
                        }
                    }// End of j loop
                    // Summed in double and stored as float. The result keeps im1's size and bit
                    // depth.
                    im.d[y * imageWidth + x] = (float)sum;
                }//End of inner loop 
            }//End of outer loop
            return im;
        }

        /// <summary>
        /// Same zero padding as Convolute, but the kernel is not flipped, so this computes
        /// correlation.
        /// </summary>
        public static ImgF Convolute1(ImgF im1, ImgF kernel)
        {
            ImgF im = im1.EmptyClone();
            int kernelWidth = kernel.w;
            int kernelHeight = kernel.h;
            int width = im1.w;
            int height = im1.h;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double sum = 0;
                    int count = 0;
                    for (int j = 0; j < kernelHeight; j++)
                    {
                        for (int i = 0; i < kernelWidth; i++)
                        {
                            int x0 = x + (i - kernelWidth / 2);
                            int y0 = y + (j - kernelHeight / 2);
                            if (x0 >= 0 && x0 < im1.w &&
                                y0 >= 0 && y0 < im1.h)
                            {
                                sum += im1.d[y0 * width + x0]
                                    * kernel.d[j * kernelWidth + i];
                                count++;
                            }
                        }
                    }// End of j loop
                    im.d[y * width + x] = (float)sum;
                }//End of inner loop 
            }//End of outer loop
            return im;
        }

        /// <param name="k1">Value of 0.01 is common</param>
        /// <param name="k2">Value of 0.03 is common</param>
        public float SSIM(ImgF other, float k1 = 0.01f, float k2 = 0.03f)
        {
            // Delegates to the static global-statistics SSIM, with this image first.
            return SSIM(this, other, k1, k2);
        }

        /// <summary>
        /// Swaps a reversed range, clips it to the image, and ignores rows outside the image.
        /// Example: HLine(-5, 3, 0, v) on a 10-wide image fills x = 0..3 of row 0.
        /// </summary>
        public void HLine(int x1, int x2, int y, float value)
        {
            if (y < 0 || y >= h) return;
            if (x1 > x2) { int temp = x1; x1 = x2; x2 = temp; }
            x1 = Math.Max(x1, 0);
            x2 = Math.Min(x2, w - 1);
            for (int x = x1; x <= x2; x++)
            {
                d[y * w + x] = value;
            }
        }

        /// <summary>
        /// The vertical counterpart of HLine, with the same swap, clipping and out-of-range skip.
        /// </summary>
        public void VLine(int x, int y1, int y2, float value)
        {
            if (x < 0 || x >= w) return;
            if (y1 > y2) { int temp = y1; y1 = y2; y2 = temp; }
            y1 = Math.Max(y1, 0);
            y2 = Math.Min(y2, h - 1);
            for (int y = y1; y <= y2; y++)
            {
                d[y * w + x] = value;
            }
        }

        /// <summary>
        /// Paints a border that is thickness pixels wide. Example: thickness 2 on a 5x5 image sets
        /// rows 0, 1, 3 and 4 and columns 0, 1, 3 and 4, leaving only the center pixel. Lines past
        /// the image edge are skipped by HLine and VLine.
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
        /// Single-window SSIM over whole images. It uses global means, variances with an n - 1
        /// denominator, and a covariance taken as the mean of the product of the fluctuations. The
        /// raw score s is mapped to (1 + s) / 2, so s = 1 gives 1, s = 0 gives 0.5 and s = -1 gives
        /// 0.
        /// </summary>
        public static float SSIM(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            // The dynamic range L comes from img1's bit depth only, for example 255 for 8 bits.
            float max_color = img1.CalculateIntegerMaxColor();
            float sigma1_sq = img1.Variance_Mean(out float mu1);
            float mu1_pow = mu1 * mu1;
            float sigma2_sq = img2.Variance_Mean(out float mu2);
            float mu2_pow = mu2 * mu2;
            // The clones keep ScaleAndAddValue, which works in place, from shifting the caller's
            // images.
            ImgF img1_fluct = img1.Clone().ScaleAndAddValue(1, -mu1);
            ImgF img2_fluct = img2.Clone().ScaleAndAddValue(1, -mu2);
            float sigma12 = (img1_fluct * img2_fluct).Mean();

            // C1 = (k1 * L)^2 and C2 = (k2 * L)^2. For 8 bits with the defaults, these are 6.5025
            // and 58.5225.
            float C1 = (float)Math.Pow(k1 * max_color, 2);
            float C2 = (float)Math.Pow(k2 * max_color, 2);
            float temp1 = 1f / (mu1_pow + mu2_pow + C1);
            float temp2 = 1f / (sigma1_sq + sigma2_sq + C2);
            float temp12 = (2f * mu1 * mu2 + C1) * (2f * sigma12 + C2) * temp1 * temp2;
            float ssim = (1f + temp12) / 2;
            return ssim;
        }

        /// <summary>
        /// Returns only the mean score from SSIM_map and discards the map.
        /// </summary>
        public static float SSIM1(ImgF img1, ImgF img2, float k1 = 0.01f, float k2 = 0.03f)
        {
            ImgF ssim_map = null;
            return SSIM_map(img1, img2, out ssim_map, k1, k2);

        }

        /// <summary>
        /// Local SSIM over 11x11 windows. It returns (1 + mean) / 2 and hands back a per-pixel map
        /// scaled the same way. Null images, or images that differ in size or bit depth, return 0
        /// with a null map.
        /// </summary>
        public static float SSIM_map(ImgF img1, ImgF img2, out ImgF ssim_map, float k1 = 0.01f, float k2 = 0.03f)
        {
            if (img1 == null || img2 == null || img1.w != img2.w || img1.h != img2.h || img1.Bits != img2.Bits)
            {
                ssim_map = null;
                return 0;
            }

            double sigma = 1.5;
            int win_size = 11;
            bool useGaussian = false;
            double aspect_ratio1 = img1.h / 256.0;
            int bits = img1.Bits;
            // Uses fixed 0.01 and 0.03 rather than k1 and k2. For 8 bits, C1 = 2.55^2 and C2 =
            // 7.65^2.
            double C1 = (Math.Pow(2, bits) - 1) * 0.01;
            C1 *= C1;
            double C2 = (Math.Pow(2, bits) - 1) * 0.03;
            C2 *= C2;

            ImgF window = new ImgF(win_size, win_size, default_bits: 8);
            ImgF window_weights = new ImgF(win_size, win_size, default_bits: 8);
            int total_win_size = win_size * win_size;

            if (useGaussian)
            {
                int center = win_size / 2;
                double weight_sum = 0;
                double sigma_sq = sigma * sigma;
                for (int j = 0; j < win_size; j++)
                {
                    for (int i = 0; i < win_size; i++)
                    {
                        double dist_sq = Math.Abs(i - center) * Math.Abs(i - center) + Math.Abs(j - center) * Math.Abs(j - center);
                        float weight = (float)Math.Exp(-0.5 * dist_sq / sigma_sq);
                        window_weights.d[j * win_size + i] = weight;
                        weight_sum += weight;
                    }
                }
                for (int i = 0; i < window_weights.d.Length; i++)
                {
                    window_weights.d[i] = (float)(window_weights.d[i] / weight_sum);
                    window.d[i] = window_weights.d[i];
                }
            }
            else
            {
                // Each weight is 1/121, so convolving with the window gives the plain 11x11 local
                // mean.
                for (int i = 0; i < window_weights.d.Length; i++)
                {
                    window_weights.d[i] = (float)(1.0 / total_win_size);
                    window.d[i] = window_weights.d[i];
                }
            }

            ImgF img1_scaled, img2_scaled;
            // Images 256 rows tall or taller are shrunk to about 256 rows. Example: 1024x768 gives
            // an aspect of 3 and a new width of 341, and bicubicresize then gives 255 rows.
            // Shorter images are used at their original size.
            if (aspect_ratio1 < 1)
            {
                img1_scaled = img1.Clone();
                img2_scaled = img2.Clone();
            }
            else
            {
                int new_width = (int)(img1.w / aspect_ratio1);
                img1_scaled = bicubicresize(img1, new_width);
                img2_scaled = bicubicresize(img2, new_width);
            }

            ImgF img1_copy = img1_scaled.Clone();
            ImgF img2_copy = img2_scaled.Clone();
            ImgF img1_filtered = Convolute(img1_scaled.Clone(), window);
            ImgF img2_filtered = Convolute(img2_scaled.Clone(), window);
            // Despite the names, the *_filtered images hold local means. The im*_sq and im1_im2
            // images hold products of those means, such as mu1^2 and mu1 * mu2.
            ImgF im1_sq = img1_filtered * img1_filtered;
            ImgF im2_sq = img2_filtered * img2_filtered;
            ImgF im1_im2 = img1_filtered * img2_filtered;
            ImgF mu1_sq = img1_copy * img1_copy;
            ImgF mu2_sq = img2_copy * img2_copy;
            ImgF mu1_mu2 = img1_copy * img2_copy;
            // These images now hold local means of x^2, y^2 and x * y.
            mu1_sq = Convolute(mu1_sq, window);
            mu2_sq = Convolute(mu2_sq, window);
            mu1_mu2 = Convolute(mu1_mu2, window);
            // After subtracting the squared means, the mu*_sq images hold local variances and
            // mu1_mu2 holds the local covariance.
            mu1_sq -= im1_sq;
            mu2_sq -= im2_sq;
            mu1_mu2 -= im1_im2;

            // The map takes the scaled size, so after resizing it does not match the caller's
            // images.
            ssim_map = new ImgF(img1_scaled.w, img1_scaled.h, default_val: 0, default_bits: 8);
            double total_ssim = 0;
            for (int i = 0; i < ssim_map.d.Length; i++)
            {
                // Per pixel: (2 mu1 mu2 + C1)(2 cov + C2) / ((mu1^2 + mu2^2 + C1)(var1 + var2 +
                // C2)).
                double ssim = ((2f * im1_im2.d[i] + C1) * (2f * mu1_mu2.d[i] + C2)) / ((im1_sq.d[i] + im2_sq.d[i] + C1) * (mu1_sq.d[i] + mu2_sq.d[i] + C2));
                ssim_map.d[i] = (float)ssim;
                total_ssim += ssim;
            }

            float pixelCount = img1_scaled.w * img1_scaled.h;
            float mean_ssim = (float)total_ssim / pixelCount;
            // The mean is taken before this shift, and both the map and the return value use the
            // same (1 + s) / 2 mapping. For example, a mean of 0.8 returns 0.9.
            ssim_map.ScaleAndAddValue(0.5f, 0.5f);


            return (1f + mean_ssim) / 2f;
        }

        /// <summary>
        /// Arguments are row first, then column. Outside the image it returns 0, which gives
        /// bicubicresize its zero padding.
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
        /// No bounds check. An x past the row end reads from the next row; for example, on a
        /// 10-wide image (0, 12) reads pixel (2, 1). Indices outside the array throw.
        /// </summary>
        public float GetPixelUnsafe(int y, int x)
        {
            return d[y * w + x];
        }


        /// <summary>
        /// The positive part of x, with negatives clamped to 0.
        /// </summary>
        static float P(float x)
        {
            return (x > 0) ? x : 0;
        }
        /// <summary>
        /// The cubic B-spline kernel built from cubed positive parts. Example: R(0) = (8 - 4) / 6 =
        /// 2/3 and R(1) = (27 - 32 + 6) / 6 = 1/6, so R is symmetric and its weights at -1, 0 and 1
        /// are 1/6, 2/3 and 1/6. As a result, resampling smooths slightly even at whole-pixel
        /// positions.
        /// </summary>
        static float R(float x)
        {
            float t1 = P(x + 2);
            float t2 = P(x + 1);
            float t4 = P(x - 1);
            float t3 = P(x);
            return 1f / 6f * (t1 * t1 * t1
                - 4 * t2 * t2 * t2
                + 6 * t3 * t3 * t3
                - 4 * t4 * t4 * t4);
        }




        /// <summary>
        /// Resamples to dest_width and scales the height by the same ratio, which keeps the aspect
        /// ratio. Each output pixel sums a 4x4 neighbourhood, weighted by B-spline values of the
        /// fractional offsets, with neighbours outside the image reading as 0. Example: 512x300
        /// resized to 256 uses a ratio of 2 and gives 256x150.
        /// </summary>
        public static ImgF bicubicresize(ImgF im, int dest_width)
        {
            int source_width = im.w;
            int source_height = im.h;
            float aspect_ratio = source_width / (float)dest_width;
            float aspect_ratio2 = source_width / (float)dest_width;
            // The truncation means the height can come out one row short, as in 768 / 3.0029 =
            // 255.75, which becomes 255.
            int dest_height = (int)(source_height / aspect_ratio2);

            ImgF result = new ImgF(dest_width, dest_height, 0, im.Bits);
            for (int i = 0; i < dest_height; i++)
            {
                for (int j = 0; j < dest_width; j++)
                {
                    // x and y are the source coordinates rounded down, and dx and dy are their
                    // fractional parts. For example, at a ratio of 1.5 and j = 3, x = 4 and dx =
                    // 0.5.
                    int x = (int)(aspect_ratio * j);
                    int y = (int)(aspect_ratio2 * i);
                    float dx = aspect_ratio * j - x;
                    float dy = aspect_ratio2 * i - y;
                    float temp = 0;
                    for (int jj = (-1); jj <= 2; jj++)
                    {
                        for (int ii = (-1); ii <= 2; ii++)
                        {
                            // GetPixel takes the row first, so y + ii is the row. Because R is
                            // symmetric, R(dy - ii) weights the row offset just as R(jj - dx)
                            // weights the column offset.
                            temp += im.GetPixel(y + ii, x + jj) * R(jj - dx) * R(dy - ii);
                        }
                    }
                    result.d[i * dest_width + j] = temp;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads only TIF/TIFF, JPG/JPEG and PNG. Any other extension, including .PGM, which Save
        /// can write, returns null.
        /// </summary>
        public static ImgF Load(string filename)
        {
            string ext = Path.GetExtension(filename).ToUpper();

            ImgF im = null;
            if (ext == ".TIF" || ext == ".TIFF")
            {
                im = FormatExporter.Load(filename);
            }
            if (ext == ".JPG" || ext == ".JPEG")
            {
                im = FormatExporter.Load(filename);
            }
            if (ext == ".PNG")
            {
                im = FormatExporter.Load(filename);
            }
            return im;
        }

        /// <summary>
        /// Files with an unrecognized extension are not written, and no error is raised.
        /// </summary>
        public void Save(string newfile)
        {
            ImgF.FormatExporter.Save(this, newfile);
        }

        /// <summary>
        /// The default of 1 suits images normalized to 0..1. For raw 8-bit counts, pass 255.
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
        /// Only values strictly above the threshold get over. With the default 0.5, a value of
        /// exactly 0.5 becomes under.
        /// </summary>
        public ImgF Binarize(float threshold = 0.5f, float under = 0f, float over = 1f)
        {
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = (d[i] > threshold) ? over : under;
            }
            return this;
        }

        public ImgF get_Binarize(float threshold = 0.5f, float under = 0f, float over = 1f)
        {
            ImgF im = EmptyClone();
            for (int i = 0; i < im.d.Length; i++)
            {
                im.d[i] = (d[i] > threshold) ? over : under;
            }
            return im;
        }


        /// <summary>
        /// Computes a rotated copy, then takes over its pixel array through SwapImage.
        /// </summary>
        public ImgF Rotate(double angle_deg, float default_color = 0)
        {
            ImgF im = get_Rotate(angle_deg, default_color);
            SwapImage(im);
            return this;
        }

        /// <summary>
        /// Inverse mapping with nearest-neighbour sampling about (w/2, h/2): each destination pixel
        /// looks up its source pixel. Example at 90 degrees on a 4x4 image: destination (c = 3, r =
        /// 2) reads source x = 2, y = 3. The (int) casts truncate toward zero, and sources outside
        /// the image give default_color.
        /// </summary>
        public ImgF get_Rotate(double angle_deg, float default_color = 0)
        {
            /// note the 4 corners of the source image are projected to the corners
            // of the new one in order to calculate the new image width and height.
            // This is not calculated.  This implimentation disregards this and assumes
            // that the new image is the same large as the old one. 
            double R = Math.PI * angle_deg / 180;
            double sinR = Math.Sin(R);
            double cosR = Math.Cos(R);
            // The clone supplies an output of the same size and depth. Every pixel of it is
            // overwritten below.
            ImgF im2 = Clone();

            for (int r = 0; r < h; r++)
            {
                for (int c = 0; c < w; c++)
                {
                    int x = (int)(cosR * (c - w / 2) + sinR * (h / 2 - r) + w / 2);
                    int y = (int)(h / 2 - (-sinR * (c - w / 2) + cosR * (h / 2 - r)));
                    float pix = default_color;
                    if (x >= 0 && x < w && y >= 0 && y < h)
                        pix = d[y * w + x];
                    im2.d[r * w + c] = pix;
                }
            }
            return im2;
        }


        //===============================================
        public ImgCplx get_FFT()
        {
            // Wraps this image as an ImgCplx and returns that object's FFT().
            return (new ImgCplx(this)).FFT();
        }

        /// <summary>
        /// An in-place 2D transform of the two images' arrays, using real's width and height. Both
        /// sizes must be powers of two, and imag must have at least as many values as real.
        /// </summary>
        public static void DoFFT(ImgF real, ImgF imag, FFTDirection dir)
        {
            customFFT.fft2D(dir, real.d, imag.d, real.Width, real.Height);
        }

        /// <summary>
        /// Copies a newW by newH block whose top-left corner is (x1, y1). There is no clipping, so
        /// the block must lie inside the image; otherwise reads wrap into the next row or throw.
        /// </summary>
        public ImgF SubImage(int x1, int y1, int newW, int newH)
        {
            ImgF im = new ImgF(newW, newH, 0, this.Bits);
            for (int i = 0; i < newH; i++)
            {
                for (int j = 0; j < newW; j++)
                {
                    im.d[i * newW + j] = d[(i + y1) * w + (j + x1)];
                }
            }
            return im;

        }

        /// <summary>
        /// Returns the (column, row) of the first largest value in row-major order. Ties keep the
        /// earliest position, and an empty image returns (-1, -1).
        /// </summary>
        public System.Drawing.PointF LocalizeMaximum()
        {
            int xmax = -1;
            int ymax = -1;
            float vmax = float.MinValue;
            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    float v = d[i * w + j];
                    // The (0, 0) clause seeds the search with the first pixel even when no value
                    // exceeds float.MinValue.
                    if (v > vmax || (i == 0 && j == 0))
                    {
                        vmax = v;
                        xmax = j;
                        ymax = i;
                    }
                }
            }
            return new System.Drawing.PointF(xmax, ymax);
        }

        // Computes cross correlation between two images of the same size.
        // The result is the shift of the second image relative to the first (as an image DX).
        // To obtain the shift of the first image relative to the second,
        // you need to reverse sign of the result.
        public static System.Drawing.PointF PhaseCorrelation(ImgF img1, ImgF img2)
        {
            ImgCplx F = img1.get_FFT();
            ImgCplx G = img2.get_FFT();
            G.Conj();
            // nr and ni are the real and imaginary parts of F times the conjugate of G. The
            // product is not normalized by its magnitude.
            ImgF nr = (F.Re * G.Re) - (F.Im * G.Im);
            ImgF ni = (F.Im * G.Re) + (F.Re * G.Im);
            ImgCplx Rn = ImgCplx.MakeFromTwoImagesNoCopy(nr, ni);
            ImgF r1 = (Rn.IFFT()).Re;
            System.Drawing.PointF p = r1.LocalizeMaximum();
            // Peaks past half the size wrap to negative shifts. For example, a peak at x = 250 in
            // a 256-wide image becomes -6.
            if (p.X > r1.Width / 2) p.X = p.X - r1.Width;
            if (p.Y > r1.Height / 2) p.Y = p.Y - r1.Height;
            return p;
        }


        /// <summary>
        /// Takes the other image's array by reference rather than copying it, so both images then
        /// share pixels. contextAsString is kept.
        /// </summary>
        private void SwapImage(ImgF im)
        {
            d = im.d;
            w = im.w;
            h = im.h;
            bits = im.bits;
        }


        //=================== Using boxes
        public ImgF Blur(float r)
        {
            // Computes a blurred copy, then adopts its pixels through SwapImage.
            ImgF im = this.get_Blur(r);
            SwapImage(im);
            return this;
        }

        /// <summary>
        /// gaussBlur_4 overwrites its source array, so it works on the clone im3, and the result
        /// ends up in im2.
        /// </summary>
        public ImgF get_Blur(float r)
        {
            ImgF im3 = Clone();
            ImgF im2 = EmptyClone();
            gaussBlur_4(im3.d, im2.d, w, h, r);
            return im2;
        }

        /// <summary>
        /// Picks n odd box widths whose repeated application approximates a Gaussian of the given
        /// sigma. The first mIdeal boxes use the smaller width wIdeal, and the rest use wIdeal + 2.
        /// Example: sigma = 2 and n = 3 give sqrt(17) = 4.12, floored to 4 and reduced to 3. Then
        /// mIdeal = round(-24 / -16) = 2, and the sizes are [3, 3, 5].
        /// </summary>
        private static float[] boxesForGauss(float sigma, int n)
        {
            int wIdeal = (int)Math.Floor(Math.Sqrt(12 * sigma * sigma / n + 1));  // Ideal averaging filter width 
            // The width is forced odd so that each box has a whole-pixel radius.
            if (wIdeal % 2 == 0) wIdeal--;
            int wl = wIdeal + 2;
            // Math.Round rounds halves to the nearest even number, so 1.5 becomes 2 and 2.5 also
            // becomes 2.
            double mIdeal = Math.Round((float)(12 * sigma * sigma - n * wIdeal * wIdeal - 4 * n * wIdeal - 3 * n) / (-4 * wIdeal - 4));
            float[] sizes = new float[n];
            for (int i = 0; i < n; i++)
            {
                sizes[i] = (i < mIdeal) ? wIdeal : wl;
            }
            return sizes;
        }



        /// <summary>
        /// Three box passes alternate between the two arrays, and the result ends in tcl while scl
        /// is left holding an intermediate pass. A box width of 3 becomes radius 1, and a width of
        /// 5 becomes radius 2.
        /// </summary>
        static private void gaussBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            float[] bxs = boxesForGauss(r, 3);
            boxBlur_4(scl, tcl, w, h, (bxs[0] - 1) / 2);
            boxBlur_4(tcl, scl, w, h, (bxs[1] - 1) / 2);
            boxBlur_4(scl, tcl, w, h, (bxs[2] - 1) / 2);
        }


        /// <summary>
        /// Copies scl into tcl, blurs rows from tcl into scl, then blurs columns from scl back into
        /// tcl. The output is in tcl, and scl is overwritten.
        /// </summary>
        private static void boxBlur_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            for (int i = 0; i < scl.Length; i++) tcl[i] = scl[i];
            boxBlurH_4(tcl, scl, w, h, r);
            boxBlurT_4(scl, tcl, w, h, r);
        }

        /// <summary>
        /// A running-sum horizontal box blur with window 2r + 1, which repeats the first and last
        /// pixel of each row past the edges. Each row needs at least 2r + 1 pixels for the three
        /// loops to write exactly w outputs. Example: r = 1 on row [a, b, c, d] gives (2a + b)/3,
        /// (a + b + c)/3, (b + c + d)/3 and (c + 2d)/3.
        /// </summary>
        private static void boxBlurH_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            float iarr = 1 / (r + r + 1);
            for (int i = 0; i < h; i++)
            {
                // ti is the write index, li is the pixel leaving the window, and ri is the pixel
                // entering it.
                int ti = i * w, li = ti, ri = (int)(ti + r);
                float fv = scl[ti], lv = scl[ti + w - 1], val = (r + 1) * fv;
                // The starting sum is (r + 1) copies of the first pixel plus the first r pixels,
                // which is the window centered at -1.
                for (int j = 0; j < r; j++) val += scl[ti + j];
                // The three loops cover the left margin, the interior where a full window fits,
                // and the right margin. Each step adds one entering pixel and removes one leaving
                // pixel, so the cost does not depend on r.
                for (int j = 0; j <= r; j++) { val += scl[ri++] - fv; tcl[ti++] = val * iarr; }
                for (float j = r + 1; j < w - r; j++) { val += scl[ri++] - scl[li++]; tcl[ti++] = val * iarr; }
                for (float j = w - r; j < w; j++) { val += lv - scl[li++]; tcl[ti++] = val * iarr; }
            }
        }





        /// <summary>
        /// The same running-sum blur down each column, stepping by w instead of 1. Each column
        /// needs at least 2r + 1 rows.
        /// </summary>
        private static void boxBlurT_4(float[] scl, float[] tcl, int w, int h, float r)
        {
            float iarr = 1 / (r + r + 1);
            for (int i = 0; i < w; i++)
            {
                int ti = i, li = ti, ri = (int)(ti + r * w);
                float fv = scl[ti], lv = scl[ti + w * (h - 1)], val = (r + 1) * fv;
                for (int j = 0; j < r; j++) val += scl[ti + j * w];
                // Edge handling matches the horizontal pass: the first and last values of the
                // column stand in for samples past its ends.
                for (int j = 0; j <= r; j++) { val += scl[ri] - fv; tcl[ti] = val * iarr; ri += w; ti += w; }
                for (float j = r + 1; j < h - r; j++) { val += scl[ri] - scl[li]; tcl[ti] = val * iarr; li += w; ri += w; ti += w; }
                for (float j = h - r; j < h; j++) { val += lv - scl[li]; tcl[ti] = val * iarr; li += w; ti += w; }
            }
        }
    }// End of class
}

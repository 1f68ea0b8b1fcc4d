// Stand-in of the microscope SDK (Fei.Imaging, Fei.Imaging.IO, Fei.ImageProcessing.RawImageImplementation):
// not the vendor's code. A grey image with packed rows (stride = width * bytes per pixel) in a pinned
// buffer, its copies and conversions.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Fei.Imaging
{
    public class RawImage : IDisposable
    {
        public enum Access { Read, Write, ReadWrite, Full }

        /// <summary>Grey pixel encodings; in this stand-in every grey frame has the one encoding.</summary>
        public enum Encoding { Unsigned, L = Unsigned, PckBinary = Unsigned, Unchanged = Unsigned, None = Unsigned }

        public class DescriptorData
        {
            public DescriptorData(int width, int height, int bits, Encoding encoding)
            {
                Width = width; Height = height; Bits = bits; Encoding = encoding;
            }
            public int Width { get; }
            public int Height { get; }
            public int Bits { get; }
            public Encoding Encoding { get; }
            internal int BytesPerPixel => Bits > 8 ? 2 : 1;
            internal int Stride => Width * BytesPerPixel;
        }

        private readonly byte[] data;
        private GCHandle handle;

        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
            : this(new DescriptorData(width, height, bits, encoding), access) { }

        public RawImage(DescriptorData descriptor, Access access)
        {
            Descriptor = descriptor;
            data = new byte[descriptor.Stride * descriptor.Height];
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        }

        public DescriptorData Descriptor { get; }

        public Size Size => new Size(Descriptor.Width, Descriptor.Height);

        /// <summary>The pixel buffer itself (rows packed).</summary>
        public byte[] Data => data;

        public RawImage Clone(Access access = Access.Full)
        {
            var copy = new RawImage(Descriptor, access);
            Buffer.BlockCopy(data, 0, copy.data, 0, data.Length);
            return copy;
        }

        public ReadAccessor<T> GetReadAccess<T>() => new ReadAccessor<T>(this);
        public WriteAccessor<T> GetWriteAccess<T>() => new WriteAccessor<T>(this);

        internal IntPtr RowPointer(int row) => handle.AddrOfPinnedObject() + row * Descriptor.Stride;

        public void Dispose()
        {
            if (handle.IsAllocated) handle.Free();
            GC.SuppressFinalize(this);
        }

        ~RawImage()
        {
            if (handle.IsAllocated) handle.Free();
        }

        /// <summary>Access to the image's own buffer; Ptr(row) points at the first pixel of that row.</summary>
        public class ReadAccessor<T> : IDisposable
        {
            private readonly RawImage image;
            internal ReadAccessor(RawImage image) { this.image = image; }
            public IntPtr Ptr(int row = 0) => image.RowPointer(row);
            public void Dispose() { }
        }

        public class WriteAccessor<T> : ReadAccessor<T>
        {
            internal WriteAccessor(RawImage image) : base(image) { }
        }
    }

    /// <summary>An image with its acquisition context and metadata.</summary>
    public class AdornedImage : IDisposable
    {
        public AdornedImage(RawImage image) : this(image, null, null, "") { }

        public AdornedImage(RawImage image, object context, object metadata, string contextAsString)
        {
            Image = image; Context = context; Metadata = metadata; ContextAsString = contextAsString;
        }

        public RawImage Image { get; }
        public object Context { get; }
        public object Metadata { get; }
        public string ContextAsString { get; }

        public void Dispose() => Image?.Dispose();
    }

    /// <summary>The image processing library: conversions of raw images.</summary>
    public class RIPL : IDisposable
    {
        public RiplConversions Conversions { get; } = new RiplConversions();
        public void Dispose() { }
    }

    public class RiplConversions
    {
        /// <summary>A new image holding the pixels of rect.</summary>
        public RawImage Copy(RawImage image, Rectangle rect)
        {
            var d = image.Descriptor;
            if (rect.X < 0 || rect.Y < 0 || rect.Right > d.Width || rect.Bottom > d.Height)
                throw new ArgumentOutOfRangeException(nameof(rect), $"{rect} is outside the image {d.Width}x{d.Height}.");
            var copy = new RawImage(rect.Width, rect.Height, d.Encoding, d.Bits, RawImage.Access.Full);
            var bpp = d.BytesPerPixel;
            for (int y = 0; y < rect.Height; y++)
                Buffer.BlockCopy(image.Data, (rect.Y + y) * d.Stride + rect.X * bpp, copy.Data, y * copy.Descriptor.Stride, rect.Width * bpp);
            return copy;
        }

        /// <summary>The image at another bit depth (8 or 16), scaled to the full range of that depth.</summary>
        public RawImage Recode(RawImage image, int bits, RawImage.Encoding encoding)
        {
            var d = image.Descriptor;
            var result = new RawImage(d.Width, d.Height, encoding, bits, RawImage.Access.Full);
            int n = d.Width * d.Height;
            for (int i = 0; i < n; i++)
            {
                int v16 = d.Bits > 8 ? BitConverter.ToUInt16(image.Data, 2 * i) : image.Data[i] * 257;
                if (bits > 8)
                {
                    result.Data[2 * i] = (byte)v16;
                    result.Data[2 * i + 1] = (byte)(v16 >> 8);
                }
                else result.Data[i] = (byte)(v16 >> 8);
            }
            return result;
        }
    }
}

namespace Fei.Imaging.IO
{
    public static class ImageFileWriter
    {
        /// <summary>Writes the image as a grey picture in the format its extension names (PNG by default).</summary>
        public static void Save(string fileName, RawImage image)
        {
            var d = image.Descriptor;
            using (var bitmap = new Bitmap(d.Width, d.Height, PixelFormat.Format24bppRgb))
            {
                var lockData = bitmap.LockBits(new Rectangle(0, 0, d.Width, d.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var row = new byte[lockData.Stride];
                for (int y = 0; y < d.Height; y++)
                {
                    for (int x = 0; x < d.Width; x++)
                    {
                        int i = y * d.Width + x;
                        byte g = d.Bits > 8 ? image.Data[2 * i + 1] : image.Data[i];
                        row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = g;
                    }
                    Marshal.Copy(row, 0, lockData.Scan0 + y * lockData.Stride, lockData.Stride);
                }
                bitmap.UnlockBits(lockData);
                switch (Path.GetExtension(fileName).ToLowerInvariant())
                {
                    case ".tif":
                    case ".tiff": bitmap.Save(fileName, ImageFormat.Tiff); break;
                    case ".bmp": bitmap.Save(fileName, ImageFormat.Bmp); break;
                    default: bitmap.Save(fileName, ImageFormat.Png); break;
                }
            }
        }
    }
}

namespace Fei.ImageProcessing.RawImageImplementation
{
    using Fei.Imaging;
    using OpenCvSharp;

    /// <summary>Deep copies between 8-bit raw images and single-channel 8-bit OpenCV matrices.</summary>
    public static class RawImageConverter
    {
        /// <summary>A new continuous CV_8UC1 matrix holding the image's pixels.</summary>
        public static Mat ToMat(RawImage image)
        {
            var d = image.Descriptor;
            var mat = new Mat(d.Height, d.Width, MatType.CV_8UC1);
            Marshal.Copy(image.Data, 0, mat.Data, d.Width * d.Height);
            return mat;
        }

        /// <summary>A new 8-bit image with packed rows holding the CV_8UC1 matrix's pixels.</summary>
        public static RawImage ToRawImage(Mat mat)
        {
            var image = new RawImage(mat.Cols, mat.Rows, RawImage.Encoding.Unsigned, 8, RawImage.Access.Full);
            for (int y = 0; y < mat.Rows; y++)
                Marshal.Copy(mat.Ptr(y), image.Data, y * mat.Cols, mat.Cols);
            return image;
        }
    }
}

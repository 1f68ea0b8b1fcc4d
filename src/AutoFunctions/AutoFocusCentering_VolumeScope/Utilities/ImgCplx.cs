using System;
using T = System.Single;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Utilities
{
    /// <summary>
    /// A complex image stored as two float planes, one real and one imaginary. FFT, IFFT, Div and
    /// Conj change this instance in place; the get_ methods and Clone return new data.
    /// </summary>
    public class ImgCplx
    {
        ImgF real;
        public ImgF Re
        {
            get { return real; }
        }
        ImgF imag;
        public ImgF Im
        {
            get { return imag; }
        }

        private ImgCplx() { }

        public ImgCplx(int width, int height)
        {
            real = new ImgF(width, height, 0, 8);
            imag = new ImgF(width, height, 0, 8);

        }

        /// <summary>
        /// Wraps re and im without copying them (sizes should be equal)
        /// </summary>
        public static ImgCplx MakeFromTwoImagesNoCopy(ImgF re, ImgF im)
        {
            // The result shares storage with re and im, so later in-place operations also change
            // the caller's images.
            return new ImgCplx { real = re, imag = im };
        }

        /// <summary>
        /// Clones image and creates empty clone.
        /// </summary>
        /// <param name="im"></param>
        public ImgCplx(ImgF im)
        {
            real = im.Clone();
            imag = im.EmptyClone();
        }

        /// <summary>
        /// Computes the magnitude sqrt(re^2 + im^2) for each pixel.
        /// </summary>
        public ImgF get_Amplitude()
        {
            return real.get_Pow(2).Add(imag.get_Pow(2)).Sqrt();
        }

        /// <summary>
        /// Clones the image.
        /// </summary>
        public ImgCplx Clone()
        {
            return new ImgCplx { real = this.real.Clone(), imag = this.imag.Clone() };
        }

        /// <summary>
        /// Creates an empty image of the same size
        /// </summary>
        /// <returns>A new empty ImageComplex image object with the same parameters</returns>
        public ImgCplx EmptyClone()
        {
            var ret = new ImgCplx { real = this.real.EmptyClone(), imag = this.imag.EmptyClone() };
            return ret;
        }

        /// <summary>
        /// Unlike FFT(), this works on a copy and leaves the current image unchanged.
        /// </summary>
        public ImgCplx get_FFT(ImgF.FFTDirection direction)
        {
            var transformed = Clone();
            ImgF.DoFFT(transformed.real, transformed.imag, direction);
            return transformed;
        }


        /// <summary>
        /// Returns the given ImageComplex after dividing by an image
        /// </summary>
        /// <param name="divider">the divider</param>
        /// <returns>the image divided by the divider</returns>
        public ImgCplx Div(ImgF divider)
        {
            // Both planes are divided by the same real image, which scales the complex values.
            real.Div(divider);
            imag.Div(divider);
            return this;
        }

        /// <summary>
        /// The fourier transform of the image, operated in place
        /// </summary>
        /// <returns>The image after the fourier transform</returns>
        public ImgCplx FFT()
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.FORWARD);
            return this;
        }

        /// <summary>
        /// This is the inverse FFT (not normalized)
        /// </summary>
        /// <returns>The image after the inverse fourier transform</returns>
        public ImgCplx IFFT()
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.BACKWORD);
            return this;
        }


        /// <summary>
        /// Calculates log(abs+1.0). Useful for showing images in Fourier domain.
        /// </summary>
        /// <returns>Log(ABS+1) of input image</returns>
        public ImgF get_log1plusAbs()
        {
            // Adding 1 before the log means zero magnitudes map to 0 instead of minus infinity.
            return (real.get_Pow(2) + imag.get_Pow(2)).Sqrt().ScaleAndAddValue(1, 1).log();
        }

        /// <summary>
        /// Conjugates the image
        /// </summary>
        /// <returns>The image after the conjugation</returns>
        public ImgCplx Conj()
        {
            // Only the imaginary plane is negated, which conjugates the values in place.
            imag.ScaleAndAddValue(-1, 0);
            return this;
        }
    }
}

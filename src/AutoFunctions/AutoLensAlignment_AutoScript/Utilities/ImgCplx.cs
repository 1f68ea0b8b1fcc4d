/*
 * Complex image held as two float images, real and imaginary, with FFT, inverse FFT, amplitude,
 * log magnitude and conjugation. Div, FFT, IFFT and Conj change this object and return it for
 * chaining. get_FFT, Clone and EmptyClone return new objects, while MakeFromTwoImagesNoCopy shares
 * the images it is given.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript.Utilities
{
    // replacement for System.Numerics.Complex, but faster (works with float instead of double), but lack many functions
    public class ImgCplx
    {
        ImgF real;
        ImgF imag;

        public ImgF Re { get { return real; } }
        public ImgF Im { get { return imag; } }

        /// <summary>
        /// Used only by the factory and clone methods, which set both fields through initializers.
        /// </summary>
        private ImgCplx()
        { }

        public ImgCplx(int width, int height)
        {
            real = new ImgF(width, height);
            imag = new ImgF(width, height);
        }

        public static ImgCplx MakeFromTwoImagesNoCopy(ImgF re, ImgF im)
        {
            return new ImgCplx { real = re, imag = im };
        }

        /// <summary>
        /// Real part is a copy of the input; the imaginary part is an empty image of the same size.
        /// </summary>
        public ImgCplx(ImgF im)
        {
            this.real = im.Clone();
            imag = im.EmptyClone();
        }

        public ImgF get_Amplitude()
        {
            // Per pixel, sqrt(re² + im²); for example, re 3 and im 4 give 5.
            return real.get_Pow(2.0f).Add(imag.get_Pow(2.0f)).Sqrt();
        }

        public ImgCplx Clone()
        {
            return new ImgCplx { real = this.real.Clone(), imag = this.imag.Clone() };
        }

        public ImgCplx EmptyClone()
        {
            return new ImgCplx { real = this.real.EmptyClone(), imag = this.imag.EmptyClone() };
        }

        public ImgCplx get_FFT(ImgF.FFTDirection direction)
        {
            // Transforms a clone, so this object keeps its data.
            ImgCplx ret = Clone();
            ImgF.DoFFT(ret.real, ret.imag, direction);
            return ret;
        }

        public ImgCplx Div(ImgF divider)
        {
            real.Div(divider);
            imag.Div(divider);
            return this;
        }

        public ImgCplx FFT() // perform FFT inplace
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.FORWARD);
            return this;
        }

        public ImgCplx IFFT() // perform IFFT inplace
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.BACKWORD);
            return this;
        }

        public ImgF get_log1plusAbs()
        {
            // Per pixel, log(1 + |z|), where ScaleAndAddValue(1, 1) adds one; |z| = 0 gives 0.
            return (real.get_Pow(2.0f) + imag.get_Pow(2.0f)).Sqrt().ScaleAndAddValue(1.0f, 1.0f).log();
        }

        public ImgCplx Conj()
        {
            // Scaling by -1 with an offset of 0 negates the imaginary part in place.
            imag.ScaleAndAddValue(-1.0f, 0.0f);
            return this;
        }
    }
}

/*
 * Holds a complex-valued image as two ImgF planes, real and imaginary, and wraps frequency-domain
 * operations on them. The constructors and Clone copy planes, while MakeFromTwoImagesNoCopy shares
 * the ones it is given. Div, the parameterless FFT, IFFT and Conj change this instance and return
 * it for chaining, whereas FFT(direction) transforms a clone.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Utilities
{
    public class ImgCplx
    {
        private ImgF real;
        private ImgF imag;

        public ImgF Re { get { return real; } }
        public ImgF Im { get { return imag; } }
        private ImgCplx() { }
        public ImgCplx(int width, int height)
        {
            real = new ImgF(width, height);
            imag = new ImgF(width, height);
        }

        public static ImgCplx MakeFromTwoImagesNoCopy(ImgF re, ImgF im)
        {
            ImgCplx inst = new ImgCplx();
            inst.real = re;
            inst.imag = im;
            return inst;
        }

        public ImgCplx(ImgF im)
        {
            // The real plane copies the input; the imaginary plane is an empty clone of the same
            // image.
            real = im.Clone();
            imag = im.EmptyClone();
        }

        public ImgF Amplitude
        {
            get
            {
                // Per-pixel magnitude sqrt(re² + im²); 3 and 4 give 5.
                return real.get_Pow(2).Add(imag.get_Pow(2)).Sqrt();
            }
        }
        public ImgCplx Clone()
        {
            ImgCplx inst = new ImgCplx();
            inst.real = real.Clone();
            inst.imag = imag.Clone();
            return inst;
        }
        public ImgCplx EmptyClone()
        {
            ImgCplx inst = new ImgCplx();
            inst.real = real.EmptyClone();
            inst.imag = imag.EmptyClone();
            return inst;
        }
        public ImgCplx FFT(ImgF.FFTDirection direction)
        {
            ImgCplx img = this.Clone();
            ImgF.DoFFT(img.real, img.imag, direction);
            return img;
        }
        public ImgCplx Div(ImgF divider)
        {
            real.Div(divider);
            imag.Div(divider);
            return this;
        }
        public ImgCplx FFT()
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.FORWARD);
            return this;
        }
        public ImgCplx IFFT()
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.BACKWORD);
            return this;
        }
        public ImgF log1plusAbs
        {
            get
            {
                // Logarithm of 1 plus the magnitude, where ScaleAndAddValue(1, 1) adds 1; a zero
                // pixel gives log(1) = 0.
                return (real.get_Pow(2) + imag.get_Pow(2)).Sqrt().ScaleAndAddValue(1, 1).log();
            }
        }
        public ImgCplx Conj()
        {
            // Negates the imaginary plane in place by scaling by -1 and adding 0.
            imag.ScaleAndAddValue(-1, 0);
            return this;
        }
    
    }
}

/*
 * Holds a complex image as two ImgF planes, Re and Im. FFT(direction) transforms a Clone(), while
 * FFT(), IFFT(), Div and Conj call operations on this instance's own planes and return this for
 * chaining. Amplitude and log1plusAbs derive per-pixel magnitude images from the two planes.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView.Utilities
{
    public class ImgCplx
    {
        public ImgF Re { get; private set; }
        public ImgF Im { get; private set; }

        private ImgCplx() { }

        public ImgCplx(int width, int height)
        {
            Re = new ImgF(width, height, 0.0f);
            Im = new ImgF(width, height, 0.0f);
        }

        public ImgCplx(ImgF im)
        {
            Re = im.Clone();
            Im = im.EmptyClone();
        }

        /// <summary>
        /// Keeps the passed ImgF objects themselves, so later calls such as Div or Conj on the
        /// result are made on the caller's objects.
        /// </summary>
        public static ImgCplx MakeFromTwoImagesNoCopy(ImgF re, ImgF im)
        {
            return new ImgCplx() { Re = re, Im = im, };
        }

        public ImgF Amplitude
        {
            get { return Re.Pow(2).Add(Im.Pow(2)).Sqrt(); }
        }

        public ImgCplx Clone()
        {
            return new ImgCplx() { Re = Re.Clone(), Im = Im.Clone() };
        }

        public ImgCplx EmptyClone()
        {
            return new ImgCplx() { Re = Re.EmptyClone(), Im = Im.EmptyClone() };
        }

        public ImgCplx FFT(ImgF.FFTDirection direction)
        {
            var clone = Clone();
            ImgF.DoFFT(clone.Re, clone.Im, direction);
            return clone;
        }

        public ImgCplx Div(ImgF divider)
        {
            Re.Div(divider);
            Im.Div(divider);
            return this;
        }

        public ImgCplx FFT()
        {
            ImgF.DoFFT(Re, Im, ImgF.FFTDirection.FORWARD);
            return this;
        }

        public ImgCplx IFFT()
        {
            ImgF.DoFFT(Re, Im, ImgF.FFTDirection.BACKWORD);
            return this;
        }

        public ImgF log1plusAbs
        {
            get
            {
                // Takes the magnitude sqrt(Re² + Im²), applies ScaleAndAddValue(1, 1) and then
                // log, which gives the log-compressed magnitude the property name describes.
                return (Re.Pow(2) + Im.Pow(2)).Sqrt().ScaleAndAddValue(1, 1).log();
            }
        }

        public ImgCplx Conj()
        {
            // Scaling the imaginary plane by -1 is what turns this instance into its conjugate.
            Im.ScaleAndAddValue(-1, 0);
            return this;
        }
    }
}

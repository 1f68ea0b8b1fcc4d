/*
 * Holds a complex image as two ImgF planes, one real and one imaginary, and runs Fourier
 * transforms, division, conjugation and magnitude on them. An instance can wrap existing planes
 * without copying, copy a plain image with a zero imaginary part, or clone another one. Div,
 * FFT(), IFFT and Conj pass the object's own planes to ImgF and return this for chaining.
 * FFT(direction) works on a clone instead.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_VolumeScope.Utilities
{
    public class ImgCplx
    {
        #region Properties: RealImage (Re), ImaginaryImage (Im)
        private ImgF real;
        public ImgF Re => real;
        
        private ImgF imag;
        public ImgF Im => imag;
        #endregion


        #region Constructor, 'MakeFromTwoImagesNoCopy'

        /// <summary>
        /// Leaves both planes null; the factory and clone methods assign both before returning.
        /// </summary>
        private ImgCplx() { }

        public ImgCplx(int width, int height)
        {
            real = new ImgF(width, height);
            imag = new ImgF(width, height);
        }

        /// <summary>
        /// Makes a new ImgCplx from two ImgF-objects. 
        /// No copy is made, so the original objects are not preserved. 
        /// </summary>
        public static ImgCplx MakeFromTwoImagesNoCopy(ImgF re, ImgF im)
        {
            var newCmplx = new ImgCplx();
            // Both arguments are stored as given, so later work on this object's planes acts on
            // the caller's ImgF instances.
            newCmplx.real = re;

            newCmplx.imag = im;

            return newCmplx;
        }

        /// <summary>
        /// Make complex image from normal image.
        /// Real part = image,
        /// imaginary part = zero.
        /// </summary>
        public ImgCplx(ImgF im)
        {
            real = im.Clone();

            imag = im.EmptyClone();
        }

        #endregion


        /// <summary>
        /// Per pixel, the square root of real squared plus imaginary squared; real 3 and imaginary
        /// 4 give 5. Recomputed on every read.
        /// </summary>
        public ImgF Amplitude => real.Pow(2).Add(imag.Pow(2)).Sqrt();


        #region Cloning

        public ImgCplx Clone()
        {
            var newCplx = new ImgCplx();
            newCplx.real = real.Clone();
            newCplx.imag = imag.Clone();

            return newCplx;
        }

        /// <summary>
        /// Same-size result whose planes come from ImgF.EmptyClone.
        /// </summary>
        public ImgCplx EmptyClone()
        {
            var newCplx = new ImgCplx();
            newCplx.real = real.EmptyClone();
            newCplx.imag = imag.EmptyClone();
            return newCplx;
        } 
        #endregion


        #region Division

        /// <summary>
        /// Both planes are divided by the same real image, and this instance is returned rather
        /// than a new one.
        /// </summary>
        public ImgCplx Div(ImgF divider)
        {
            real.Div(divider);
            imag.Div(divider);
            return this;
        }

        #endregion


        #region FourierTransformations 'FFT', 'IFFT'

        public ImgCplx FFT()
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.FORWARD);
            return this;
        }

        /// <summary>
        /// FFT on a copy; the original image is left unchanged.
        /// </summary>
        public ImgCplx FFT(ImgF.FFTDirection direction)
        {
            // Cloning first keeps this object's planes out of the transform.
            var newImg = this.Clone();

            ImgF.DoFFT(newImg.real, newImg.imag, direction);

            return newImg;
        }

        public ImgCplx IFFT()
        {
            ImgF.DoFFT(real, imag, ImgF.FFTDirection.BACKWORD);
            return this;
        } 
        #endregion


        /// <summary>
        /// One is added to the magnitude before the log, so a zero-magnitude pixel gives log 1 = 0
        /// rather than an undefined value.
        /// </summary>
        public ImgF log1plusAbs => (real.Pow(2) + imag.Pow(2)).Sqrt().ScaleAndAddValue(1, 1).log();


        #region Conjugate

        /// <summary>
        /// Only the imaginary plane changes sign; this instance is changed and returned, so the
        /// previous values are not kept.
        /// </summary>
        public ImgCplx Conj()
        {
            imag.ScaleAndAddValue(-1); // = -imag

            return this;
        } 
        #endregion
    }
}

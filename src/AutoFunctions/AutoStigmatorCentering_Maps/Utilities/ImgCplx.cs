/*
 * Holds a complex image as two ImgF planes, real and imaginary, with FFT, division, conjugation
 * and magnitude helpers. Clone and EmptyClone build new instances with copied or empty planes.
 * FFT(direction) runs on a clone, whereas FFT(), IFFT(), Div and Conj pass this instance's own
 * planes and return this for chaining.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.Utilities
{
   public class ImgCplx
   {
      private ImgF real;
      private ImgF imag;
      public ImgF Re
      {
         get { return real; }
      }

      public ImgF Im
      {
         get { return imag; }
      }

      private ImgCplx()
      {

      }

      public ImgCplx(int width, int height)
      {
         real = new ImgF(width, height);
         imag = new ImgF(width, height);
      }

      /// <summary>
      /// Stores the given ImgF objects as they are, with no Clone call, unlike the single-image
      /// constructor.
      /// </summary>
      public static ImgCplx MakeFromTwoImagesNoCopy(ImgF re, ImgF im)
      {
         var ret = new ImgCplx();
         ret.real = re;
         ret.imag = im;
         return ret;
      }

      /// <summary>
      /// The real part is a copy of the input and the imaginary part is an empty clone of the same
      /// size.
      /// </summary>
      public ImgCplx(ImgF im)
      {
         real = im.Clone();
         imag = im.EmptyClone();
      }

      public ImgF Amplitude
      {
         get { return real.Pow(2f).Add(imag.Pow(2f)).Sqrt(); }
      }

      public ImgCplx Clone()
      {
         var ret = new ImgCplx();
         ret.real = real.Clone();
         ret.imag = imag.Clone();
         return ret;
      }
      public ImgCplx EmptyClone()
      {
         var ret = new ImgCplx();
         ret.real = real.EmptyClone();
         ret.imag = imag.EmptyClone();
         return ret;
      }

      public ImgCplx FFT(ImgF.FFTDirection direction)
      {
         // Clones first, so the planes handed to DoFFT belong to the returned instance, not to
         // this one.
         var ret = Clone();
         ImgF.DoFFT(ret.real, ret.imag, direction);
         return ret;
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
         // Takes the magnitude sqrt(re²+im²), applies ScaleAndAddValue(1, 1), then takes the log.
         get { return (real.Pow(2f) + imag.Pow(2f)).Sqrt().ScaleAndAddValue(1f, 1f).log(); }
      }

      public ImgCplx Conj()
      {
         imag.ScaleAndAddValue(-1, 0);
         return this;
      }
   }
}

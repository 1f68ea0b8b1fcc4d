/*
 * Measures the translation between two images by phase correlation on blurred square crops.
 * Register rejects null images and dispatches by strategy. Only SingleCenter and Direct run, and
 * the other strategies throw. SingleCenter correlates a left and a right crop at mid-height and
 * accepts their mean shift only if the two estimates agree within pixelerror, while Direct
 * correlates one centered crop and marks success whenever no exception occurs. Both private
 * methods catch and log their exceptions and return a RegistrationInfo left at its defaults
 * instead of rethrowing.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Utilities
{
  using System;
  using System.Drawing;
  using AutoFunctionLibrarySem.Infrastructure.Logging;
  using AutoFunctionLibrarySem.Infrastructure.Structures;

  /// <summary>
  /// This class wraps different registration functionalities used through focus and centering checks
  /// </summary>
  public class Registration
  {
    /// <summary>
    /// Result holder whose constructor defaults (Error 0, Successfull false) are what callers
    /// receive when a registration method throws internally.
    /// </summary>
    public class RegistrationInfo
    {
      public DoublePair Shift { get; set; }
      public double Error { get; set; }
      public bool Successfull { get; set; }

      public RegistrationInfo()
      {
        Shift = new DoublePair();
        Error = 0;
        Successfull = false;
      }

      public override string ToString()
      {
        // Error prints with one decimal, so an error of 0.37 shows as 0.4.
        return Shift.ToString("F1") + " (" + Successfull.ToString() + "; " + Error.ToString("F1") + ")";
      }
    }

    /// <summary>
    /// Registration strategies to be used
    /// </summary>
    public enum Strategy { SingleCenter = 0, CenterVertical = 1, TopHorizontal = 2, Direct = 3};

    /// <summary>
    /// Performs configured registration using "strategy mode" (wrapper for other algorithms available within some strategy)
    /// </summary>
    public static RegistrationInfo Register(Fei.Imaging.AdornedImage img1, Fei.Imaging.AdornedImage img2,
      double pixelerror, double filterPixelSize, Strategy strategy)
    {
      if (img1 == null || img2 == null)
      {
        throw new ArgumentNullException("Registration - one of the images is null");
      }

      // CenterVertical and TopHorizontal reach the default branch and throw.
      switch (strategy)
      {
        case Strategy.SingleCenter:
          return RegisterSingleCenter(img1, img2, pixelerror, filterPixelSize);
        case Strategy.Direct:
          return RegisterDirect(img1, img2, filterPixelSize);
        default:
          throw new NotImplementedException("This strategy has not been ported yet");
      }
    }

    private static RegistrationInfo RegisterSingleCenter(Fei.Imaging.AdornedImage img1, Fei.Imaging.AdornedImage img2,
      double pixelerror, double filterPixelSize)
    {
      var result = new RegistrationInfo();

      try
      {
        // filterPixelSize is used directly as the blur sigma for every crop.
        float blursigma = (float)filterPixelSize;
        ImgF regimg1 = ImgF.CreateFrom(img1, false);
        ImgF regimg2 = ImgF.CreateFrom(img2, false);

        // The crop side is the shorter image side capped at 1024, then rounded down to a power of
        // two. For example, 1024x884 gives 884 and then 512. Anything under 32 becomes 16.
        int regsize = Math.Min(regimg1.Width, regimg1.Height);
        regsize = Math.Min(1024, regsize);

        if (regsize < 32) regsize = 16;
        else if (regsize < 64) regsize = 32;
        else if (regsize < 128) regsize = 64;
        else if (regsize < 256) regsize = 128;
        else if (regsize < 512) regsize = 256;
        else if (regsize < 1024) regsize = 512;

        // Left crop: x starts at 0 and the crop is centered vertically. For a 1024x884 image with
        // side 512, y = 442 - 256 = 186.
        ImgF tr1 = regimg1.SubImage(0, regimg1.Height / 2 - regsize / 2, regsize, regsize).Blur(blursigma);
        ImgF tr2 = regimg2.SubImage(0, regimg2.Height / 2 - regsize / 2, regsize, regsize).Blur(blursigma);

        PointF pf1 = ImgF.PhaseCorrelation(tr1, tr2);
        // The PhaseCorrelation result is negated on both axes before use; Direct applies the same
        // flip.
        pf1.X *= -1;
        pf1.Y *= -1;

        // Right crop ends at the right edge. For a 1024-wide image with side 512 it starts at x =
        // 512, so the two crops meet without overlapping.
        ImgF br1 = regimg1.SubImage(regimg1.Width - regsize, regimg1.Height / 2 - regsize / 2, regsize, regsize).Blur(blursigma);
        ImgF br2 = regimg2.SubImage(regimg2.Width - regsize, regimg2.Height / 2 - regsize / 2, regsize, regsize).Blur(blursigma);

        PointF pf2 = ImgF.PhaseCorrelation(br1, br2);
        pf2.X *= -1;
        pf2.Y *= -1;

        // Euclidean distance between the two estimates. For example, (3.0, 1.0) and (3.3, 1.4)
        // give sqrt(0.09 + 0.16) = 0.5.
        double err = Math.Sqrt((pf1.X - pf2.X) * (pf1.X - pf2.X) + (pf1.Y - pf2.Y) * (pf1.Y - pf2.Y));

        result.Error = err;

        // The comparison is strict. With pixelerror 0.5 the example above is rejected, and with
        // 0.6 it yields Shift (3.15, 1.2).
        if (err < pixelerror)
        {
          result.Shift = new DoublePair((pf1.X + pf2.X) / 2d, (pf1.Y + pf2.Y) / 2d);
          result.Successfull = true;
        }
        else
        {
          // On rejection Error is still set but Shift keeps its default and Successfull stays
          // false.
          Logger.Log(Severity.Warning, "RegisterSingleCenter - Registration ambiguity - left image part ({0:F1},{1:F1}), right image part ({2:F1}, {3:F1}), difference {4:F2}, but tollerating only {5:F2}",
            pf1.X, pf1.Y, pf2.X, pf2.Y, err, pixelerror);
        }
      }
      catch (Exception exc)
      {
        Logger.LogException(exc, "RegisterSingleCenter - Exception");
      }

      return result;
    }

    private static RegistrationInfo RegisterDirect(Fei.Imaging.AdornedImage img1, Fei.Imaging.AdornedImage img2,
      double filterPixelSize)
    {
      var result = new RegistrationInfo();

      try
      {
        ImgF regimg1 = ImgF.CreateFrom(img1, false);
        ImgF regimg2 = ImgF.CreateFrom(img2, false);

        float blursigma = (float)filterPixelSize;

        int regsize = Math.Min(regimg1.Width, regimg1.Height);
        regsize = Math.Min(1024, regsize);

        if (regsize < 32) regsize = 16;
        else if (regsize < 64) regsize = 32;
        else if (regsize < 128) regsize = 64;
        else if (regsize < 256) regsize = 128;
        else if (regsize < 512) regsize = 256;
        else if (regsize < 1024) regsize = 512;

        // One centered crop. For 1024x884 with side 512 it starts at (256, 186).
        ImgF tr1 = regimg1.SubImage((regimg1.Width - regsize) / 2, (regimg1.Height - regsize) / 2, regsize, regsize).Blur(blursigma);
        ImgF tr2 = regimg2.SubImage((regimg2.Width - regsize) / 2, (regimg2.Height - regsize) / 2, regsize, regsize).Blur(blursigma);

        PointF pf1 = ImgF.PhaseCorrelation(tr1, tr2);
        pf1.X *= -1;
        pf1.Y *= -1;
        result.Shift = new DoublePair(pf1.X, pf1.Y);
        // There is no consistency check, so Error stays 0 and success depends only on no exception
        // being thrown.
        result.Successfull = true;
      }
      catch (Exception exc)
      {
        // Only the exception message is logged here, whereas SingleCenter passes the whole
        // exception to LogException.
        Logger.Log(Severity.Error, "RegisterDirect - Exception: " + exc.Message);
      }

      return result;
    }
  }
}

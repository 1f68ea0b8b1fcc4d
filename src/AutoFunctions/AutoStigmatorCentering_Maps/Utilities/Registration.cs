/*
 * Measures the shift between two images by phase correlation on blurred square sub-images.
 * Register rejects null images and dispatches on Strategy. SingleCenter correlates a left and a
 * right square and accepts their mean shift only when the two agree within a pixel tolerance.
 * Direct correlates one centered square and accepts its result as it is. In both methods any
 * exception during the work is logged and turns into the default unsuccessful RegistrationInfo
 * instead of reaching the caller.
 */
using System;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Utilities;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.Utilities;

public class Registration
{
    /// <summary>
    /// A fresh instance means failure with zero shift and zero error, which is what callers get
    /// when registration throws or is rejected.
    /// </summary>
    public class RegistrationInfo
    {
        public RegistrationInfo()
        {
            Shift      = new DoublePair();
            Error      = 0;
            Successfull = false;
        }

        public DoublePair Shift { get; set; }
        public double Error { get; set; }
        public bool Successfull { get; set; }

        /// <summary>
        /// Formats as "shift (success; error)", with the error given to one decimal.
        /// </summary>
        public override string ToString()
        {
            return $"{Shift.ToString("F1")} ({Successfull.ToString()}; {Error.ToString("F1")})";
        }
    }

    public enum Strategy
    {
        SingleCenter,   // check left and right image parts registration to obtain shift
        CenterVertical, // NOT PORTED
        TopHorizontal,  // NOT PORTED
        Direct          // check center image registration to obtain shift
    }

    /// <summary>
    /// pixelerror is used only by SingleCenter, as the strict upper bound on the left/right
    /// disagreement; filterPixelSize is the blur size applied to every sub-image. Any strategy
    /// other than SingleCenter or Direct throws NotImplementedException.
    /// </summary>
    public static RegistrationInfo Register(AdornedImage img1, AdornedImage img2, double pixelerror, double filterPixelSize,
        Strategy strategy)
    {
        if (img1 == null || img2 == null) {
            throw new ArgumentNullException("Registration - one of the images is null");
        }

        switch (strategy) {
        case Strategy.SingleCenter:
            return RegisterSingleCenter(img1, img2, pixelerror, filterPixelSize);
        case Strategy.Direct:
            return RegisterDirect(img1, img2, filterPixelSize);
        default:
            throw new NotImplementedException("This strategy has not been ported yet");
        }
    }

    /// <summary>
    /// Takes two independent measurements on squares at the left and right edges, so a false match
    /// in one half shows up as disagreement between them.
    /// </summary>
    private static RegistrationInfo RegisterSingleCenter(AdornedImage img1, AdornedImage img2, double pixelerror,
        double filterPixelSize)
    {
        RegistrationInfo result = new RegistrationInfo();

        try {
            float filterSize = (float)filterPixelSize;

            ImgF img1F = ImgF.CreateFrom(img1, false);
            ImgF img2F = ImgF.CreateFrom(img2, false);

            // The square side is the largest power of two not above the smaller image dimension,
            // capped at 1024, with 16 as the floor; e.g. 1024x884 gives 884 and so 512, 1024x1024
            // stays 1024, and a 20-pixel side gives 16. The size comes from the first image only
            // and is reused for the second.
            int imageSize = Math.Min(img1F.Width, img1F.Height);
            imageSize = Math.Min(1024, imageSize);
            // use larger image set to create subimage
            if (imageSize < 32)
                imageSize = 16;
            else if (imageSize < 64)
                imageSize = 32;
            else if (imageSize < 128)
                imageSize = 64;
            else if (imageSize < 256)
                imageSize = 128;
            else if (imageSize < 512)
                imageSize = 256;
            else if (imageSize < 1024)
                imageSize = 512;

            // The left square starts at column 0 and is centered vertically; with height 884 and
            // size 512 it starts at row 442 - 256 = 186.
            ImgF sub1L = img1F.SubImage(0, img1F.Height / 2 - imageSize / 2, imageSize, imageSize).Blur(filterSize);
            ImgF sub2L = img2F.SubImage(0, img2F.Height / 2 - imageSize / 2, imageSize, imageSize).Blur(filterSize);

            // The correlation result is negated before use; both halves are negated alike, so the
            // distance computed below is the same either way.
            var pointL = ImgF.PhaseCorrelation(sub1L, sub2L);
            pointL.X *= -1f;
            pointL.Y *= -1f;

            // The right square is flush with the right edge, e.g. width 1024 and size 512 give
            // column 512, so for that size the two squares meet without overlap.
            ImgF sub1R =
                img1F.SubImage(img1F.Width - imageSize, img1F.Height / 2 - imageSize / 2, imageSize, imageSize).Blur(filterSize);
            ImgF sub2R =
                img2F.SubImage(img2F.Width - imageSize, img2F.Height / 2 - imageSize / 2, imageSize, imageSize).Blur(filterSize);

            var pointR = ImgF.PhaseCorrelation(sub1R, sub2R);
            pointR.X *= -1f;
            pointR.Y *= -1f;

            // Error is the Euclidean distance between the two shifts and is stored even when the
            // match is rejected. Acceptance needs dist strictly below pixelerror; e.g. left (3, 1)
            // and right (4, 1) give dist 1, which is rejected for pixelerror 1 but accepted for
            // 1.5 with shift (3.5, 1).
            double dist =
                Math.Sqrt((pointL.X - pointR.X) * (pointL.X - pointR.X) + (pointL.Y - pointR.Y) * (pointL.Y - pointR.Y));
            result.Error = dist;

            if (dist < pixelerror) {
                result.Shift       = new DoublePair((pointL.X + pointR.X) / 2, (pointL.Y + pointR.Y) / 2);
                result.Successfull = true;
            } else {
                Logger.Log(Severity.Warning,
                    "RegisterSingleCenter - Registration ambiguity - left image part ({0:F1},{1:F1}), right image part ({2:F1}, {3:F1}), difference {4:F2}, but tollerating only {5:F2}",
                    pointL.X, pointL.Y, pointR.X, pointR.Y, dist, pixelerror);
            }
        }
        catch (Exception ex) {
            // Any failure in conversion, cropping or correlation leaves the default unsuccessful
            // result, which is returned below.
            Logger.LogException(ex, "RegisterSingleCenter - Exception");
        }

        return result;
    }

    /// <summary>
    /// Uses one centered square with no cross-check, so the result is marked successful whenever no
    /// exception occurs, and Error stays 0.
    /// </summary>
    private static RegistrationInfo RegisterDirect(AdornedImage  img1, AdornedImage img2,
        double filterPixelSize)
    {
        RegistrationInfo result = new RegistrationInfo();

        try {
            ImgF img1F = ImgF.CreateFrom(img1, false);
            ImgF img2F = ImgF.CreateFrom(img2, false);

            float filterSize = (float)filterPixelSize;

            int imageSize = Math.Min(img1F.Width, img1F.Height);
            imageSize = Math.Min(1024, imageSize);
            // use larger image set to create subimage
            if (imageSize < 32)
                imageSize = 16;
            else if (imageSize < 64)
                imageSize = 32;
            else if (imageSize < 128)
                imageSize = 64;
            else if (imageSize < 256)
                imageSize = 128;
            else if (imageSize < 512)
                imageSize = 256;
            else if (imageSize < 1024)
                imageSize = 512;

            // Centered square: for 1024x884 and size 512 the origin is ((1024-512)/2, (884-512)/2)
            // = (256, 186).
            ImgF sub1 = img1F.SubImage((img1F.Width - imageSize) / 2, (img1F.Height - imageSize) / 2, imageSize, imageSize).Blur(filterSize);
            ImgF sub2 = img2F.SubImage((img2F.Width - imageSize) / 2, (img2F.Height - imageSize) / 2, imageSize, imageSize).Blur(filterSize);

            var point = ImgF.PhaseCorrelation(sub1, sub2);
            point.X *= -1f;
            point.Y *= -1f;

            result.Shift       = new DoublePair(point.X, point.Y);
            result.Successfull = true;
        }
        catch (Exception ex) {
            // Only the exception message is logged, at Error severity, and the default
            // unsuccessful result is returned.
            Logger.Log(Severity.Error, "RegisterDirect - Exception: " + ex.Message);
        }

        return result;
    }
}

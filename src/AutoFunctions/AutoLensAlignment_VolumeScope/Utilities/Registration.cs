/*
 * Estimates the translation between two images by phase correlation on square, blurred sub-images.
 * Register rejects null images and dispatches on Strategy; only SingleCenter and Direct are
 * handled, and the other values throw NotImplementedException. SingleCenter correlates a left and
 * a right square at mid-height and accepts their averaged shift only if the two estimates agree
 * within pixelerror; Direct correlates one centred square. Both catch any exception, log it and
 * return a RegistrationInfo with Successfull false.
 */
using System;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Utilities
{
    public class Registration
    {
        public enum Strategy { SingleCenter, CenterVertical, TopHorizontal, Direct }

        /// <summary>
        /// Default state is a zero Shift, zero Error and Successfull false. Callers get this state
        /// whenever registration fails or throws.
        /// </summary>
        public class RegistrationInfo
        {
            public DoublePair Shift { get; set; }
            public double Error {get;set;}
            public bool Successfull {get;set;}
            public RegistrationInfo()
            {
                Shift=new DoublePair();
                Error=0;
                Successfull=false;
            }
            public override string ToString()
            {
                // Prints Shift with one decimal, then the success flag and Error with one decimal.
                return Shift.ToString("F1")+" ("+this.Successfull+"; "+this.Error.ToString("F1")+")";
            }
        }

        /// <summary>
        /// pixelerror is used only by SingleCenter; Direct ignores it.
        /// </summary>
        public static RegistrationInfo Register(AdornedImage img1, AdornedImage img2, double pixelerror, double filterPixelSize, Strategy strategy)
        {
            if (img1 == null || img2 == null)
            {
                throw new ArgumentNullException("Registration - one of the images is null");
            }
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

        private static RegistrationInfo RegisterSingleCenter(AdornedImage img1, AdornedImage img2, double pixelerror, double filterPixelSize)
        {
            var ret = new RegistrationInfo();
            try
            {
                var filterPixelSizeF = (float)filterPixelSize;
                var imgF1 = ImgF.CreateFrom(img1, false);
                var imgF2 = ImgF.CreateFrom(img2, false);
                // base square size
                var requiredSubImageSize = Math.Min(imgF1.Width, imgF1.Height); requiredSubImageSize = Math.Min(1024, requiredSubImageSize);
                if (requiredSubImageSize < 32) requiredSubImageSize = 16;
                else if (requiredSubImageSize < 64) requiredSubImageSize = 32;
                else if (requiredSubImageSize < 128) requiredSubImageSize = 64;
                else if (requiredSubImageSize < 256) requiredSubImageSize = 128;
                else if (requiredSubImageSize < 512) requiredSubImageSize = 256;
                else if (requiredSubImageSize < 1024) requiredSubImageSize = 512;
                // Left square flush with x = 0 and centred vertically. For 884 rows and size 512
                // the top is 442 − 256 = 186.
                var imgL = imgF1.SubImage(0, imgF1.Height / 2 - requiredSubImageSize / 2, requiredSubImageSize, requiredSubImageSize).Blur(filterPixelSizeF);
                var imgLr = imgF2.SubImage(0, imgF2.Height / 2 - requiredSubImageSize / 2, requiredSubImageSize, requiredSubImageSize).Blur(filterPixelSizeF);
                var l = ImgF.PhaseCorrelation(imgL, imgLr);
                // Both components are negated. RegisterDirect negates its result the same way, so
                // both strategies report the same sign convention.
                l.X *= -1; l.Y *= -1;

                // Right square flush with the right edge, x = 1024 − 512 = 512. When the width
                // equals the square size, the left and right squares coincide and err is 0.
                var imgR = imgF1.SubImage(imgF1.Width - requiredSubImageSize, imgF1.Height / 2 - requiredSubImageSize / 2,
                                              requiredSubImageSize, requiredSubImageSize).Blur(filterPixelSizeF);
                var imgRr = imgF2.SubImage(imgF2.Width - requiredSubImageSize, imgF2.Height / 2 - requiredSubImageSize / 2,
                                               requiredSubImageSize, requiredSubImageSize).Blur(filterPixelSizeF);
                var r = ImgF.PhaseCorrelation(imgR, imgRr);
                r.X *= -1; r.Y *= -1;

                // Euclidean disagreement between the two estimates. Example: l = (3, 1) and r =
                // (4, 1) give err = 1; with pixelerror 2 the result is a shift of (3.5, 1).
                var err = Math.Sqrt((l.X - r.X) * (l.X - r.X) + (l.Y - r.Y) * (l.Y - r.Y));
                ret.Error = err;
                // The comparison is strict, so err equal to pixelerror counts as failure.
                if (err < pixelerror)
                {                   
                    ret.Shift = new DoublePair((l.X + r.X) / 2d, (l.Y + r.Y) / 2d);
                    ret.Successfull = true;
                }
                else
                {
                    // On rejection Shift stays (0, 0) and Successfull stays false, but Error still
                    // holds the measured disagreement.
                    Logger.Log(Severity.Warning, "RegisterSingleCenter - Registration ambiguity - left image part ({0:F1},{1:F1}), right image part ({2:F1}, {3:F1}), difference {4:F2}, but tollerating only {5:F2}", l.X, l.Y, r.X, r.Y, err, pixelerror);
                }
            }
            catch (Exception ex) { Logger.LogException(ex, "RegisterSingleCenter - Exception"); }
            return ret;
        }

        private static RegistrationInfo RegisterDirect(AdornedImage img1, AdornedImage img2, double filterPixelSize)
        {
            var ret = new RegistrationInfo();
            try
            {
                var imgF1 = ImgF.CreateFrom(img1, false);
                var imgF2 = ImgF.CreateFrom(img2, false);
                var filterPixelSizeF = (float)filterPixelSize;
                // base square size
                var requiredSubImageSize = Math.Min(imgF1.Width, imgF1.Height); requiredSubImageSize = Math.Min(1024, requiredSubImageSize);
                if (requiredSubImageSize < 32) requiredSubImageSize = 16;
                else if (requiredSubImageSize < 64) requiredSubImageSize = 32;
                else if (requiredSubImageSize < 128) requiredSubImageSize = 64;
                else if (requiredSubImageSize < 256) requiredSubImageSize = 128;
                else if (requiredSubImageSize < 512) requiredSubImageSize = 256;
                else if (requiredSubImageSize < 1024) requiredSubImageSize = 512;

                // Centred square. For 1024×884 and size 512 its corner is ((1024 − 512)/2, (884 −
                // 512)/2) = (256, 186).
                var img = imgF1.SubImage((imgF1.Width - requiredSubImageSize) / 2, (imgF1.Height - requiredSubImageSize) / 2, requiredSubImageSize, requiredSubImageSize).Blur(filterPixelSizeF);
                var imgr = imgF2.SubImage((imgF2.Width - requiredSubImageSize) / 2, (imgF2.Height - requiredSubImageSize) / 2, requiredSubImageSize, requiredSubImageSize).Blur(filterPixelSizeF);
                var sh = ImgF.PhaseCorrelation(img, imgr);
                sh.X *= -1; sh.Y *= -1;
                ret.Shift = new DoublePair(sh.X, sh.Y);
                // Success is set without any consistency check, so Error stays 0 on this path.
                ret.Successfull = true;
            }
            catch (Exception ex) { Logger.Log(Severity.Error, "RegisterDirect - Exception: " + ex.Message); }
            return ret;
        }

    }
}

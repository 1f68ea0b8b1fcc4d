/*
 * Estimates the translation between two images by phase correlation on blurred square patches, and
 * reports it as a RegistrationInfo holding shift, error and success flag. Register rejects null
 * images and dispatches on the strategy; only SingleCenter and Direct are handled, and the other
 * strategies throw. Both workers derive a power-of-two patch side from the smaller dimension of
 * the first image. They negate the correlation peak to get the shift, and they log any exception
 * and return an unsuccessful result instead of throwing. SingleCenter accepts a shift only when
 * two edge patches agree, while Direct uses one central patch with no check.
 */
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using System;
using System.Drawing;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript.Utilities
{
    public class Registration
    {
        public enum Strategy
        {
            SingleCenter,
            CenterVertical,
            TopHorizontal,
            Direct
        }

        /// <summary>
        /// The default state is zero shift, zero error and not successful, which is what callers
        /// receive on every failure path.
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

            /// <summary>
            /// Prints the shift, then the success flag and the error with one decimal, e.g. "…
            /// (True; 0.4)".
            /// </summary>
            public override string ToString()
            {
                return Shift.ToString("F1") + " (" + Successfull.ToString() + "; " + Error.ToString("F1") + ")";
            }
        }

        /// <summary>
        /// pixelerror is used only by SingleCenter as the largest allowed disagreement;
        /// filterPixelSize becomes the blur sigma for both strategies.
        /// </summary>
        public static RegistrationInfo Register(Fei.Imaging.AdornedImage img1, Fei.Imaging.AdornedImage img2, double pixelerror, double filterPixelSize, Strategy strategy)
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

                // CenterVertical and TopHorizontal reach this branch.
                default:
                    throw new NotImplementedException("This strategy has not been ported yet");
            }
        }

        private static RegistrationInfo RegisterSingleCenter(Fei.Imaging.AdornedImage img1, Fei.Imaging.AdornedImage img2, double pixelerror, double filterPixelSize)
        {
            var info = new RegistrationInfo();
            float blurSigma = (float)filterPixelSize;

            try
            {
                ImgF imgLeft1 = ImgF.CreateFrom(img1, false);
                ImgF imgRight1 = ImgF.CreateFrom(img2, false);

                // The patch is sized from the first image alone, and the second image is cut with
                // the same offsets and size.
                var patchDim = Math.Min(imgLeft1.Width, imgLeft1.Height);
                patchDim = Math.Min(1024, patchDim);

                // Snaps the size down to a power of two: e.g. 884 → 512, 300 → 256, 1024 stays
                // 1024; any value below 32, even one under 16, becomes 16.
                if (patchDim < 32)
                {
                    patchDim = 16;
                }
                else if (patchDim < 64)
                {
                    patchDim = 32;
                }
                else if (patchDim < 128)
                {
                    patchDim = 64;
                }
                else if (patchDim < 256)
                {
                    patchDim = 128;
                }
                else if (patchDim < 512)
                {
                    patchDim = 256;
                }
                else if (patchDim < 1024)
                {
                    patchDim = 512;
                }

                // A left-edge patch, centred vertically: for height 884 and patch 512, the top row
                // is 442 − 256 = 186.
                ImgF patchLeft = imgLeft1.SubImage(0, imgLeft1.Height / 2 - patchDim / 2, patchDim, patchDim).Blur(blurSigma);
                ImgF patchRight = imgRight1.SubImage(0, imgRight1.Height / 2 - patchDim / 2, patchDim, patchDim).Blur(blurSigma);

                PointF loc = ImgF.PhaseCorrelation(patchLeft, patchRight);

                // Shift holds the negated correlation peak; both estimates are flipped the same
                // way, so they can be compared below.
                loc.X = -(float)loc.X;
                loc.Y = -(float)loc.Y;

                // A right-edge patch on the same rows: for width 1024 and patch 512, it starts at
                // x = 512, so the two patches together span the full width.
                ImgF maskLeft = imgLeft1.SubImage(imgLeft1.Width - patchDim, imgLeft1.Height / 2 - patchDim / 2, patchDim, patchDim).Blur(blurSigma);
                ImgF maskRight = imgRight1.SubImage(imgRight1.Width - patchDim, imgRight1.Height / 2 - patchDim / 2, patchDim, patchDim).Blur(blurSigma);

                PointF loc2 = ImgF.PhaseCorrelation(maskLeft, maskRight);

                loc2.X = -(float)loc2.X;
                loc2.Y = -(float)loc2.Y;

                // Euclidean distance between the two estimates, e.g. (3, 1) and (3.6, 1.8) give
                // √(0.36 + 0.64) = 1.0.
                var r = Math.Sqrt((loc.X - loc2.X) * (loc.X - loc2.X) + (loc.Y - loc2.Y) * (loc.Y - loc2.Y));

                // Error is set before the check, so a rejected result still reports how far the
                // estimates disagreed.
                info.Error = r;

                // The comparison is strict, so r equal to pixelerror is rejected. With the example
                // above and pixelerror 1.5, the shift is accepted as the average (3.3, 1.4).
                if (r < pixelerror)
                {
                    info.Shift = new DoublePair((loc.X + loc2.X) / 2, (loc.Y + loc2.Y) / 2);

                    info.Successfull = true;
                }
                else
                {
                    // On rejection, Shift stays zero and Successfull stays false.
                    Logger.Log(Severity.Warning, "RegisterSingleCenter - Registration ambiguity - left image part ({0:F1},{1:F1}), right image part ({2:F1}, {3:F1}), difference {4:F2}, but tollerating only {5:F2}", loc.X, loc.Y, loc2.X, loc2.Y, r, pixelerror);
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, and info is returned with whatever fields were set
                // before the throw.
                Logger.LogException(ex, "RegisterSingleCenter - Exception");
            }

            return info;
        }

        private static RegistrationInfo RegisterDirect(Fei.Imaging.AdornedImage img1, Fei.Imaging.AdornedImage img2, double filterPixelSize)
        {
            var info = new RegistrationInfo();
            
            try
            {
                ImgF imgLeft1 = ImgF.CreateFrom(img1, false);
                ImgF imgRight1 = ImgF.CreateFrom(img2, false);

                float blurSigma = (float)filterPixelSize;

                var patchDim = Math.Min(imgLeft1.Width, imgLeft1.Height);
                patchDim = Math.Min(1024, patchDim);

                if (patchDim < 32)
                {
                    patchDim = 16;
                }
                else if (patchDim < 64)
                {
                    patchDim = 32;
                }
                else if (patchDim < 128)
                {
                    patchDim = 64;
                }
                else if (patchDim < 256)
                {
                    patchDim = 128;
                }
                else if (patchDim < 512)
                {
                    patchDim = 256;
                }
                else if (patchDim < 1024)
                {
                    patchDim = 512;
                }

                // A centred patch: for 1024×884 and patch 512, the origin is (256, 186).
                ImgF patchLeft = imgLeft1.SubImage((imgLeft1.Width - patchDim) / 2, (imgLeft1.Height - patchDim) / 2, patchDim, patchDim).Blur(blurSigma);
                ImgF patchRight = imgRight1.SubImage((imgRight1.Width - patchDim) / 2, (imgRight1.Height - patchDim) / 2, patchDim, patchDim).Blur(blurSigma);

                PointF loc = ImgF.PhaseCorrelation(patchLeft, patchRight);

                loc.X = -(float)loc.X;
                loc.Y = -(float)loc.Y;

                info.Shift = new DoublePair((double)loc.X, (double)loc.Y);
                // With no second estimate to compare against, any run that reaches this point is
                // marked successful, and Error stays 0.
                info.Successfull = true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, whereas SingleCenter passes the whole
                // exception to the logger.
                Logger.Log(Severity.Error, "RegisterDirect - Exception: " + ex.Message);
            }

            return info;
        }
    }
}

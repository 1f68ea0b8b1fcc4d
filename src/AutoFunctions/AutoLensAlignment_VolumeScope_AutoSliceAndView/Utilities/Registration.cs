/*
 * Estimates the translation between two images by phase correlation on blurred square crops taken
 * at the same positions in both images. Register rejects null images and dispatches on the
 * strategy; it handles only SingleCenter and Direct, and the other values throw
 * NotImplementedException. SingleCenter correlates a left crop and a right crop and accepts their
 * averaged shift only when the two estimates agree within the given pixel error. Direct correlates
 * one central crop and accepts it. Exceptions inside either path are logged, and the caller
 * receives a RegistrationInfo still marked unsuccessful.
 */
using System;
using System.Linq;
using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView.Utilities
{
    public class Registration
    {
        public enum Strategy
        {
            SingleCenter,
            CenterVertical,
            TopHorizontal,
            Direct
        };

        /// <summary>
        /// Result of one registration: the shift, the distance between the two partial estimates
        /// (set only by SingleCenter; Direct leaves it 0), and whether the shift can be used.
        /// </summary>
        public class RegistrationInfo
        {
            public DoublePair Shift { get; set; }
            public double Error { get; set; }
            public bool Successfull { get; set; }

            /// <summary>
            /// These defaults are what a caller gets back when registration fails or throws: zero
            /// shift, zero error, not successful.
            /// </summary>
            public RegistrationInfo()
            {
                Shift = new DoublePair();
                Error = 0;
                Successfull = false;
            }

            public override string ToString()
            {
                // Gives the shift formatted with one decimal followed by the flag and error, for
                // example "(True; 0.4)" after the shift.
                return Shift.ToString("F1") + " (" + Successfull.ToString() + "; " + Error.ToString("F1") + ")";
            }
        }

        public static RegistrationInfo Register(AdornedImage img1, AdornedImage img2, double pixelerror, double filterPixelSize, Strategy strategy)
        {
            // Null images are rejected here, outside the try blocks of the helpers, so this throws
            // to the caller instead of returning an unsuccessful result.
            if ((img1 == null) || (img2 == null))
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
            RegistrationInfo regInfo = new RegistrationInfo();
            try
            {
                float pxSize = (float)filterPixelSize;
                ImgF imgf1 = ImgF.CreateFrom(img1, false);
                ImgF imgf2 = ImgF.CreateFrom(img2, false);

                // The crop side is the shorter image side capped at 1024 and rounded down to a
                // power of two, and sides under 32 become 16. For a 1024x884 image the minimum is
                // 884, which falls below 1024, so the side is 512. A 1024x1024 image keeps 1024
                // because no branch matches.
                int cx = Math.Min(imgf1.Width, imgf1.Height);
                cx = Math.Min(1024, cx);
                if (cx < 32)
                {
                    cx = 16;
                }
                else if (cx < 64)
                {
                    cx = 32;
                }
                else if (cx < 128)
                {
                    cx = 64;
                }
                else if (cx < 256)
                {
                    cx = 128;
                }
                else if (cx < 512)
                {
                    cx = 256;
                }
                else if (cx < 1024)
                {
                    cx = 512;
                }

                // Left Registration  
                ImgF crop11 = imgf1.SubImage(0, imgf1.Height / 2 - cx / 2, cx, cx);
                // Both crops sit at the left edge and are centred vertically. With 884 rows and
                // side 512 they start at row 186, the same window in both images, so the
                // correlation measures only their relative offset.
                ImgF crop12 = imgf2.SubImage(0, imgf2.Height / 2 - cx / 2, cx, cx);
                crop11 = crop11.Blur(pxSize);
                crop12 = crop12.Blur(pxSize);
                var delta1 = ImgF.PhaseCorrelation(crop11, crop12);
                // The reported shift is the negation of what PhaseCorrelation returns for (first
                // crop, second crop). The right-hand part and RegisterDirect negate the same way,
                // so all shifts share one sign convention.
                delta1.X *= -1;
                delta1.Y *= -1;

                // Right Registration  
                ImgF crop21 = imgf1.SubImage(imgf1.Width - cx, imgf1.Height / 2 - cx / 2, cx, cx);
                // The right crop ends at the last column. For a 1024-wide image with side 512 it
                // starts at column 512, so the two crops cover the two halves without overlap.
                ImgF crop22 = imgf2.SubImage(imgf2.Width - cx, imgf2.Height / 2 - cx / 2, cx, cx);
                crop21 = crop21.Blur(pxSize);
                crop22 = crop22.Blur(pxSize);
                var delta2 = ImgF.PhaseCorrelation(crop21, crop22);
                delta2.X *= -1;
                delta2.Y *= -1;

                // Difference and total shift
                double difference = Math.Sqrt((delta1.X - delta2.X) * (delta1.X - delta2.X) + (delta1.Y - delta2.Y) * (delta1.Y - delta2.Y));
                // The Euclidean distance between the left and right estimates is stored even when
                // registration fails. For example, (3,1) and (4,1) give 1.0, and with a pixel
                // error of 2 the shift becomes their mean, (3.5,1).
                regInfo.Error = difference;
                // The comparison is strict: a difference equal to pixelerror is rejected, and a
                // pixelerror of zero or less never succeeds.
                if (difference < pixelerror)
                {
                    regInfo.Shift = new DoublePair((delta1.X + delta2.X) / 2, (delta1.Y + delta2.Y) / 2);
                    regInfo.Successfull = true;
                }
                else
                {
                    Logger.Log(Severity.Warning, "RegisterSingleCenter - Registration ambiguity - left image part ({0:F1},{1:F1}), right image part ({2:F1}, {3:F1}), difference {4:F2}, but tollerating only {5:F2}"
                        , delta1.X, delta1.Y, delta2.X, delta2.Y, difference, pixelerror);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "RegisterSingleCenter - Exception");
            }
            return regInfo;
        }

        private static RegistrationInfo RegisterDirect(AdornedImage img1, AdornedImage img2
            , double filterPixelSize)
        {
            RegistrationInfo regInfo = new RegistrationInfo();
            try
            {
                ImgF imgf1 = ImgF.CreateFrom(img1, false);
                ImgF imgf2 = ImgF.CreateFrom(img2, false);
                float pxSize = (float)filterPixelSize;

                int cx = Math.Min(imgf1.Width, imgf1.Height);
                cx = Math.Min(1024, cx);
                if (cx < 32)
                {
                    cx = 16;
                }
                else if (cx < 64)
                {
                    cx = 32;
                }
                else if (cx < 128)
                {
                    cx = 64;
                }
                else if (cx < 256)
                {
                    cx = 128;
                }
                else if (cx < 512)
                {
                    cx = 256;
                }
                else if (cx < 1024)
                {
                    cx = 512;
                }
                // Direct Registration  

                ImgF crop11 = imgf1.SubImage((imgf1.Width - cx) / 2, (imgf1.Height - cx) / 2, cx, cx);
                // One crop is centred in each image; for 1024x884 with side 512 it starts at
                // (256,186).
                ImgF crop21 = imgf2.SubImage((imgf2.Width - cx) / 2, (imgf2.Height - cx) / 2, cx, cx);

                crop11 = crop11.Blur(pxSize);
                crop21 = crop21.Blur(pxSize);

                var delta1 = ImgF.PhaseCorrelation(crop11, crop21);
                delta1.X *= -1;
                delta1.Y *= -1;
                regInfo.Shift = new DoublePair(delta1.X, delta1.Y);

                // This path has no consistency check, so any correlation that completes without
                // throwing is reported as successful, with Error left at 0.
                regInfo.Successfull = true;
            }
            catch (Exception ex)
            {
                // Only the message is logged here, at error level, whereas RegisterSingleCenter
                // passes the whole exception to LogException.
                Logger.Log(Severity.Error, "RegisterDirect - Exception: " + ex.Message);
            }

            return regInfo;
        }
    }
}

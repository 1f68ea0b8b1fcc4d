/*
 * Estimates the translation between two images by phase correlation on blurred square crops.
 * Register checks the inputs and dispatches on Strategy to one of two private routines; both
 * convert the images to ImgF and share the same power-of-two crop sizing. RegisterSingleCenter
 * correlates a left-edge and a right-edge crop and accepts their mean only when the two estimates
 * agree within pixelerror. RegisterDirect correlates one centred crop and does no agreement check.
 * Neither routine throws on processing errors: it logs the exception and returns a result marked
 * unsuccessful.
 */
using System;
using System.Linq;
using System.Drawing;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Utilities;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_VolumeScope.Utilities
{
    public class Registration
    {
        /// <summary>
        /// Only SingleCenter and Direct are handled by Register; CenterVertical and TopHorizontal
        /// reach the NotImplementedException.
        /// </summary>
        public enum Strategy
        {
            SingleCenter,
            CenterVertical,
            TopHorizontal,
            Direct
        };


        /// <summary>
        /// A new instance is unsuccessful with Error 0, so callers should check Successfull before
        /// using Shift.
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
				return Shift.ToString("F1")+" ("+Successfull.ToString()+"; "+Error.ToString("F1")+")";
            }
		}

        /// <summary>
        /// Calculates 2D registration between two images
        /// </summary>
        public static RegistrationInfo Register(AdornedImage img1, AdornedImage img2, double pixelerror, double filterPixelSize, Strategy strategy)
		{
			if (img1 == null || img2 == null)
				throw new ArgumentNullException("Registration - one of the images is null");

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


        /// <summary>
        /// Calculates 2D registration between two images from one image center part
        /// </summary>
        private static RegistrationInfo RegisterSingleCenter(AdornedImage img1, AdornedImage img2, double pixelerror, double filterPixelSize)
        {
            RegistrationInfo ret = new RegistrationInfo();

            try
            {
				float filterPixels = (float)filterPixelSize;
				ImgF f1 = ImgF.CreateFrom(img1, false);
				ImgF f2 = ImgF.CreateFrom(img2, false);

				// The crop side is the shorter image side capped at 1024, then rounded down to a
				// power of two; for example, 1024x884 gives 884 and then 512, and 40 gives 32.
				// Values of 1024 stay 1024.
				int roiWidth = Math.Min(f1.Width, f1.Height);
				roiWidth = Math.Min(1024, roiWidth);

				//find maximum order
				if (roiWidth < 32)
					roiWidth = 16;
				else
					if (roiWidth < 64)
						roiWidth = 32;
				else
					if (roiWidth < 128)
						roiWidth = 64;
				else
					if (roiWidth < 256)
						roiWidth = 128;
				else
					if (roiWidth < 512)
						roiWidth = 256;
				else
					if (roiWidth < 1024)
						roiWidth = 512;

                // The first crop starts at the left edge and is centred vertically; the crop at
                // the right edge below uses the same row.
                ImgF f01 = f1.SubImage(0, f1.Height / 2 - roiWidth / 2, roiWidth, roiWidth).Blur(filterPixels);
                ImgF f02 = f2.SubImage(0, f2.Height / 2 - roiWidth / 2, roiWidth, roiWidth).Blur(filterPixels);

                PointF corr0 = ImgF.PhaseCorrelation(f01, f02);
                // Both correlation results are negated in the same way, so the error and the mean
                // below compare like with like.
                corr0.X = -corr0.X;
                corr0.Y = -corr0.Y;

                ImgF f11 = f1.SubImage(f1.Width - roiWidth, f1.Height / 2 - roiWidth / 2, roiWidth, roiWidth).Blur(filterPixels);
                ImgF f12 = f2.SubImage(f2.Width - roiWidth, f2.Height / 2 - roiWidth / 2, roiWidth, roiWidth).Blur(filterPixels);

                PointF corr1 = ImgF.PhaseCorrelation(f11, f12);
                corr1.X = -corr1.X;
                corr1.Y = -corr1.Y;

                // The error is the Euclidean distance between the two estimates; for example,
                // (3,1) and (3,4) give 3, which is rejected when pixelerror is 2.
                double error = Math.Sqrt((corr0.X - corr1.X) * (corr0.X - corr1.X) + (corr0.Y - corr1.Y) * (corr0.Y - corr1.Y));

				// Error is recorded even when the registration is rejected, so the caller can see
				// how far apart the two estimates were.
				ret.Error = error;
                if (error < pixelerror)
                {
                    // The accepted shift is the mean of the left and right estimates.
                    ret.Shift = new DoublePair((corr0.X + corr1.X) / 2, (corr0.Y + corr1.Y) / 2);
                    ret.Successfull = true;
                }
                else
                    Logger.Log(Severity.Warning,
						"RegisterSingleCenter - Registration ambiguity - left image part ({0:F1},{1:F1}), right image part ({2:F1}, {3:F1}), difference {4:F2}, but tollerating only {5:F2}",
						corr0.X, corr0.Y, corr1.X, corr1.Y, error, pixelerror);
            }
            catch(Exception ex)
            {
                // Errors are logged instead of rethrown, so the caller gets an unsuccessful
                // result.
                Logger.LogException(ex, "RegisterSingleCenter - Exception");
            }
            return ret;
        }



        /// <summary>
        /// Calculates 2D registration between two images
        /// </summary>
        private static RegistrationInfo RegisterDirect(AdornedImage img1, AdornedImage img2, double filterPixelSize)
        {
            RegistrationInfo ret = new RegistrationInfo();

            try
            {
				ImgF f1 = ImgF.CreateFrom(img1, false);
				ImgF f2 = ImgF.CreateFrom(img2, false);
                float filterPixels = (float)filterPixelSize;

				int roiWidth = Math.Min(f1.Width, f1.Height);
				roiWidth = Math.Min(1024, roiWidth);

				//find maximum order
				if (roiWidth < 32)
					roiWidth = 16;
				else if (roiWidth < 64)
						roiWidth = 32;
				else	if (roiWidth < 128)
						roiWidth = 64;
				else	if (roiWidth < 256)
						roiWidth = 128;
				else	if (roiWidth < 512)
						roiWidth = 256;
				else	if (roiWidth < 1024)
						roiWidth = 512;


				// The crop is centred on both axes; for example, with 1024x884 and a 512 crop it
				// starts at (256, 186).
				ImgF f11 = f1.SubImage((f1.Width - roiWidth) / 2, (f1.Height - roiWidth) / 2, roiWidth, roiWidth).Blur(filterPixels);
                ImgF f12 = f2.SubImage((f2.Width - roiWidth) / 2, (f2.Height - roiWidth) / 2, roiWidth, roiWidth).Blur(filterPixels);

                PointF corr = ImgF.PhaseCorrelation(f11, f12);
                corr.X = -corr.X;
                corr.Y = -corr.Y;

				ret.Shift = new DoublePair((double)corr.X, (double)corr.Y);
                // There is no second estimate to compare against, so success here only means that
                // no exception occurred.
                ret.Successfull = true;
            }
            catch (Exception ex)
            {
                Logger.Log(Severity.Error, "RegisterDirect - Exception: " + ex.Message);
            }
            return ret;
        }
    }
}

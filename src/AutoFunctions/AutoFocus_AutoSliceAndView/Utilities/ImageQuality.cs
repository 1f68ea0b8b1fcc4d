using System;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.Utilities
{
    /// <summary>
    /// Defines methods used for finding the image quality, or sharpness of the
    /// given image
    /// </summary>
    public static class ImageQuality
    {
        /// <summary>
        /// Defines available criteria types
        /// </summary>
        public enum SharpnessCriteriaType
        {
            /// <summary>
            /// L1 norm (XY)
            /// </summary>
            L1NormXY,

            /// <summary>
            /// Horizontal L1 norm
            /// </summary>
            L1NormHorizontal,

            /// <summary>
            /// Vertical L1 norm
            /// </summary>
            L1NormVertical,

            /// <summary>
            /// Image variance
            /// </summary>
            Variance
        }

        /// <summary>
        /// Calculates the sharpness criteria.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="sharpnessCriteriaType">Type of the sharpness criteria.</param>
        /// <param name="stepX">Sampling step in x direction.</param>
        /// <param name="stepY">Sampling step in y direction.</param>
        /// <returns>Sharpness criteria value.</returns>
        /// <exception cref="System.ArgumentException">Given sharpness criteria type is not supported.</exception>
        public static double SharpnessCriteria(AdornedImage image,
                                                SharpnessCriteriaType sharpnessCriteriaType,
                                                int stepX,
                                                int stepY)
        {
            //if the bit depth is not 8, convert it to 8
            RawImage conImage;
            // This tracks ownership. Only an image created here by Recode is disposed in the
            // finally block; the caller's image never is.
            bool converted = false;
            if (image.Image.Descriptor.Bits != 8)
            {
                using (RIPL ripl = new RIPL())
                {
                    // The recoded image is used after the RIPL instance has been disposed.
                    conImage = ripl.Conversions.Recode(image.Image, 8, RawImage.Encoding.Unsigned);
                    converted = true;
                }
            }
            else conImage = image.Image;

            try
            {
                switch (sharpnessCriteriaType)
                {
                    case SharpnessCriteriaType.L1NormXY:
                        // Only L1NormXY and Variance use stepX/stepY. The horizontal and vertical
                        // measures ignore them.
                        return Sharpness_L1NormXY(conImage, stepX, stepY);
                    case SharpnessCriteriaType.L1NormHorizontal:
                        return Sharpness_HorizontalL1Norm(conImage);
                    case SharpnessCriteriaType.L1NormVertical:
                        return Sharpness_VerticalL1Norm(conImage);
                    case SharpnessCriteriaType.Variance:
                        return Sharpness_ImageVariance(conImage, stepX, stepY);
                    default:
                        // This is thrown inside the try, so a converted image is still released.
                        throw new ArgumentException("Given sharpness criteria type is not supported.");
                }
            }
            finally
            {
                //release the converted image
                if (converted) conImage.Dispose();
            }
        }

        /// <summary>
        /// Computes the L1 norm using the finite difference operator along the x-axis
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>
        /// The normalized sum of the finite differences along the x direction.
        /// </returns>
        unsafe private static double Sharpness_HorizontalL1Norm(RawImage image)
        {
            //make sure the bit depth is eight
            if (image.Descriptor.Bits != 8) return 0.0;

            using (var read = image.GetReadAccess<byte>())
            {
                byte* ptr = (byte*)read.Ptr(0).ToPointer();
                int imWidth = image.Descriptor.Width;

                // This is the mean absolute difference between horizontal neighbours. The count is
                // height * (width - 1), so a 1024-wide, 884-high image gives 884 * 1023 pairs. An
                // image with width 1 gives 0/0, which is NaN.
                double sum = 0;
                ulong count = 0;
                for (int j = 0; j < image.Descriptor.Height; j++)
                {
                    for (int i = 1; i < imWidth; ++i)
                    {
                        double curSum = Math.Abs(ptr[i - 1] - ptr[i]);
                        sum += curSum;
                        count++;
                    }
                    // Rows are stepped by imWidth, which assumes no padding between rows.
                    ptr += imWidth;
                }
                return sum / count;
            }
        }

        /// <summary>
        /// Computes the L1 norm using the finite difference operation  along the y-axis
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>
        /// The normalized sum of the finite differences along the y direction.
        /// </returns>
        unsafe private static double Sharpness_VerticalL1Norm(RawImage image)
        {
            //make sure the bit depth is eight
            if (image.Descriptor.Bits != 8) return 0.0;

            using (var read = image.GetReadAccess<byte>())
            {
                byte* ptr = (byte*)read.Ptr(0).ToPointer();
                int imWidth = image.Descriptor.Width;

                double sum = 0;
                ulong count = 0;
                for (int j = 1; j < image.Descriptor.Height; j++)
                {
                    // The pointer is advanced before the inner loop, so ptr[i - imWidth] is the
                    // row above. Starting j at 1 keeps that row inside the image.
                    ptr += imWidth;
                    for (int i = 0; i < imWidth; ++i)
                    {
                        double curSum = Math.Abs(ptr[i - imWidth] - ptr[i]);
                        sum += curSum;
                        count++;
                    }
                }
                return sum / count;
            }
        }

        /// <summary>
        /// Computes the L1 norm using the finite difference operator.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="stepX">sampling step in X direction</param>
        /// <param name="stepY">sampling step in Y direction</param>
        /// <returns>The normalized sum of the finite differences for both the x and y directions.</returns>
        unsafe private static double Sharpness_L1NormXY(RawImage image, int stepX, int stepY)
        {
            //make sure the bit depth is eight
            if (image.Descriptor.Bits != 8) return 0.0;

            double sum = 0;
            ulong count = 0;
            using (var read = image.GetReadAccess<byte>())
            {
                byte* ptr = (byte*)read.Ptr(0).ToPointer();
                int imWidth = image.Descriptor.Width;

                // Each pixel is compared with the pixel stepX to the left and the pixel stepY rows
                // above. The loops start at stepX and stepY so both stay inside the image, and
                // still advance by 1. With stepX = 2, pixel x is compared with x - 2.
                int stepDiff = stepY * imWidth;
                for (int y = stepY; y < image.Descriptor.Height; y++)
                {
                    for (int x = stepX; x < imWidth; ++x)
                    {
                        byte* offPtr = ptr + y * imWidth + x;

                        double xNorm = Math.Abs(*offPtr - *(offPtr - stepX));
                        double yNorm = Math.Abs(*offPtr - *(offPtr - stepDiff));

                        sum += (xNorm + yNorm);
                        count++;
                    }
                }
            }
            return sum / count;
        }

        /// <summary>
        /// Computes the variance of the entire image
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="stepx">The stepx.</param>
        /// <param name="stepy">The stepy.</param>
        /// <returns>The variance of the image</returns>
        unsafe private static double Sharpness_ImageVariance(RawImage image, int stepx, int stepy)
        {
            //make sure the bit depth is eight
            if (image.Descriptor.Bits != 8) return 0.0;

            // Sum and sum of squares give (sumSq - sum²/n) / (n - 1), the sample variance. For
            // pixels 0 and 2: sum 2, sumSq 4, n 2, so 4 - 1 * 2 = 2.
            double sum = 0;
            double sumSq = 0;
            int count = 0;
            using (var read = image.GetReadAccess<byte>())
            {
                byte* ptr = (byte*)read.Ptr(0).ToPointer();
                int imWidth = image.Descriptor.Width;

                // The first stepx columns of each visited row are left out of the statistics.
                for (int y = stepy; y < image.Descriptor.Height; y++)
                {

                    byte* rowPtr = ptr + y * imWidth;
                    for (int x = stepx; x < imWidth; ++x)
                    {
                        double curSum = rowPtr[x];

                        sum += curSum;
                        sumSq += curSum * curSum;

                        count++;
                    }
                }
            }
            //now calculate an estimate for the variance
            return sumSq / (count - 1) - ((sum / count) * (sum / (count - 1)));
        }
    }
}

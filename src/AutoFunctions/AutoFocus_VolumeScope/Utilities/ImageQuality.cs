/*
 * Scores the sharpness of an image as one number: the L1 norms sum absolute differences between
 * neighbouring pixels, and the variance measures how widely intensities spread. Both public
 * SharpnessCriteria overloads bring the image to 8-bit unsigned pixels, run one private metric
 * chosen by the enum, and dispose any recoded copy afterwards. The metrics walk the pixel buffer
 * through a pointer and move down one row by adding the width, so they treat each row as exactly
 * width bytes long. Each metric returns 0 for non-8-bit input, which the public paths never pass
 * after recoding.
 */
using System;
using Fei.Imaging;
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities
{
    public static class ImageQuality
    {
        /// <summary>
        /// Larger values mean a sharper image for every criterion, so a focus search can compare
        /// scores taken at different working distances.
        /// </summary>
        public enum SharpnessCriteriaType
        {
            L1NormXY,
            L1NormHorizontal,
            L1NormVertical,
            Variance
        }

        /// <summary>
        /// Get value of sharpness of given image.
        /// </summary>
        /// <param name="image">Image.</param>
        /// <param name="sharpnessCriteriaType">Sharpness criteria type.</param>
        /// <returns>Criteria value indicating the sharpness of the image.</returns>
        public static double SharpnessCriteria(AdornedImage image, SharpnessCriteriaType sharpnessCriteriaType)
        {
            // Steps of one compare each pixel with its immediate left and upper neighbours.
            int xstep=1;
            int ystep=1;
            RawImage rawImage;
            bool disposeImage=false;
            // Only an image produced by Recode is flagged for disposal; the caller's image is
            // never disposed here.
            if (image.Image.Descriptor.Bits != 8)
            {
                // The RIPL instance is disposed right after recoding, while the recoded rawImage
                // stays alive until the finally block.
                using (RIPL ripl = new RIPL())
                {
                    rawImage = ripl.Conversions.Recode(image.Image, 8, RawImage.Encoding.Unsigned);
                    disposeImage = true;
                }
            }
            else
            {
                rawImage = image.Image;
            }

            //calculate criteria
            try
            {
                switch (sharpnessCriteriaType)
                {
                    case SharpnessCriteriaType.L1NormXY:
                           
                         return Sharpness_L1NormXY(rawImage, xstep, ystep);
                    case SharpnessCriteriaType.L1NormHorizontal:
                        return Sharpness_HorizontalL1Norm(rawImage);
                    case SharpnessCriteriaType.L1NormVertical:
                        return Sharpness_VerticalL1Norm(rawImage);
                    case SharpnessCriteriaType.Variance:
                        return Sharpness_ImageVariance(rawImage, xstep, ystep);
                    default:
                        throw new ArgumentException("Given sharpness criteria type is not supported.");
                }
            }
            finally
            {
                if (disposeImage)
                {
                    rawImage.Dispose();
                }
            }
        }

        /// <summary>
        /// Same flow as the other overload, but the caller chooses the neighbour distances; only
        /// L1NormXY and Variance use them, and the horizontal and vertical norms always use a
        /// distance of one.
        /// </summary>
        public static double SharpnessCriteria(AdornedImage image, SharpnessCriteriaType sharpnessCriteriaType, int stepx, int stepy)
        {
            RawImage rawImage;
            bool disposeImage = false;
            if (image.Image.Descriptor.Bits!=8)
            {
                using (RIPL ripl = new RIPL())
                {
                    rawImage = ripl.Conversions.Recode(image.Image, 8, RawImage.Encoding.Unsigned);
                    disposeImage = true;
                }
            }
            else
            {
                rawImage = image.Image;
            }

            //calculate criteria
            try
            {
                switch (sharpnessCriteriaType)
                {
                    case SharpnessCriteriaType.L1NormXY:
                        return Sharpness_L1NormXY(rawImage, stepx, stepy);
                    case SharpnessCriteriaType.L1NormHorizontal:
                        return Sharpness_HorizontalL1Norm(rawImage);
                    case SharpnessCriteriaType.L1NormVertical:
                        return Sharpness_VerticalL1Norm(rawImage);
                    case SharpnessCriteriaType.Variance:
                        return Sharpness_ImageVariance(rawImage, stepx, stepy);
                    default:
                        throw new ArgumentException("Given sharpness criteria type is not supported.");
                }
            }
            finally
            {
                if (disposeImage)
                {
                    rawImage.Dispose();
                }
            }
        }



        /// <summary>
        /// Adds the absolute difference of each pair of horizontally adjacent pixels in every row,
        /// so a W by H image contributes H*(W-1) terms.
        /// </summary>
        unsafe static double Sharpness_HorizontalL1Norm(RawImage image)
        {
            if (image.Descriptor.Bits != 8) return 0.0;
            using (RawImage.ReadAccessor<byte> imgAccessor = image.GetReadAccess<byte>())
            {
                unsafe
                {
                    byte* ptr = (byte*)imgAccessor.Ptr().ToPointer();
                    int width = image.Descriptor.Width;
                    double retval = 0;
                    for (int row = 0; row < image.Descriptor.Height; row++)
                    {
                        for (int col = 1; col < width; col++)
                        {
                            double value = Math.Abs(ptr[col - 1] - ptr[col]);
                            retval += value;
                        }
                        // Moves to the start of the next row, treating the row stride as the
                        // width.
                        ptr += width;
                    }
                    return retval;
                }
            }
        }

        unsafe static double Sharpness_VerticalL1Norm(RawImage image)
        {
            if (image.Descriptor.Bits != 8) return 0.0;
            using (RawImage.ReadAccessor<byte> imgAccessor = image.GetReadAccess<byte>())
            {
                unsafe
                {
                    byte* ptr = (byte*)imgAccessor.Ptr().ToPointer();
                    int width = image.Descriptor.Width;
                    double retval = 0.0;
                    for (int row = 1; row < image.Descriptor.Height; row++)
                    {
                        // The pointer is advanced before the inner loop, so ptr points at the
                        // current row and ptr[col - width] is the pixel directly above.
                        ptr += width;
                        for (int col = 1; col < width; col++)
                        {
                            double value = Math.Abs(ptr[col - width] - ptr[col]);
                            retval += value;
                        }
                    }
                    return retval;
                }
            }
        }

        /// <summary>
        /// For each pixel at or beyond (stepx, stepy) adds the absolute difference to the pixel
        /// stepx columns left and the pixel stepy rows up.
        /// </summary>
        unsafe static double Sharpness_L1NormXY(RawImage image, Int32 stepx, Int32 stepy)
        {
            if (image.Descriptor.Bits != 8) return 0.0;
            double retval = 0;
            using (RawImage.ReadAccessor<byte> imgAccessor = image.GetReadAccess<byte>())
            {
                unsafe
                {
                    byte* ptr = (byte*)imgAccessor.Ptr().ToPointer();
                    int width = image.Descriptor.Width;
                    int stepYW=stepy*width;
                    // Starts at row stepy - 1 so that the increment at the top of the loop lands
                    // on row stepy; with stepy = 1 the first pass reads row 1 and compares it with
                    // row 0.
                    ptr += (stepy - 1) * width;
                    for (int row = stepy; row < image.Descriptor.Height; row++)
                    {
                        ptr += width;
                        for (int col = stepx; col < width; col++)
                        {
                            double valueX = Math.Abs(ptr[col - stepx] - ptr[col]);
                            double valueY = Math.Abs(ptr[col - stepYW  ] - ptr[col]);
                            retval += valueX + valueY;
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Covers the same pixels as L1NormXY, from (stepx, stepy) onward, accumulating the sum and
        /// the sum of squares in a single pass.
        /// </summary>
        unsafe static double Sharpness_ImageVariance(RawImage image, int stepx, int stepy)
        {
            if (image.Descriptor.Bits != 8) return 0.0;
            double sum = 0.0;
            double sum2 = 0.0;
            int count = 0;
            using (RawImage.ReadAccessor<byte> imgAccessor = image.GetReadAccess<byte>())
            {
                unsafe
                {
                    byte* ptr = (byte*)imgAccessor.Ptr().ToPointer();
                    int width = image.Descriptor.Width;
                    ptr += (stepy - 1) * width;
                    for (int row = stepy; row < image.Descriptor.Height; row++)
                    {
                        ptr+=width;
                        for (int col = stepx; col < width; col++)
                        {
                            double value = ptr[col];
                            sum += value;
                            sum2 += value * value;
                            count++;
                        }
                    }
                }
            }
            // Equals (sum2 - sum*sum/count) / (count - 1), the sample variance; for pixels 1 and
            // 3, sum = 4, sum2 = 10 and count = 2, giving 10 - 2 * 4 = 2.
            return sum2 / (count - 1) - (sum / count) * (sum / (count - 1));
        }
    }
}

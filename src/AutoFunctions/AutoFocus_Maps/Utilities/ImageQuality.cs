namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Utilities
{
    using Fei.Imaging;
    using System;

    /// <summary>
    /// Sharpness scores for focus search, where a larger value means sharper. Every score is
    /// computed on 8-bit data.
    /// </summary>
    public static class ImageQuality
    {
        /// <summary>
        /// Sharpness calculations based on image quality. Integral L1 norm of the second derivative
        /// </summary>
        /// <param name="image">input image</param>
        /// <returns>value defining sharpness (higher model value-better sharpness)[-]</returns>
        public static double SharpnessCriteria(AdornedImage image, SharpnessCriteriaType sharpnessCriteriaType)
        {
            RawImage bit8image;
            bool dispose = false;
            // Other depths are recoded to an 8-bit unsigned copy. Only that copy is disposed in
            // finally, never the caller's image.
            if (image.Image.Descriptor.Bits != 8)
            {
                using (RIPL ripl = new RIPL())
                {
                    bit8image = ripl.Conversions.Recode(image.Image, 8, RawImage.Encoding.Unsigned);
                    dispose = true;
                }
            }
            else
            {
                bit8image = image.Image;
            }

            try
            {
                switch (sharpnessCriteriaType)
                {
                    case SharpnessCriteriaType.L1NormXY:
                        // Steps of 1 compare each pixel with its direct neighbours.
                        return Sharpness_L1NormXY(bit8image, 1, 1);
                    case SharpnessCriteriaType.L1NormHorizontal:
                        return Sharpness_HorizontalL1Norm(bit8image);
                    case SharpnessCriteriaType.L1NormVertical:
                        return Sharpness_VerticalL1Norm(bit8image);
                    case SharpnessCriteriaType.Variance:
                        return Sharpness_ImageVariance(bit8image, 1, 1);
                    default:
                        throw new ArgumentException("Given sharpness criteria type is not supported.");
                }
            }
            finally
            {
                if (dispose)
                {
                    bit8image.Dispose();
                }
            }
        }
        /// <summary>
        /// Samples image for sharpness to relax computational requirements.
        /// Sharpness calculations based on image quality. Integral L1 norm of the second derivative
        /// </summary>
        /// <param name="image">input image</param>
        /// <param name="stepx">step size in x to be used during sampling of image for sharpness calculation</param>
        /// <param name="stepy">step size in y to be used during sampling of image for sharpness calculation</param>
        /// <returns>value defining sharpness (higher moodel value-better sharpness)[-]</returns>
        public static double SharpnessCriteria(AdornedImage image, SharpnessCriteriaType sharpnessCriteriaType, int stepx, int stepy)
        {
            RawImage bit8image;
            bool dispose = false;
            if (image.Image.Descriptor.Bits != 8)
            {
                using (RIPL ripl = new RIPL())
                {
                    bit8image = ripl.Conversions.Recode(image.Image, 8, RawImage.Encoding.Unsigned);
                    dispose = true;
                }
            }
            else
            {
                bit8image = image.Image;
            }

            try
            {
                switch (sharpnessCriteriaType)
                {
                    case SharpnessCriteriaType.L1NormXY:
                        return Sharpness_L1NormXY(bit8image, stepx, stepy);
                    case SharpnessCriteriaType.L1NormHorizontal:
                        // The horizontal and vertical norms ignore stepx and stepy.
                        return Sharpness_HorizontalL1Norm(bit8image);
                    case SharpnessCriteriaType.L1NormVertical:
                        return Sharpness_VerticalL1Norm(bit8image);
                    case SharpnessCriteriaType.Variance:
                        return Sharpness_ImageVariance(bit8image, stepx, stepy);
                    default:
                        throw new ArgumentException("Given sharpness criteria type is not supported.");
                }
            }
            finally
            {
                if (dispose)
                {
                    bit8image.Dispose();
                }
            }
        }

        /// <summary>
        /// Calculates horizontal integral L1 norm of image. Only 8bit images are supported at the moment.
        /// </summary>
        /// <param name="image">input image - only 8 bit images are supported at the moment</param>
        /// <returns>horizontal integral L1 norm</returns>
        unsafe private static double Sharpness_HorizontalL1Norm(RawImage image)
        {
            // The callers always recode to 8 bits first. This guard returns 0 rather than reading
            // pixels of the wrong size.
            if (image.Descriptor.Bits != 8)
            {
                return 0;
            }

            using (RawImage.ReadAccessor<Byte> rA = image.GetReadAccess<Byte>())
            {
                Byte* pointer = (Byte*)rA.Ptr(0).ToPointer();

                // Each row is compared independently. For a row 10, 20, 15 the sum is |10 - 20| +
                // |20 - 15| = 15.
                int withd = image.Descriptor.Width;
                double sum = 0;

                for (int y = 0; y < image.Descriptor.Height; y++)
                {
                    for (int x = 1; x < withd; x++)
                    {
                        // Subtracting bytes yields an int, so negative differences do not wrap
                        // before Math.Abs.
                        double Newdata = Math.Abs(*(pointer + x - 1) - *(pointer + x));
                        sum += Newdata;
                    }
                    pointer += withd;
                }
                return sum;
            }
        }

        /// <summary>
        /// Calculates vertical integral L1 norm of image. Only 8bit images are supported at the moment.
        /// </summary>
        /// <param name="image">input image - only 8 bit images are supported at the moment</param>
        /// <returns>vertical integral L1 norm</returns>
        unsafe private static double Sharpness_VerticalL1Norm(RawImage image)
        {
            if (image.Descriptor.Bits != 8)
            {
                return 0;
            }

            using (RawImage.ReadAccessor<Byte> rA = image.GetReadAccess<Byte>())
            {
                Byte* pointer = (Byte*)rA.Ptr(0).ToPointer();

                int withd = image.Descriptor.Width;
                double sum = 0;

                for (int y = 1; y < image.Descriptor.Height; y++)
                {
                    // Starts at the second row so each pixel has a row above it to compare with.
                    pointer += withd;

                    for (int x = 0; x < withd; x++)
                    {
                        double Newdata = Math.Abs(*(pointer + x - withd) - *(pointer + x));
                        sum += Newdata;
                    }
                }

                return sum;
            }
        }
        /// <summary>
        /// Calculates integral L1 norm of image. Only 8bit images are supported at the moment.
        /// </summary>
        /// <param name="image">>input image - only 8 bit images are supported at the moment</param>
        /// <param name="stepx">step in x - we don't need to use all pixels for criteria calculation</param>
        /// <param name="stepy">step in y - we don't need to use all pixels for criteria calculation</param>
        /// <returns>integral L1 norm</returns>
        unsafe private static double Sharpness_L1NormXY(RawImage image, int stepx, int stepy)
        {
            if (image.Descriptor.Bits != 8)
            {
                return 0;
            }

            double sum = 0;

            using (RawImage.ReadAccessor<Byte> rA = image.GetReadAccess<Byte>())
            {
                Byte* pointer = (Byte*)rA.Ptr(0).ToPointer();

                int withd = image.Descriptor.Width;

                int wstepy = (stepy * withd);
                // The pointer starts at row stepy - 1 and advances before each row, so inside the
                // loop it points at row y.
                pointer += (stepy - 1) * withd;

                // Every row and column from stepy and stepx onward is visited. The steps only set
                // how far away the compared pixels are: with both at 2, pixel (5,4) is compared
                // with (3,4) and (5,2).
                for (int y = stepy; y < image.Descriptor.Height; y++)
                {
                    pointer += withd;

                    for (int x = stepx; x < withd; x++)
                    {
                        double Newdatax = Math.Abs(*(pointer + x - stepx) - *(pointer + x));
                        double Newdatay = Math.Abs(*(pointer + x - wstepy) - *(pointer + x));
                        sum += (Newdatax + Newdatay);
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Calculates integral L2 norm of image. Only 8bit images are supported at the moment.
        /// </summary>
        /// <param name="image">input image - only 8 bit images are supported at the moment</param>
        /// <param name="stepx">step in x - we don't need to use all pixels for criteria calculation</param>
        /// <param name="stepy">step in y - we don't need to use all pixels for criteria calculation</param>
        /// <returns>integral L2 norm</returns>
        unsafe private static double Sharpness_ImageVariance(RawImage image, int stepx, int stepy)
        {
            if (image.Descriptor.Bits != 8)
            {
                return 0;
            }

            double sum = 0;
            double sqsum = 0;
            int count = 0;
            using (RawImage.ReadAccessor<Byte> rA = image.GetReadAccess<Byte>())
            {
                Byte* pointer = (Byte*)rA.Ptr(0).ToPointer();

                int withd = image.Descriptor.Width;
                pointer += (stepy - 1) * withd;

                for (int y = stepy; y < image.Descriptor.Height; y++)
                {
                    pointer += withd;

                    for (int x = stepx; x < withd; x++)
                    {
                        double Newdatax = (*(pointer + x));
                        sum += Newdatax;
                        sqsum += Newdatax * Newdatax;
                        count++;
                    }
                }
            }

            // This is sample variance, sqsum / (n - 1) - sum² / (n(n - 1)). For pixels 1, 2 and 3:
            // 14 / 2 - 6 / 3 * 6 / 2 = 1.
            return (sqsum / (count - 1) - sum / (count) * (sum / (count - 1)));
        }

        /// <summary>
        /// Type of sharpness criteria
        /// </summary>
        public enum SharpnessCriteriaType
        {
            L1NormXY,
            L1NormHorizontal,
            L1NormVertical,
            Variance
        }
    }
}

using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Infrastructure.Structures;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.Utilities
{
    /// <summary>
    /// Wraps Bilateral.BilateralImpl for AdornedImage inputs and chooses the accessor type from the
    /// image's bit depth.
    /// </summary>
    public static class Noising
    {

        /// <summary>
        /// Bilaterals the smoothing of the image.
        /// </summary>
        /// <param name="image">The image to be smoothed.</param>
        /// <param name="inPlace">The smoothed image.</param>
        /// <param name="radius">The radius.</param>
        /// <param name="grayDistance">The gray distance.</param>
        /// <param name="strength">The strength.</param>
        /// <param name="weightCountThreshold">The weight count threshold.</param>
        /// <param name="weightThreshold">The weight threshold.</param>
        /// <returns>Smoothed image.</returns>
        /// <exception cref="System.ArgumentException">
        /// Unsupported bit depth '{0}' in method {1}.
        /// </exception>
        public static AdornedImage Bilateral(AdornedImage image,
                                            AdornedImage inPlace,
                                            int radius,
                                            double grayDistance,
                                            double strength,
                                            double weightCountThreshold,
                                            double weightThreshold)
        {
            // With a null inPlace, a copy of the image becomes the destination. Otherwise the
            // caller's image is overwritten. BilateralImpl uses the source descriptor for both
            // buffers, so inPlace must match the image's size and bit depth.
            if (inPlace == null) inPlace = Conversions.Copy(image);

            int bitsPerSample = image.Image.Descriptor.Bits;
            // TypeConvertor.GetGrays2 receives bytes per sample, 1 for 8-bit and 2 for 16-bit. The
            // result is passed on as sigmaBrigthness.
            grayDistance = TypeConvertor.GetGrays2(grayDistance, (bitsPerSample / 8));

            switch (bitsPerSample)
            {
                case 8:
                    return BilateralInternal<byte>(image, inPlace, radius, grayDistance, strength, weightCountThreshold, weightThreshold);

                case 16:
                    return BilateralInternal<ushort>(image, inPlace, radius, grayDistance, strength, weightCountThreshold, weightThreshold);
            }

            // For any other depth this throws, and a copy created above is not returned.
            throw new System.ArgumentException(
                string.Format("Unsupported bit depth '{0}' in method {1}.", bitsPerSample, "Bilateral"));
        }

        /// <summary>
        /// Bilaterals the internal smoothning.
        /// </summary>
        /// <typeparam name="T">Type of data stored in <paramref name="image"/>.</typeparam>
        /// <param name="image">The specified image.</param>
        /// <param name="inPlace">The smoothed image.</param>
        /// <param name="radius">The radius.</param>
        /// <param name="grayDistance">The gray distance.</param>
        /// <param name="strength">The strength.</param>
        /// <param name="weightCountThreshold">The weight count threshold.</param>
        /// <param name="weightThreshold">The weight threshold.</param>
        /// <returns>Smoothed image.</returns>
        private static AdornedImage BilateralInternal<T>(AdornedImage image,
                                                        AdornedImage inPlace,
                                                        int radius,
                                                        double grayDistance,
                                                        double strength,
                                                        double weightCountThreshold,
                                                        double weightThreshold)
        {
            //copy
            using (RawImage.ReadAccessor<T> src = image.Image.GetReadAccess<T>())
            using (RawImage.WriteAccessor<T> dst = inPlace.Image.GetWriteAccess<T>())
                AutoFocus_AutoSliceAndView.Utilities.Bilateral.BilateralImpl(
                                        src.Ptr(0),
                                        dst.Ptr(0),
                                        image.Image.Descriptor,
                                        (float)strength,
                                        radius,
                                        (float)grayDistance,
                                        (float)weightCountThreshold,
                                        (float)weightThreshold);

            // The returned object is the same one passed in, or the copy created above; no further
            // image is allocated.
            return inPlace;
        }
    }
}

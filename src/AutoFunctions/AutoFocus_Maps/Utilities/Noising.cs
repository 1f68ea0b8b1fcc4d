namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Utilities
{
    using AutoFunctionLibrarySem.Infrastructure.Logging;
    using AutoFunctionLibrarySem.Infrastructure.Utilities;
    using Fei.Imaging;
    using System;

    public static class Noising
    {
        /// <summary>
        /// Impentation of bilateral filter. It is a not optimalized implementation (it repeatedly calculates the same).
        /// </summary>
        /// <param name="image">input adorned image 8 a 16 bit monochromatic</param>
        /// <param name="inPlace">output image - if null a copy of the source image is used for the output</param>
        /// <param name="radius">kernel size in pixels</param>
        /// <param name="grayDistance">brightness sensitivity</param> 
        /// <param name="strength">strength of image sharpening (0-1)</param>
        /// <param name="weightCountThreshold">weight count</param>
        /// <param name="weightThreshold">threshold deciding to which weight counting incrementation</param>
        public static AdornedImage Bilateral(AdornedImage image, AdornedImage inPlace, Int32 radius, double grayDistance, double strength, double weightCountThreshold, double weightThreshold)
        {
            // Without inPlace the result goes to a copy, and the source image is left unchanged.
            if (inPlace == null)
            {
                inPlace = image.Copy();
            }
            // Rescales grayDistance using half the bit depth (4 for 8-bit, 8 for 16-bit) before it
            // is used as the brightness sigma.
            grayDistance = grayDistance.GetGrays2(image.Image.Descriptor.Bits / 2);
            using (RawImage.ReadAccessor<byte> srcAccess = image.Image.GetReadAccess<byte>())
            using (RawImage.WriteAccessor<byte> dstAccess = inPlace.Image.GetWriteAccess<byte>())
            {
                // The source descriptor is used for both buffers, so inPlace must match image in
                // size and bit depth.
                Utilities.Bilateral.BilateralImpl(srcAccess.Ptr(0), dstAccess.Ptr(0), image.Image.Descriptor, (float)strength, radius, (float)grayDistance, (float)weightCountThreshold, (float)weightThreshold);
                return inPlace;
            }
        }
    }
}

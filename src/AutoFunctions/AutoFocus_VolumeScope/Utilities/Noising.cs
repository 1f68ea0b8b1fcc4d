using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Utilities;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities
{
    /// <summary>
    /// Wrappers that run the filters on AdornedImage objects.
    /// </summary>
    public static class Noising
    {
        #region Bilateral

        /// <summary>
        /// Filters input image using bilateral filter. This is edge-preserving filter.
        /// </summary>
        /// <param name="image">Image to be processed.</param>
        /// <param name="inPlace">Image to which the output of the filter is written. This image must not be
        /// the same as given input image (<paramref name="image"/>). If null, a copy of the input image is created.</param>
        /// <param name="radius">Stencil size. If the image has huge impulsive noise or a lot of structures (e.g. wide-size-defects &#8805; 40pel), recommended value is 2 or 3. The kernel is circular-shaped. If you know, how exactly big are defects, you may apply the recommended values regarding the defect size. The proven values for circle diameter / kernel width are 3/5, 5/7, 7/9, 9/11, but for right diameters is the same as for kernel width (see figure below).</param>
        /// <param name="grayDistance">Bilateral weight function parameter. The values near 20 treats relatively-low contrast structures by the bilateral algorithm. It is rather recommended to rearrange modulation transfer function higher, than to increase SigmaBrightness value. Impulse level / noise is a good benchmark for determine this value. The lowest impulsive level of image noisy should be correspond to SigmaBrightness approximately between 40 and 60.</param>
        /// <param name="strength">Strength of the filter. Values from interval [0.0; 1.0) lead to the blur filter, the higher strength, the higher blurring. If zero, no effect. Value 1.0 causes non-sense artifacts come. Negative values behaves like sharpening filter. If the image is flat enough, value of -1 produces sharpening equal to Laplace filter. Value -99.0 computes the local contrast – an image having average brightness 128 with local tonal changes.</param>
        /// <param name="weightCountThreshold">Minimum value of weight count. The fewer neighbors are accepted, the stronger filtering will be performed. It is aimed to avoid too diffuse image parameters in structure-small areas.</param>
        /// <param name="weightThreshold">Minimum value of weight of the neighbors</param>
        /// <returns>Filtered image.</returns>
        public static AdornedImage Bilateral(AdornedImage image, AdornedImage inPlace, int radius, double grayDistance,
            double strength, double weightCountThreshold, double weightThreshold)
        {
            // Without a target, the result goes into a fresh copy of the input, so the input is
            // not modified.
            if (inPlace == null)
            {
                inPlace = Conversions.Copy(image);
            }
            // Scale the grey distance by the image depth; Bits/2 passes 4 for 8-bit and 8 for
            // 16-bit images.
            grayDistance = TypeConvertor.GetGrays2(grayDistance, image.Image.Descriptor.Bits/2);

            // Both buffers are opened as byte accessors even for 16-bit data; BilateralImpl picks
            // the element width from the descriptor bits.
            using (RawImage.ReadAccessor<byte> nsAccessor = image.Image.GetReadAccess<byte>())
            using (RawImage.WriteAccessor<byte> nnAccessor = inPlace.Image.GetWriteAccess<byte>())
            {
                // The input's descriptor drives both buffers, so inPlace must have the same width,
                // height and depth as image.
                Utilities.Bilateral.BilateralImpl(nsAccessor.Ptr(), nnAccessor.Ptr(),image.Image.Descriptor, (float)strength, radius, (float)grayDistance,(float)weightCountThreshold,(float)weightThreshold);
            }
            return inPlace;
        }
        #endregion

    }
}

/*
 * Extension methods that duplicate an AdornedImage, either a rectangular region through RIPL or
 * the whole image through Clone, pairing the new pixels with the source's Context, Metadata and
 * ContextAsString.
 */
using Fei.Imaging;
using System.Drawing;

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    /// <summary>
    /// A collection of image conversion methods.
    /// </summary>
    public static class Conversions
    {
        public static AdornedImage Copy(this AdornedImage image, Rectangle rect)
        {
            RawImage copy;
            // The RIPL instance lives only for this one copy and is disposed before the result is
            // wrapped.
            using (var ripl = new RIPL())
            {
                copy = ripl.Conversions.Copy(image.Image, rect);
            }
            return new AdornedImage(copy, image.Context, image.Metadata, image.ContextAsString);
        }

        public static AdornedImage Copy(this AdornedImage image)
        {
            return new AdornedImage(image.Image.Clone(RawImage.Access.Write), image.Context, image.Metadata, image.ContextAsString);
        }
    }
}

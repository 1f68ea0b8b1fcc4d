/*
 * Lets a PropertyGrid expand a HistogramDescriptor into its properties, reports conversion to
 * HistogramDescriptor as supported, and leaves other target types to the base converter.
 */
using System.ComponentModel;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Utilities
{
    public class HistogramDescriptorConverter : ExpandableObjectConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context,
        System.Type destinationType)
        {
            if (destinationType == typeof(HistogramDescriptor))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }
    }
}

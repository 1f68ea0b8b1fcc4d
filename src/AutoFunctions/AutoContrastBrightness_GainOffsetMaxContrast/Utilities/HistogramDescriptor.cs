/*
 * Plain container for a multi-channel histogram and its summary statistics, with a type converter
 * that lets designers expand it. The array is indexed [bin, channel]. The properties only store
 * and return values; nothing here computes them.
 */
using System;
using System.ComponentModel;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Utilities
{
    /// <summary>
    /// Reports conversion to HistogramDescriptor as supported and passes other target types to
    /// ExpandableObjectConverter.
    /// </summary>
    public class HistogramDescriptorConverter : ExpandableObjectConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(HistogramDescriptor))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }
    }

    [TypeConverterAttribute(typeof(HistogramDescriptorConverter))]
    [Description("Histogram descriptions.")]
    public class HistogramDescriptor
    {
        /// <summary>
        /// Default shape is 256 bins by 4 channels, matching the BinCount and ChannelCount
        /// initialisers.
        /// </summary>
        public HistogramDescriptor()
        {
            histogram = new int[256, 4];
        }

        /// <summary>
        /// Arguments arrive as (channels, bins), but the array is allocated as [bins, channels].
        /// </summary>
        public HistogramDescriptor(int channels, int bins)
        {
            ChannelCount = channels;
            BinCount = bins;
            histogram = new int[bins, channels];
        }

        public int[,] histogram;
        public int ChannelCount = 4;
        public int BinCount = 256;
        public int MaxHistogramValue = 1;

        private int _SumBins;
        private int _NonZeroBinCount;

        private int _MinBinIndex;
        private int _MaxBinIndex;

        private bool _MinClipping;
        private bool _MaxClipping;
        private int _MinClipCount;
        private int _MaxClipCount;
        private int _TotalClipCount;

        private float _Mean;
        private float _Median;
        private float _Sigma2;
        private float _Sigma3;
        private float _Sigma4;

        public int SumBins
        {
            get => _SumBins;
            set => _SumBins = value;
        }

        public int NonZeroBinCount
        {
            get => _NonZeroBinCount;
            set => _NonZeroBinCount = value;
        }

        public int MinBinIndex
        {
            get => _MinBinIndex;
            set => _MinBinIndex = value;
        }

        public int MaxBinIndex
        {
            get => _MaxBinIndex;
            set => _MaxBinIndex = value;
        }

        public bool MinClipping
        {
            get => _MinClipping;
            set => _MinClipping = value;
        }

        public bool MaxClipping
        {
            get => _MaxClipping;
            set => _MaxClipping = value;
        }

        public int MinClipCount
        {
            get => _MinClipCount;
            set => _MinClipCount = value;
        }

        public int MaxClipCount
        {
            get => _MaxClipCount;
            set => _MaxClipCount = value;
        }

        public int TotalClipCount
        {
            get => _TotalClipCount;
            set => _TotalClipCount = value;
        }

        public float Mean
        {
            get => _Mean;
            set => _Mean = value;
        }

        public float Median
        {
            get => _Median;
            set => _Median = value;
        }

        public float Sigma2
        {
            get => _Sigma2;
            set => _Sigma2 = value;
        }

        public float Sigma3
        {
            get => _Sigma3;
            set => _Sigma3 = value;
        }

        public float Sigma4
        {
            get => _Sigma4;
            set => _Sigma4 = value;
        }
    }
}

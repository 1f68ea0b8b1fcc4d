/*
 * Carries a histogram laid out as [bin, channel] together with summary values about it. The fields
 * hold sizes, and the properties only store results; Statistics.GetPPKsHistogramFromAdornedImage
 * fills them from channel 0.
 */
using System.ComponentModel;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Utilities
{
    /// <summary>
    /// The converter lets a PropertyGrid show this object as an expandable entry listing its
    /// properties.
    /// </summary>
    [TypeConverter(typeof(HistogramDescriptorConverter))]
    [System.ComponentModel.Description("Histogram descriptions.")]
    public class HistogramDescriptor
    {
        public int[,] histogram;
        public int ChannelCount = 4;
        public int BinCount = 256;
        /// <summary>
        /// Starts at 1, and GetPPKsHistogramFromAdornedImage raises it to the tallest channel-0
        /// bin, so an empty histogram still reports 1.
        /// </summary>
        public int MaxHistogramValue = 1;

        int _SumBins;
        int _NonZeroBinCount;
        int _MinBinIndex;
        int _MaxBinIndex;
        bool _MinClipping;
        bool _MaxClipping;

        int _MinClipCount;
        int _MaxClipCount;
        int _TotalClipCount;
        float _Mean;
        float _Median;
        float _Sigma2;
        float _Sigma3;
        float _Sigma4;

        #region public

        /// <summary>
        /// Construction and initialization.
        /// </summary>
        public HistogramDescriptor()
        {
            //initialize histogram object
            histogram = new int[256, 4];
        }

        /// <summary>
        /// Construction and initialization.
        /// </summary>
        /// <param name="channels">channel count of histogram</param>
        /// <param name="bins">bin count of histogram</param>
        public HistogramDescriptor(int channels, int bins)
        {

            // The array is allocated as [bins, channels], the reverse of the parameter order, so
            // histogram[b, c] is bin b of channel c.
            ChannelCount = channels;
            BinCount = bins;
            //initialize histogram object
            histogram = new int[bins, channels];
        }

        /// <summary>
        /// Plain storage: these values stay at zero or false until a caller such as
        /// GetPPKsHistogramFromAdornedImage assigns them.
        /// </summary>
        public int SumBins { get => _SumBins; set => _SumBins = value; }
        public int NonZeroBinCount { get => _NonZeroBinCount; set => _NonZeroBinCount = value; }
        public int MinBinIndex { get => _MinBinIndex; set => _MinBinIndex = value; }
        public int MaxBinIndex { get => _MaxBinIndex; set => _MaxBinIndex = value; }
        public bool MinClipping { get => _MinClipping; set => _MinClipping = value; }
        public bool MaxClipping { get => _MaxClipping; set => _MaxClipping = value; }
        public int MinClipCount { get => _MinClipCount; set => _MinClipCount = value; }
        public int MaxClipCount { get => _MaxClipCount; set => _MaxClipCount = value; }
        public int TotalClipCount { get => _TotalClipCount; set => _TotalClipCount = value; }
        public float Mean { get => _Mean; set => _Mean = value; }
        public float Median { get => _Median; set => _Median = value; }
        public float Sigma2 { get => _Sigma2; set => _Sigma2 = value; }
        public float Sigma3 { get => _Sigma3; set => _Sigma3 = value; }
        public float Sigma4 { get => _Sigma4; set => _Sigma4 = value; }
        #endregion
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.Utilities
{
    internal partial class SpotCharacteristicsEstimator
    {
        // ISODATA threshold of AutoSourceTilt_VolumeScope_AutoSliceAndView, kept at or above
        // minThreshold, so an all-black image thresholds to an empty image and is reported as a
        // wrong image.
        private unsafe byte IsoDataThreshold(byte* data, uint dataLen, byte minThreshold, byte initThreshold)
        {
            byte threshold = AutoSourceTilt_VolumeScope_AutoSliceAndView.Utilities.SpotCharacteristicsEstimator.IsoDataThreshold(data, dataLen, initThreshold);
            return threshold < minThreshold ? minThreshold : threshold;
        }
    }
}

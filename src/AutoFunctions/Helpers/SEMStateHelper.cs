/*
 * Pushes a requested gain and/or offset to the electron detector at the given quad index, reading
 * its current state first and writing it back only when some requested value differs.
 */
using Fei.Applications.SAL;
using Fei.Common.Metadata;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Infrastructure.Logging;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    internal static class SEMStateHelper
    {
        public static void SetCurrentDetectorGainOffset(int quadIndex, double? gain = null, double? offset = null)
        {
            //do not set anything when both inputs are null
            if (!gain.HasValue && !offset.HasValue) { return;}

            var detector = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, quadIndex);

            //set detector if needed
            bool shouldSetDetector = false;
            if (gain.HasValue)
            { 
                // A missing current gain is compared as 0, so requesting a gain of 0 against an
                // unset gain counts as unchanged and is not written.
                if (!Utils.DoublesAreCloseEnough(gain.Value, detector.Gain ?? 0))
                {
                    detector.Gain = gain;
                    shouldSetDetector = true;
                }
            }
            if (offset.HasValue)
            {
                // Same rule as for gain: an unset offset compares as 0.
                if (!Utils.DoublesAreCloseEnough(offset.Value, detector.Offset ?? 0))
                {
                    detector.Offset = offset;
                    shouldSetDetector = true;
                }
            }

            // When neither value changed, the detector set call is skipped entirely.
            if (!shouldSetDetector) return;

            DetectorHelper.SetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, detector, quadIndex);
        }       
    }
}

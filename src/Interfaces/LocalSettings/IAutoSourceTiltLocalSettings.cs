using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.Interfaces.LocalSettings
{
    /// <summary>
    /// Local settings of an AutoSourceTilt function used to properly correct spot position.
    /// </summary>
    public interface IAutoSourceTiltLocalSettings : ILocalSettings
    {
        /// <summary>
        /// Gets the sigma used to calculate gaussian filter.
        /// </summary>
        double GaussSigma { get; }

        /// <summary>
        /// if set to <c>true</c> then do not calculate rom thresholded image raw, just use dot calculations
        /// </summary>
        bool WorkOnThresholdedImage { get; }

        /// <summary>
        /// Definition of the origin gain and offset values with which the algorithm starts its work.
        /// </summary>
        int GainAndOffsetInitializationMaxIterations { get; }

        /// <summary>
        /// Gets the failing gain which defines at which gain value the cross over sensing should fail
        /// </summary>
        double FailingGain { get; }

        /// <summary>
        /// Gets the failing offset which defines at which offset value the cross over sensing should fail
        /// </summary>
        double FailingOffset { get; }

        /// <summary>
        /// Gets the maximum iterations for ETD.
        /// </summary>
        int GainAndOffsetCorrectionMaxIterationsForETD { get; }

        /// <summary>
        /// Gets the maximum iterations for detectors.
        /// </summary>
        int GainAndOffsetCorrectionMaxIterations { get; }

        /// <summary>
        /// Gets the gain lowering step in percents.
        /// </summary>
        double GainLoweringStepPct { get; }

        /// <summary>
        /// Gets the gain change allowed center change in pct
        /// </summary>
        double GainCorrectionAllowedCenterChangePct { get; }

        /// <summary>
        /// Gets the spot flatness for gain lowering - when the spot flatness is less than this value 
        /// then the xomputation and gain lowering is aborted.
        /// </summary>
        double SpotFlatnessForGainLowering { get; }
        /// <summary>
        /// Gets the initial cross over zoom.
        /// </summary>
        double InitialCrossOverZoom { get; }

        /// <summary>
        /// Gets the cross over size minimum.
        /// </summary>
        IDoublePair CrossOverSizeMin { get; }

        /// <summary>
        /// Gets the cross over size maximum.
        /// </summary>
        IDoublePair CrossOverSizeMax { get; }

        /// <summary>
        /// Gets the minimal zoom limits available space pct.
        /// </summary>
        double MinimalZoomLimitsAvailableSpacePct { get; }

        /// <summary>
        /// Gets the target.
        /// </summary>
        IDoublePair Target { get; }

        /// <summary>
        /// Gets the maximum iterations.
        /// </summary>
        int MaxIterations { get; }

        /// <summary>
        /// Gets the base source tilt step.
        /// </summary>
        double BaseSourceTiltStep { get; }

        /// <summary>
        /// Gets the positive image shift to source tilt shift direction.
        /// </summary>
        IDoublePair PositiveImageShiftToSourceTiltShiftDirection { get; }

        /// <summary>
        /// Gets the optics clip repeat count.
        /// </summary>
        int OpticsClipRepeatCount { get; }

        /// <summary>
        /// Gets the optics clip repeat pct change.
        /// </summary>
        double OpticsClipRepeatPctChange { get; }

        /// <summary>
        /// Gets a value indicating whether [repeat when unreliable].
        /// </summary>
        bool RepeatWhenUnreliable { get; }

        /// <summary>
        /// Gets the minimal threshold for dots found outside the default crossover zoom
        /// </summary>
        int MinimalSpotThreshold { get; }
    }
}

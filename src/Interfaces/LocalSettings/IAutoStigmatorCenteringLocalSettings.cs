using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.Interfaces.LocalSettings
{
    /// <summary>
    /// Local settings of an AutoStigmatorCentering function.
    /// </summary>
    public interface IAutoStigmatorCenteringLocalSettings : ILocalSettings
    {
        /// <summary>
        /// Gets a value indicating whether the algorithm should correct x astigmatism.
        /// </summary>
        bool AlignX { get; }

        /// <summary>
        /// Gets a value indicating whether the algorithm should correct y astigmatism.
        /// </summary>
        bool AlignY { get; }

        /// <summary>
        /// Delay before the first scan in miliseconds.
        /// This is done to stabilize the stigmator. Otherwise the first scan/image 
        /// could be distorted.
        /// </summary>
        int StigSetStabilizationTimeMS { get; }

        /// <summary>
        /// Minimal change of the stigmator setting.
        /// If change of the stigmator is larger, initialization goes originaly
        /// like calibration of lens modulators.
        /// </summary>
        double MinStigStep { get; }

        /// <summary>
        /// Gets the image shift at which the shift difference between the current stig setting
        /// and an altered stig setting will be equal to one set for <see cref="MinSCStepLimitsFraction"/>.
        /// In image shift value.
        /// </summary>
        double TargetStigStepSearchImageShift { get; }

        /// <summary>
        /// When the desired shift difference, that should appear when using a different stigmator setting,
        /// is not reached, the stigmator setting will be increased. This parameter defines how many times
        /// this step can be repeated. If <c>0</c> no step is repeated.
        /// </summary>
        int MaxStepCountForStigStepSearch { get; }

        /// <summary>
        /// The allowed percentual difference of the shift taht corresponds to <see cref="TargetStigStepSearchImageShift"/>
        /// </summary>
        double StigStepSearchAllowedShiftDeviation { get; }

        /// <summary>
        /// Gets the positive image shift to stigmator setting change direction.
        /// </summary>
        IDoublePair PositiveImageShiftToSCChangeDirection { get; }

        /// <summary>
        /// Gets the minimal stigmator change range limits fraction.
        /// </summary>
        double MinSCStepLimitsFraction { get; }

        /// <summary>
        /// Gets the maximum step count.
        /// </summary>
        int MaxStepCount { get; }

        /// <summary>
        /// Gets the maximum error.
        /// </summary>
        double MaxError { get; }

        /// <summary>
        /// At the edge cases when some criteria for the stigmator setting is not matched,
        /// the scanning can be repeated. Setting this to `1.05` will request the scanning to repeat
        /// and the optics being clipped to a setting `1.05` times higher. If `1.0`, 
        /// no repeat is done. If `0.95`, the clip is done 0.95 times.
        /// </summary>
        double OpticsClipRepeatPctChange { get; }

        /// <summary>
        /// For how many times the scanning can be repeated with <see cref="OpticsClipRepeatPctChange"/>
        /// can be applied.
        /// If `0`, no repeat is done.
        /// </summary>
        int OpticsClipRepeatCount { get; }

        /// <summary>
        /// Gets the state of whether stigmtauto rotatio shold / shold-not be performed. If
        ///`null`, it is not changed. 
        /// </summary>
        bool? StigmatorCenteringAutorotated { get; }

        /// <summary>
        /// Gets whether to use zero stigmatorcentering auto rotated angle.
        /// </summary>
        bool UseZeroAutoRotationAngle { get; }

        /// <summary>
        /// Gets the stigmator centering angle in radians. If not `null`, the current image is
        /// is rotated accoring to this value instead of the rotation defined by
        /// stigmator astig centering function.
        /// </summary>
        double? StigmatorCenteringAngleRads { get; }

        /// <summary>
        /// Gets a value indicating whether to automatically detect stigmator centering auto angle
        /// when manually doing stigmator centering.
        /// </summary>
        bool AutoDetectStigmatorCenteringAngle { get; }

        /// <summary>
        /// Gets a value indicating maximum step count for angle search.
        /// </summary>
        int MaxStepCountForAngleSearch { get; }
    }
}

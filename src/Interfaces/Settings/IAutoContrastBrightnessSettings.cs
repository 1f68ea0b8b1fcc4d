using Fei.Common.Metadata;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using System;

namespace AutoFunctionLibrarySem.Interfaces.Settings
{
    /// <summary>
    /// Enumeration defines method type for Automatic brightness and contrast.
    /// </summary>
    public enum AutoContrastBrightnessType
    {
        /// <summary>
        /// Algorithm is making its own decision, which method to use.
        /// </summary>
        Automatic,

        /// <summary>
        /// Forced gain-optimized brightness and contrast. For detectors, this is the old method.
        /// </summary>
        ForceGainOptimization,

        /// <summary>
        /// Forced offset-optimized brightness and contrast. For detectors, this is the old method.
        /// </summary>
        ForceOffsetOptimization,

        /// <summary>
        /// Forced offset-optimized brightness, but still being allowed bogus values of gain.
        /// </summary>
        ForceOffsetOptimizationWithGainOptimization,

        /// <summary>
        /// Forced use of contrast maximization method.
        /// </summary>
        ForceContrastMaximization
    }

    /// <summary>
    /// Interface of Auto contrast and brightness settings.
    /// </summary>
    public interface IAutoContrastBrightnessSettings : IXmlSettings, ISettings
    {
        /// <summary>
        /// Gets or sets the reduced area settings.
        /// </summary>
        /// <value>
        /// The <see cref="IReducedAreaSettings"/> instance.
        /// </value>
        IReducedAreaSettings ReducedAreaSettings { get; set; }

        /// <summary>
        /// Gets or sets the type of the auto contrast brightness.
        /// </summary>
        /// <value>
        /// The type of the auto contrast brightness.
        /// </value>
        AutoContrastBrightnessType AutoContrastBrightnessType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to calibrate detector offset before each run or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if calibrate before each run; otherwise, <c>false</c>.
        /// </value>
        bool CalibrateBeforeEachRun { get; set; }

        /// <summary>
        /// Gets or sets the target offset.
        /// </summary>
        /// <value>
        /// The target offset.
        /// </value>
        double TargetOffset { get; set; }

        /// <summary>
        /// Gets or sets the maximum saturated white pixels percentage.
        /// </summary>
        /// <value>
        /// The maximum saturated white pixels percentage.
        /// </value>
        double MaxSaturatedWhitePixelsPct { get; set; }

        /// <summary>
        /// Gets or sets the maximum saturated black pixels percentage.
        /// </summary>
        /// <value>
        /// The maximum saturated black pixels percentage.
        /// </value>
        double MaxSaturatedBlackPixelsPct { get; set; }

        /// <summary>
        /// Gets or sets the image resolution.
        /// </summary>
        /// <value>
        /// The image resolution.
        /// </value>
        IImageResolution Resolution { get; set; }

        /// <summary>
        /// Gets or sets the dwell time.
        /// </summary>
        /// <value>
        /// The dwell time.
        /// </value>
        double DwellTime { get; set; }

        /// <summary>
        /// Gets or sets the frame count.
        /// </summary>
        /// <value>
        /// The frame count.
        /// </value>
        int FrameCount { get; set; }

        /// <summary>
        /// Gets or sets the line integration.
        /// </summary>
        /// <value>
        /// The line integration.
        /// </value>
        int LineIntegration { get; set; }

        /// <summary>
        /// Gets or sets the maximum mean error.
        /// </summary>
        /// <value>
        /// The maximum mean error.
        /// </value>
        double MaximumMeanError { get; set; }

        /// <summary>
        /// Gets or sets the detector stabilization time.
        /// </summary>
        /// <value>
        /// The detector stabilization time.
        /// </value>
        int DetectorStabilizationTime { get; set; }

        /// <summary>
        /// Gets or sets the maximum of rough iterations used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The maximum rough iterations.
        /// </value>
        int ContrastMaximizationMaxRoughIterations { get; set; }

        /// <summary>
        /// Gets or sets the maximum of exact iterations used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The maximum exact iterations.
        /// </value>
        int ContrastMaximizationMaxExactIterations { get; set; }

        /// <summary>
        /// Gets or sets the black level used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The black level.
        /// </value>
        int ContrastMaximizationBlackLevel { get; set; }

        /// <summary>
        /// Gets or sets the white level used in maximization of image contrast.
        /// </summary>
        /// <value>
        /// The white level.
        /// </value>
        int ContrastMaximizationWhiteLevel { get; set; }
        
        /// <summary>
        /// Gets or sets the type of the beam used for auto contrast brightness
        /// </summary>
        /// <value>
        /// The beam type.
        /// </value>
        BeamType BeamType { get; set; }

        /// <summary>
        /// Occurs when target offset setting is changed.
        /// </summary>
        event EventHandler TargetOffsetChanged;
    }
}

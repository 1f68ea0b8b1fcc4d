/*
 * Stores the stigmator run parameters, mostly as public properties whose DisplayName and
 * Description attributes label them for display. The constructor sets a full default set. CopyFrom
 * copies either every value from another object of this type, or only the acquisition values from
 * any IAutoStigmatorSettings. SetDefaultsForCurrentConditions then retunes the step, iteration
 * limit and WD offset for the detected electron column and lens mode. FixSettingsForSimulation
 * overrides two values when a local process with the simulator name is running.
 */
using Fei.Applications.SAL;
using Fei.Common.Metadata;
using System;
using System.ComponentModel;
using System.Diagnostics;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Settings
{
    /// <summary>
    /// For settings of StigmatorOngEtAl algorithm.
    /// </summary>
    public class AutoStigmatorSettings : ISettings
    {
        /// <summary>
        /// Process name checked by FixSettingsForSimulation. Any running process with this name
        /// switches the settings to their simulator values.
        /// </summary>
        private const string ImageSimulatorProcessName = "vsImageSimulator";

        /// <summary>
        /// Type of the autofunction.
        /// </summary>
        [DisplayName("Type of Autofunction")]
        [Description("Type of autofunction.")]
        public AutoFunctionType Type => AutoFunctionType.Stigmator;

        /// <summary>
        /// Acquisition mode (live or grab frame).
        /// </summary>
        [DisplayName("Acquisition Mode")]
        [Description("Live acquisition or grab frame.")]
        public AcquisitionMode AcquisitionMode { get; set; }

        /// <summary>
        /// Resolution used for auto stigmatization.
        /// </summary>
        [DisplayName("Resolution")]
        [Description("Resolution to be used during auto stigmator.")]
        public ImageResolution Resolution { get; set; }

        /// <summary>
        /// Dwell time.
        /// </summary>
        [DisplayName("Dwell Time")]
        [Description("Dwell time to be used for auto stigmator.")]
        public double DwellTime { get; set; }

        /// <summary>
        /// Frame count.
        /// </summary>
        [DisplayName("Frame Integration")]
        [Description("Number of frames used during auto stigmator.")]
        public int FrameCount { get; set; }

        /// <summary>
        /// Line integration count.
        /// </summary>
        [DisplayName("Line Integration")]
        [Description("Line integration used during auto stigmator.")]
        public int LineIntegration { get; set; }

        /// <summary>
        /// Reduced area location.
        /// </summary>
        [DisplayName("Reduced Area Location")]
        [Description("Location of the reduced area used for auto stigmator.")]
        public ReducedAreaLocation ReducedAreaLocation { get; set; }

        /// <summary>
        /// Beam type.
        /// </summary>
        [DisplayName("Beam Type")]
        [Description("Beam type used to perform the auto stigmator.")]
        public BeamType BeamType { get; set; }

        /// <summary>
        /// Keep scan rotation after stigmator.
        /// </summary>
        [DisplayName("Keep Scan Rotation")]
        [Description("By deactivating this options, the XT platform stigmator will be simulated (it will change scan rotation).")]
        public bool KeepScanrotation { get; set; }

        /// <summary>
        /// Whether to perform WD correction.
        /// </summary>
        [DisplayName("WD Correction")]
        [Description("Whether to perform also WD corrections together with stigmator corrections.")]
        public bool DoWdCorrection { get; set; }

        /// <summary>
        /// WD offset for over/under focused image calculation.
        /// </summary>
        [DisplayName("WD Offset for Over/Under Focus")]
        [Description("WD offset used to obtain an over and under focused image, in pixels.")]
        public double WdOffsetPx { get; set; }

        /// <summary>
        /// Basic step for WD correction.
        /// </summary>
        [DisplayName("Basic Step for WD Correction")]
        [Description("Basic step which will be used during the iteration process for working distance correction, in pixels.")]
        public double WdBasicCorrectionStepPx { get; set; }

        /// <summary>
        /// Time for WD to stabilize.
        /// </summary>
        [DisplayName("WD Stabilization Time")]
        [Description("How long does it take for the microscope to stabilize image after WD has changed.")]
        public int WdStabilizationTimeMs { get; set; }

        /// <summary>
        /// Basic step for stigmator correction.
        /// </summary>
        [DisplayName("Basic Step for Stigmator Correction")]
        [Description("Base step which will be used during the iteration process for stigmator correction, in pixels.")]
        public double StigBasicCorrectionStepPx { get; set; }

        /// <summary>
        /// Max number of iterations during auto stig correction.
        /// </summary>
        [DisplayName("Maximum Number of Iterations")]
        public int MaxStigIterations { get; set; }

        /// <summary>
        /// Initial binarization threshold for Fourier.
        /// </summary>
        [DisplayName("Initial Fourier Threshold")]
        [Description("Starting value when searching for the best Fourier threshold.")]
        public int InitialFourierThreshold { get; set; }

        /// <summary>
        /// Max de-focus value for one coefficient that terminates the iteration process.
        /// </summary>
        [DisplayName("Individual De-Focus Threshold")]
        [Description("Threshold indicated the maximum allowed value of defocus coefficient needed for iteration termination.")]
        public double IndividualDeFocusThreshold { get; set; }

        /// <summary>
        /// If the averaging criteria is used, an individual astigmatism coefficient has to be below this threshold.
        /// </summary>
        [DisplayName("Individual Astigmatism Threshold")]
        [Description("If averaging criterion is used for termination of the iteration process, all the averaged astigmatism coefficients have to be below this threshold.")]
        public double IndividualAstigThreshold { get; set; }

        /// <summary>
        /// Max average astigmatism value for the averaged absolute values of individual coefficients that terminates the iteration process.
        /// </summary>
        [DisplayName("Averaged Astigmatism Threshold")]
        [Description("Threshold indicating the maximum allowed value of the averaged absolute values of astigmatism coefficients needed for iteration termination.")]
        public double AveragedAstigThreshold { get; set; }

        /// <summary>
        /// How many results are averaged to estimate the iteration process convergence.
        /// </summary>
        [DisplayName("Number of Results to Average")]
        [Description("Number of last available results to be averaged to decide whether to stop the iteration process.")]
        public int NumOfResultsToAverage { get; set; }

        /// <summary>
        /// Use Fourier differences only.
        /// </summary>
        [DisplayName("Use Fourier Differences Only")]
        [Description("Whether to use an experimental method that may improve results for samples with strong directional information.")]
        public bool UseFourierDifferencesOnly { get; set; }

        /// <summary>
        /// Whether to not store some additional debugging information.
        /// </summary>
        [DisplayName("Use Fast Performance Mode")]
        [Description("Whether to avoid extra logging that is not essential for the algorithm (only for investigation.")]
        public bool UseFastPerformanceMode { get; set; }

        /// <summary>
        /// Defaults to true in the constructor and is carried over only by the same-type branch of
        /// CopyFrom.
        /// </summary>
        [DisplayName("Log Images")]
        [Description("Whether to log acquired images or not.")]
        public bool LogImages { get; set; }

        /// <summary>
        /// The four reduced-area fractions are each symmetric about 0.5 (0.375 with 0.625, and
        /// 0.355 with 0.645). SetDefaultsForCurrentConditions may later overwrite
        /// StigBasicCorrectionStepPx, MaxStigIterations and WdOffsetPx.
        /// </summary>
        public AutoStigmatorSettings()
        {
            AcquisitionMode         = AcquisitionMode.Live;
            Resolution              = new ImageResolution(1024, 884, 8);
            DwellTime               = 1e-06;
            FrameCount              = 1;
            LineIntegration         = 1;
            ReducedAreaLocation     = new ReducedAreaLocation(0.375, 0.355, 0.625, 0.645);
            BeamType                = BeamType.Electron;
            KeepScanrotation        = true;
            DoWdCorrection          = true;
            // Equals the value SetDefaultsForCurrentConditions assigns on an ElStar column for
            // lens modes other than UHR and HiRes.
            WdOffsetPx              = 330;
            WdBasicCorrectionStepPx = 7;
            WdStabilizationTimeMs   = 50;
            StigBasicCorrectionStepPx = 30;
            MaxStigIterations         = 25;
            InitialFourierThreshold   = 90;
            IndividualDeFocusThreshold = 0.1;
            IndividualAstigThreshold   = 6.0;
            AveragedAstigThreshold     = 3.0;
            NumOfResultsToAverage      = 2;
            UseFourierDifferencesOnly  = false;
            UseFastPerformanceMode     = false;
            LogImages                  = true;
        }

        /// <summary>
        /// The same-type check runs first, so a matching source gets the full copy and never
        /// reaches the interface branch. A null source matches neither pattern and returns false
        /// without changing anything.
        /// </summary>
        public bool CopyFrom(ISettings source)
        {
            if (source is AutoStigmatorSettings autoStigSettings)
            {
                this.AcquisitionMode  = autoStigSettings.AcquisitionMode;
                // Resolution is replaced by a new ImageResolution built from the source, so the
                // two objects do not share that instance. ReducedAreaLocation instead keeps this
                // object's own instance, and CopyFrom is called on it.
                this.Resolution       = new ImageResolution(autoStigSettings.Resolution);
                this.DwellTime        = autoStigSettings.DwellTime;
                this.FrameCount       = autoStigSettings.FrameCount;
                this.LineIntegration  = autoStigSettings.LineIntegration;
                this.ReducedAreaLocation.CopyFrom(autoStigSettings.ReducedAreaLocation);
                this.BeamType         = autoStigSettings.BeamType;
                this.KeepScanrotation = autoStigSettings.KeepScanrotation;
                this.DoWdCorrection   = autoStigSettings.DoWdCorrection;
                this.WdOffsetPx       = autoStigSettings.WdOffsetPx;
                this.WdBasicCorrectionStepPx = autoStigSettings.WdBasicCorrectionStepPx;
                this.WdStabilizationTimeMs   = autoStigSettings.WdStabilizationTimeMs;
                this.StigBasicCorrectionStepPx = autoStigSettings.StigBasicCorrectionStepPx;
                this.MaxStigIterations         = autoStigSettings.MaxStigIterations;
                this.InitialFourierThreshold   = autoStigSettings.InitialFourierThreshold;
                this.IndividualDeFocusThreshold = autoStigSettings.IndividualDeFocusThreshold;
                this.IndividualAstigThreshold   = autoStigSettings.IndividualAstigThreshold;
                this.AveragedAstigThreshold     = autoStigSettings.AveragedAstigThreshold;
                this.NumOfResultsToAverage      = autoStigSettings.NumOfResultsToAverage;
                this.UseFourierDifferencesOnly  = autoStigSettings.UseFourierDifferencesOnly;
                this.UseFastPerformanceMode     = autoStigSettings.UseFastPerformanceMode;
                this.LogImages                  = autoStigSettings.LogImages;
                return true;
            }
            // Partial copy of resolution, dwell time, frame and line integration, reduced area,
            // beam type and scan-rotation flag only. AcquisitionMode and all WD, iteration,
            // threshold and logging values keep their current values.
            if (source is IAutoStigmatorSettings istigSettings)
            {
                this.Resolution       = new ImageResolution(istigSettings.Resolution);
                this.DwellTime        = istigSettings.DwellTime;
                this.FrameCount       = istigSettings.FrameCount;
                this.LineIntegration  = istigSettings.LineIntegration;
                this.ReducedAreaLocation.CopyFrom(istigSettings.ReducedAreaLocation);
                this.BeamType         = istigSettings.BeamType;
                this.KeepScanrotation = istigSettings.KeepScanrotation;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overwrites values per detected column. NiCol gives step 50 and 20 iterations, and ElStar
        /// gives step 30 and 15 iterations. The Default column leaves every value untouched, and
        /// any other enum value throws. WdOffsetPx is never changed on NiCol.
        /// </summary>
        public void SetDefaultsForCurrentConditions(IMicroscope microscope)
        {
            var detectedColumn = StigmatorOngEtAl.DetectElectronColumnType(microscope);
            // Null when the microscope, beam chain or lens-mode control is missing or unavailable.
            // In that case the ElStar branch leaves WdOffsetPx as it was.
            var lensMode = TryGetElectronLensMode(microscope);

            switch(detectedColumn)
            {
                case StigmatorOngEtAl.ElectronColumn.NiCol:
                    StigBasicCorrectionStepPx           = 50.0;
                    MaxStigIterations                   = 20;
                    break;
                case StigmatorOngEtAl.ElectronColumn.ElStar:
                    StigBasicCorrectionStepPx           = 30.0;
                    MaxStigIterations                   = 15;
                    // Retunes the WD offset only for the electron beam with a known lens mode. For
                    // example, ElStar with HiRes ends with step 30, 15 iterations and WdOffsetPx
                    // 100. With any other lens mode the offset becomes 330.
                    if (BeamType == BeamType.Electron && lensMode.HasValue)
                    {
                        switch (lensMode.Value)
                        {
                            case ElectronBeamLensMode.UHR:
                            case ElectronBeamLensMode.HiRes:
                                WdOffsetPx              = 100;
                                break;
                            default:
                                WdOffsetPx              = 330;
                                break;
                        }
                    }
                    break;
                case StigmatorOngEtAl.ElectronColumn.Default:
                    break;
                default:
                    // Reached only for an ElectronColumn value not handled by the cases above.
                    // Callers must expect this exception from SetDefaultsForCurrentConditions.
                    throw new ArgumentOutOfRangeException(nameof(detectedColumn), $"Column type '{detectedColumn}' is not supported.");
            }
        }

        private static ElectronBeamLensMode? TryGetElectronLensMode(IMicroscope microscope)
        {
            // The null-conditional chain stops at the first null link, and the property pattern
            // then fails instead of throwing. The pattern also fails when IsAvailable is false, so
            // only an available control yields a lens mode.
            if (microscope?.Beams?.ElectronBeam?.LensModeControl is { IsAvailable: true } lensModeControl)
                return lensModeControl.LensMode;
            return null;
        }

        /// <summary>
        /// With the simulator running, caps iterations at 10 and sets the stabilization wait to
        /// 2000 ms, overriding defaults, copied or column-tuned values. Otherwise nothing changes.
        /// Call it after the other setters, or they would overwrite these values.
        /// </summary>
        internal void FixSettingsForSimulation()
        {
            // Process.GetProcessesByName scans the local machine's processes on every call. A
            // length above zero means at least one instance with that name is running.
            if (Process.GetProcessesByName(ImageSimulatorProcessName).Length > 0)
            {
                MaxStigIterations   = 10;
                WdStabilizationTimeMs = 2000;
            }
        }
    }
}

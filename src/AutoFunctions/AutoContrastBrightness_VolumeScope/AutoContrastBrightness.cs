/*
 * Automatically sets an electron-microscope detector's gain and offset so that the image histogram
 * reaches a target brightness. The run starts by saving the detector's gain and offset, the lookup
 * table and three sets of scan settings, and always restores the table and scan settings at the
 * end. It then calibrates the offset and gain on a fixed fast scan if needed, and searches for a
 * gain that brings the mean near the target. After that it applies a one-shot correction for
 * brightness or contrast and finishes with a fine offset search. Calibration results sit in one
 * static object shared by all instances, so later runs can skip calibration while the detector
 * type and target offset stay the same.
 */
using System;
using System.Drawing;
using System.Threading;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using Math = System.Math;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope
{
    using Detector = Fei.Applications.SAL.Detector;
    using SalDetectorType = Fei.Applications.SAL.DetectorType;
    using ScanSettings = Fei.Applications.SAL.ScanSettings;
    using SALImaging = Fei.Applications.SAL.Imaging;

    /// <summary>
    /// Each measurement step applies a detector value through SetGainAndOffset, takes an image,
    /// reduces it to a 256-bin histogram and compares the histogram mean with 255 times
    /// settings.TargetOffset.
    /// </summary>
    internal class AutoContrastBrightness : AutoFunction<AutoContrastBrightnessSettings>
    {
        /// <summary>
        /// Fixed scan parameters. Only ScanInterlacing and WaitFrames apply to the optimization
        /// scan; the Calibration* members make up the fast Live scan that SetCalibrationScanning
        /// applies during offset and gain calibration.
        /// </summary>
        private class LocalSettings
        {
            public const int ScanInterlacing = 1;
            public const int WaitFrames = 1;

            public const double CalibrationDwellTime = 3e-07;
            public const SALImaging.FilterType CalibrationFilter = SALImaging.FilterType.None;
            public const int CalibrationLineIntegration = 1;
            public const int CalibrationNumberOfFrames = 1;
            public const int CalibrationScanInterlacing = 1;
            public const int CalibrationWaitFrames = 1;

            public static readonly ImageResolution CalibrationResolution = new ImageResolution(256, 221, 8);
            public static readonly ReducedAreaLocation CalibrationRALocation = new ReducedAreaLocation(0, 0, 1, 0.01);
        }

        /// <summary>
        /// Holds one gain/offset pair, the histogram measured during the search that produced it,
        /// and an outcome code.
        /// </summary>
        private class CBsettings
        {
            /// <summary>
            /// Only FindAutoGainOffset and FindOffsetOnly set this. Instances built by FindGain
            /// keep the enum default, which is OK.
            /// </summary>
            public enum AgoResult
            {
                OK,
                Failed,
                GainOk,
                Clipping
            }

            /// <summary>
            /// The default of 50 applies only to the parameterless constructor; the other
            /// constructors overwrite it.
            /// </summary>
            public double gain = 50.0;
            public double offset;
            public HistogramDescriptor histogram;
            public AgoResult result;

            public CBsettings()
            {}

            public CBsettings(double offset, double gain)
            {
                this.offset = offset;
                this.gain = gain;
            }

            public CBsettings(double offset, double gain, HistogramDescriptor histogram)
            {
                this.offset = offset;
                this.gain = gain;
                this.histogram = histogram;
            }
        } // CBsettings

        /// <summary>
        /// Static calibration state shared across runs. Until a calibration replaces them, the
        /// defaults are an offset span of 0 to 100 and a gain of 50.
        /// </summary>
        private class CalibrationValues
        {
            public double OffsetMax = 100.0;      // the lowest offset found with the image still white
            public double OffsetMin;              // the highest offset found with the image still black
            public double Gain = 50;              // the gain value for contrast enhancement

            public bool RequiresGainRecalibration; // recalibration required, generally when offset changes
            /// <summary>
            /// Null until offset calibration finishes, so the first run on any detector calibrates,
            /// and so does the run after a failed calibration.
            /// </summary>
            public SalDetectorType? CalibratedForDetector;
            /// <summary>
            /// Starts at 0, so ShouldCalibrateGain asks for gain calibration whenever the target
            /// offset is not close to 0 and nothing has been calibrated yet.
            /// </summary>
            public double GainCalibratedForTargetOffset;
        }

        /// <summary>
        /// This object is static, so its values outlive the instance and are read and written by
        /// every AutoContrastBrightness in the process.
        /// </summary>
        private static CalibrationValues calibrationValues = new CalibrationValues();

        /// <summary>
        /// Pixel area of each acquired image that is cut out for the histogram. Null means the
        /// whole image is used. SetCalibrationScanning and PerformPPKACB set it, and GetImage reads
        /// it.
        /// </summary>
        private Rectangle? acquisitionRectangle;
        /// <summary>
        /// Frames averaged for each measured image and frames discarded before it. These are
        /// switched between calibration and optimization values together with the scan settings.
        /// </summary>
        private int currentNumberOfFrames = 1;
        private int currentWaitFrames = 1;
        /// <summary>
        /// Holds the lookup table captured at the start of a run so that the finally block can put
        /// it back.
        /// </summary>
        private LutStorage lutStorage;

        public AutoContrastBrightness()
        {
            ResetSettings();
        }

        public override void ResetSettings()
        {
            // Builds a new settings object from a name made of the settings type's namespace plus
            // ".AutoContrastBrightness.xml", replacing any values changed during earlier runs
            // (OptimizeForContrast writes TargetOffset).
            Settings = new AutoContrastBrightnessSettings(typeof(AutoContrastBrightnessSettings).Namespace + ".AutoContrastBrightness.xml");
        }

        // ReSharper disable once RedundantOverridenMember
        public override void Abort()
        {
            base.Abort();
        }

        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());
            Logger.LogObject(calibrationValues);
            // The whole run happens synchronously on the active display given by DisplayIndex.
            return PerformPPKACB(DisplayIndex);
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            Detector det = GetActiveDetector(DisplayIndex);
            // Reports the detector name, display index and the current gain and offset as read
            // from the detector.
            return string.Format("detector {0}, quad {1}: Gain = {2}, Offset = {3}", det.Name, DisplayIndex, det.Gain, det.Offset);
        }

        public static void ResetGainCalibration()
        {
            // Only forces the next run to redo gain calibration. Offset calibration still depends
            // on ShouldCalibrateOffset.
            calibrationValues.RequiresGainRecalibration = true;
        }

        public AutoFunctionResult PerformPPKACB(int quadIndex)
        {
            double origGain = 0.0; // Will be overwritten before used
            double origOffset = 0.0; // Will be overwritten before used
            // Reads the starting values first; the error paths below use them to put the detector
            // back. If either value is unavailable, the run stops here before anything has
            // changed.
            if (!GetGainAndOffset(quadIndex, ref origGain, ref origOffset))
            {
                throw new AflException("Unable to get initial gain and offset.");
            }

            // The three scan settings read here are restored in the finally block, so every scan
            // change made during the run is temporary.
            SALImaging.IImageDataSource imagingDataSource = ImageDataSource(settings.BeamType, quadIndex);
            ScanSettings rascSet = imagingDataSource.ReadReducedAreaScanSettings();
            ScanSettings fullScanSettings = imagingDataSource.ReadFullFrameScanSettings();
            ScanSettings oldscanset = imagingDataSource.ReadCurrentScanSettings();

            lutStorage = new LutStorage();
            // The lookup table is set to default for the run, so histograms reflect raw detector
            // output, and the original table is restored in the finally block.
            lutStorage.StoreState(imagingDataSource.LUT); //THis will preserve system LUT
            LutStorage.ResetToDefault(imagingDataSource.LUT);
            try
            {
                ImageDataSource(settings.BeamType, quadIndex).StartAcquiring();

                Progress = 0.0;
                // Order matters: gain calibration uses OffsetMin and OffsetMax found by offset
                // calibration, and CalibrateOffset sets RequiresGainRecalibration so that a new
                // offset calibration always forces a gain calibration too.
                if (ShouldCalibrateOffset(quadIndex))
                {
                    CalibrateOffset(quadIndex);
                }

                Progress = 0.25;
                if (ShouldCalibrateGain())
                {
                    CalibrateGain(quadIndex);
                }

                // After calibration, gain and offset are both set to zero before the optimization
                // scan is configured. FindAutoGainOffset then applies its own starting pair.
                Progress = 0.5;
                // Reset to original values before the optimization algorithm
                SetGainAndOffset(quadIndex, 0.0, 0.0);

                ScanSettings scanSettings;
                if (settings.ReducedAreaSettings.Use)
                {
                    // A clone is used so that changing the optimization parameters does not alter
                    // rascSet or fullScanSettings, which are needed unchanged for the restore.
                    scanSettings = (ScanSettings) rascSet.Clone();
                }
                else
                {
                    scanSettings = (ScanSettings) fullScanSettings.Clone();
                }
                scanSettings.DwellTime = new Time(settings.DwellTime);
                scanSettings.NumberOfFrames = settings.FrameCount;
                // With more than one frame, frame integration combines them; a single frame has no
                // filter.
                if (scanSettings.NumberOfFrames != 1)
                {
                    scanSettings.Filter = SALImaging.FilterType.FrameIntegration;
                }
                else
                {
                    scanSettings.Filter = SALImaging.FilterType.None;
                }
                scanSettings.ScanInterlacing = LocalSettings.ScanInterlacing;
                scanSettings.LineIntegration = settings.LineIntegration;
                scanSettings.ColorDepth = settings.Resolution.BitDepth;
                scanSettings.ScanResolution = new Fei.Applications.SAL.ScanResolution(settings.Resolution.Width,
                    settings.Resolution.Height);
                if (settings.ReducedAreaSettings.Use)
                {
                    // The reduced area is set on the scan, and the same area is also converted to
                    // a pixel rectangle so that GetImage cuts it out of the acquired image.
                    scanSettings.ReducedArea = TypeConvertor.ToWindowsRect(settings.ReducedAreaSettings.ReducedAreaLocation);
                    acquisitionRectangle = TypeConvertor.GetReducedAreaLocationInPixels(settings.ReducedAreaSettings.ReducedAreaLocation,
                        settings.Resolution);
                }
                else
                {
                    acquisitionRectangle = null;
                }

                //the following code handles the very small image resolutions (relative
                //to the full frame) by setting the ScanMode of the settings to Live. This is 
                //because of bad results (mean of ~5) that we were getting for these settings if 
                //we use an Integration scanning mode.
                //NOTE: tested with integration lines = 1 and below that are used for the presets.
                //If integration lines goes above 3, this issue might come back!
                if (scanSettings.ScanResolution.Width < 512 &&
                    scanSettings.ScanMode == Fei.Applications.SAL.ScanMode.Integration)
                {
                    // In this case the reduced area is replaced by the full frame for both the
                    // scan and the histogram rectangle, so settings.ReducedAreaSettings has no
                    // effect here.
                    scanSettings.ScanMode = Fei.Applications.SAL.ScanMode.Live;
                    ReducedAreaLocation fullScan = new ReducedAreaLocation(0, 0, 1, 1);
                    scanSettings.ReducedArea = (TypeConvertor.ToWindowsRect(fullScan));
                    acquisitionRectangle = TypeConvertor.GetReducedAreaLocationInPixels(fullScan, settings.Resolution);
                }

                ImageDataSource(settings.BeamType, quadIndex).ApplyCurrentScanSettings(scanSettings);

                // Calibration set these counters to its own values. They must be set back to the
                // optimization values after the new scan settings are applied, before any
                // histogram is taken.
                currentNumberOfFrames = settings.FrameCount;
                currentWaitFrames = LocalSettings.WaitFrames;

                FindIdealGainAndOffset(quadIndex);
                return AutoFunctionResult.Ok;
            }
            catch (AbortException)
            {
                // Return to original state
                SetGainAndOffset(quadIndex, origGain, origOffset);
                // An abort is reported as a result rather than an exception, after restoring the
                // starting gain and offset.
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                // Return to original state
                SetGainAndOffset(quadIndex, origGain, origOffset);
                // Any other failure, including the range checks in SetGainAndOffset, also restores
                // the starting gain and offset before it is re-thrown.
                throw;
            }
            finally
            {
                // The scan and the lookup table are restored whether the run succeeded, was
                // aborted or failed. The current scan settings are applied last, after the
                // reduced-area and full-frame settings.
                imagingDataSource.StopAcquiring();
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(imagingDataSource, rascSet);
                lutStorage.RestoreState(imagingDataSource.LUT);
                imagingDataSource.ApplyFullFrameScanSettings(fullScanSettings);
                imagingDataSource.ApplyCurrentScanSettings(oldscanset);
            }
        }

        private bool ShouldCalibrateOffset(int quadIndex)
        {
            SalDetectorType activeDetType = GetActiveDetector(quadIndex).DetType;
            // Offset calibration runs when the settings ask for it on every run, or when the
            // active detector type differs from the one last calibrated (including never
            // calibrated).
            return settings.CalibrateBeforeEachRun || calibrationValues.CalibratedForDetector != activeDetType;
        }

        private bool ShouldCalibrateGain()
        {
            BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams[settings.BeamType]);
            // Gain is recalibrated when it is flagged, or when the target offset changed since the
            // last gain calibration. OptimizeForContrast overwrites the target offset, so a
            // contrast run can trigger this on the next run.
            return calibrationValues.RequiresGainRecalibration ||
                   !Utils.DoublesAreCloseEnough(settings.TargetOffset, calibrationValues.GainCalibratedForTargetOffset);
        }

        // method to find the offset value where image changes from saturated black to grayscale (we will call it MAX-OFF)
        // and the value where we image changes from grayscale to saturated white (we will call this one MIN-OFF).
        // It is expected that gain is set to zero prior to this.  MIN-OFF <= MAX-OFF.
        // In this method, we set the offset at different values.  We increase the offset from the minOffset value (the beginning of DETECTOR OFFSET range in RESTORE form)
        // we keep increasing the offset until where image is not saturated black anymore (mean brightness is translated to >=1.0). This is MAX-OFF
        // Then, we decrease the offset (from value of minOffset) towards 0.0.
        // When image is saturated (i.e. mean brightness is about 254) we stop. This offset is MIN-OFF.
        // It is expected that we find MAX-OFF first before we start looking for MIN-OFF. For most cases MIN-OFF < MAX-OFF
        // For cases where the gain is such that the normal grayscale image changes directly from saturated black to saturated white, we get
        // MIN-OFF = MAX-OFF. 
        //
        // Example:
        // BLACK=================START--------------END==================WHITE
        // MIN-OFF................MAX-OFF             -------------------->OFFSET
        private void CalibrateOffset(int quadIndex)
        {
            // The coarse-to-fine passes use steps of 10, 1 and 0.1, and each pass starts from the
            // previous result. Example: white at 90, 80 and 70 but not at 60 gives 70. The step-1
            // pass then tries 69 down to 61, and the 0.1 pass refines the result further.
            Logger.Log("starting offset calibration");
            // Cleared first so that an exception in the middle leaves no detector marked as
            // calibrated, and the next run repeats the calibration.
            calibrationValues.CalibratedForDetector = null;
            SetCalibrationScanning(quadIndex);
            // Gain is held at zero for the whole offset search. Both searches measure only the
            // offset where the image leaves saturation.
            SetGain(quadIndex, 0.0);

            double cur = FindMaxOffset(quadIndex, 100, 10);
            Progress = 0.05;
            cur = FindMaxOffset(quadIndex, cur, 1);
            Progress = 0.1;
            calibrationValues.OffsetMax = FindMaxOffset(quadIndex, cur, 0.1);
            Progress = 0.15;
            Logger.Log("MAX offset calibration:{0}", calibrationValues.OffsetMax);
            // The black-side search starts at offset 0 and climbs with steps 10, 1 and 0.1.
            // Example: black at 0, 10 and 20 but not at 30 gives 20, and the next pass tries 20
            // through 29.
            cur = FindMinOffset(quadIndex, 0, 10);
            Progress = 0.2;
            cur = FindMinOffset(quadIndex, cur, 1);
            Progress = 0.25;
            calibrationValues.OffsetMin = FindMinOffset(quadIndex, cur, 0.1);
            Logger.Log("MIN - MAX offset calibration:{0} - {1}", calibrationValues.OffsetMin, calibrationValues.OffsetMax);

            calibrationValues.CalibratedForDetector = GetActiveDetector(quadIndex).DetType;
            // A new offset span makes the stored gain outdated, so the gain is always recalibrated
            // next.
            calibrationValues.RequiresGainRecalibration = true;
        }

        // Iterate from 'offset' to 'offset + 10 * maxStep'
        // If we come accross a value of offset where mean pixel value of the histogram is
        // at least 1 (which indicates that we are not saturated black), we stop. The last offset
        // before that is returned.
        private double FindMinOffset(int quadIndex, double offset, double maxStep)
        {
            double retOffset = offset;
            for (int i = 0; i < 10; i++)
            {
                AbortIfRequested();
                Progress = Progress + 0.005;
                // The first point tried is the start offset itself (i = 0). If it is already not
                // black, the start offset is returned. If all ten points stay black, the last one
                // tried (offset + 9*maxStep) is returned.
                double currentOffset = offset + i*maxStep;
                // Reaching 100 means the image never left black inside the detector range. The run
                // is stopped rather than letting SetGainAndOffset reject the value.
                if (currentOffset >= 100.0)
                {
                    throw new AflException("AutoContrastBrightness - offset calibration went above 100.0");
                }
                SetOffset(quadIndex, currentOffset);
                HistogramDescriptor hist = GetHistogram(quadIndex);

                Logger.Log("FindMinOffset " + i + ". offset:" + currentOffset + "; mean:" + hist.Mean);
                if (!(hist.Mean < 1))
                {
                    break;
                }
                retOffset = currentOffset;
            }
            return retOffset;
        }

        // Iterate from 'offset' to 'offset - 10 * maxStep'
        // If we come accross a value of offset that no longer gives saturated white (i.e. mean brightness is at most 254), we stop.
        // The last offset before that is returned.
        private double FindMaxOffset(int quadIndex, double offset, double maxStep)
        {
            double retOffset = offset;
            for (int i = 1; i <= 10; i++)
            {
                AbortIfRequested();
                Progress = Progress + 0.005;
                // Unlike FindMinOffset, the start offset is not measured here (i starts at 1). Ten
                // steps of 10 from 100 would reach 0 and throw on the tenth step, so the image
                // must stop being white above offset 10.
                double currentOffset = offset - i*maxStep;
                if (currentOffset <= 0.0)
                {
                    throw new AflException("AutoContrastBrightness - offset calibration went below 0.0");
                }
                SetOffset(quadIndex, currentOffset);
                HistogramDescriptor hist = GetHistogram(quadIndex);

                Logger.Log("FindMaxOffset " + i + ". offset:" + currentOffset + "; mean:" + hist.Mean);

                // A mean above 254 counts as saturated white. The first non-white point ends the
                // search, and the previous white point (or the start) is returned.
                if (!(hist.Mean > 254))
                {
                    break;
                }
                retOffset = currentOffset;
            }
            return retOffset;
        }

        private void CalibrateGain(int quadIndex)
        {
            Logger.Log("starting gain calibration");
            SetCalibrationScanning(quadIndex);

            // Start calibrating gain in order to find the right gain for the KVPreset target offset
            CBsettings res = FindGain(quadIndex, new CBsettings(calibrationValues.OffsetMin, 0.0), 20.0);
            Progress = 0.25;
            res = FindGain(quadIndex, res, 4);
            Progress = 0.33;

            res = FindGain(quadIndex, res, 0.8);
            Progress = 0.41;

            res = FindGain(quadIndex, res, 0.2);
            Progress = 0.5;

            // The stored gain is the highest gain tried whose mean did not exceed the target.
            // FindIdealGainAndOffset later starts 12 below it.
            calibrationValues.Gain = res.gain;
            calibrationValues.GainCalibratedForTargetOffset = settings.TargetOffset;
            calibrationValues.RequiresGainRecalibration = false;
        }

        private CBsettings FindGain(int quadIndex, CBsettings cb, double gainStep)
        {
            // The target is a fraction of full scale. Example: TargetOffset 0.5 gives a target
            // mean of 127.5.
            double desiredBrightness = 255.0*settings.TargetOffset;

            double originalGain = cb.gain;
            double gain = originalGain;

            double offset = cb.offset;
            HistogramDescriptor hist = null;

            Logger.Log("FindGain - Start: offset=" + offset + "; gain=" + gain);
            // Only the offset is set here; gain is set inside the loop, so the detector offset
            // stays fixed while gain climbs.
            SetOffset(quadIndex, offset);
            for (int i = 0; i < 10; i++)
            {
                AbortIfRequested();
                Progress = Progress + 0.005;
                // Gain beyond 100 makes SetGainAndOffset throw, so a coarse step of 20 can only
                // reach i = 5; past that the last gain tried is kept.
                gain = originalGain + i*gainStep;
                if (gain > 100.0)
                {
                    gain = gain - gainStep;
                    break;
                }
                SetGain(quadIndex, gain);
                hist = GetHistogram(quadIndex);

                Logger.Log("FindGain " + i + ". gain:" + gain + "; mean:" + hist.Mean +
                                  "; s^2=" + hist.Sigma2 + "; minmax=" + (hist.MaxBinIndex - hist.MinBinIndex));

                // Example: with a start of 0 and a step of 20, means at or below target at 0, 20
                // and 40 and above it at 60 give 40. The histogram returned is the one measured at
                // 60, not at the returned gain.
                if (hist.Mean > desiredBrightness)
                {
                    // Set the gain back to the last value before it went too high
                    gain = Math.Max(0.0, gain - gainStep);
                    Logger.Log("FindGain - histogram mean higher than target brightness, lowering gain to {0}", gain);
                    break;
                }
            }
            return new CBsettings(offset, gain, hist);
        }

        /// <summary>
        /// All detector access in this class goes through DetectorHelper with the beam type from
        /// settings and the given display index.
        /// </summary>
        private Detector GetActiveDetector(int quadIndex)
        {
            return DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(settings.BeamType, quadIndex);
        }

        /// <summary>
        /// Calibration uses its own fixed scan. It must be applied before each calibration, because
        /// PerformPPKACB applies different scan settings afterwards.
        /// </summary>
        private void SetCalibrationScanning(int quadIndex)
        {
            ScanSettings scanSettings = new ScanSettings
            {
                ColorDepth = LocalSettings.CalibrationResolution.BitDepth,
                DwellTime = new Time(LocalSettings.CalibrationDwellTime),
                Filter = LocalSettings.CalibrationFilter,
                LineIntegration = LocalSettings.CalibrationLineIntegration,
                NumberOfFrames = LocalSettings.CalibrationNumberOfFrames,
                ReducedArea = TypeConvertor.ToWindowsRect(LocalSettings.CalibrationRALocation),
                ScanInterlacing = LocalSettings.CalibrationScanInterlacing,
                ScanMode = Fei.Applications.SAL.ScanMode.Live,
                ScanResolution = new Fei.Applications.SAL.ScanResolution(LocalSettings.CalibrationResolution.Width,
                    LocalSettings.CalibrationResolution.Height),
            };
            
            ImageDataSource(settings.BeamType, quadIndex).ApplyCurrentScanSettings(scanSettings);

            // The histogram rectangle follows the calibration area so that measurements cover only
            // the scanned region.
            acquisitionRectangle = TypeConvertor.GetReducedAreaLocationInPixels(
                LocalSettings.CalibrationRALocation, LocalSettings.CalibrationResolution);

            currentNumberOfFrames = LocalSettings.CalibrationNumberOfFrames;
            currentWaitFrames = LocalSettings.CalibrationWaitFrames;
        }

        private ReturnResult FindIdealGainAndOffset(int quadIndex)
        {
            // The search starts from the black-side offset and a gain 12 below the calibrated gain
            // (not below 0), with a first gain step of 10. Example: a calibrated gain of 50 starts
            // at 38.
            CBsettings res = FindAutoGainOffset(quadIndex,
                new CBsettings(calibrationValues.OffsetMin, Math.Max(0.0, calibrationValues.Gain - 12.0)),
                10.0);
            ReturnResult ret = ReturnResult.Ok;

            Progress = 0.67;
            // Find out what change is required to optimize mean brightness for this image set

            if (settings.OptimizeForBrightness)
            {
                ret = OptimizeForBrightness(quadIndex, res.histogram,
                    settings.MaxSaturatedBlackPixelsPct, settings.MaxSaturatedWhitePixelsPct);
            }
            else
            {
                // Optimize for contrast. The brightness value was optimized in the
                // first iteration when the values were calculated.  Now, the 
                // choice was made in the dialog box whether to accept brightness
                // or focus on contrast.
                ret = OptimizeForContrast(quadIndex, res.histogram,
                    settings.MaxSaturatedBlackPixelsPct, settings.MaxSaturatedWhitePixelsPct);
            } // if optimizeForBrightness

            Progress = 0.84;

            // A final pass adjusts only the offset from the detector's current values, in steps
            // starting at 1.0, to pull the mean back to the target after the one-shot correction.
            res = FindOffsetOnly(quadIndex, 1.0);

            Progress = 1.0;
            return ret;
        }

        private CBsettings FindAutoGainOffset(int quadIndex, CBsettings cb, double gainStep)
        {
            // Each time a step overshoots the target, the next step is halved. Example: 38 → 48
            // overshoots, so the step becomes 5, then 48 → 43.
            double stepInc = 2.0; // The gain step is multiplied/divided by this value each iteration
            double desiredBrightness = 255.0*settings.TargetOffset;

            double gain = cb.gain;
            double offset = cb.offset;

            Logger.Log("Start FindAutoGainOffset: offset={0:F1}; gain={1:F1}; step={2:F1}", offset, gain, gainStep);
            // Offset stays fixed at the start value for the whole search, and only gain moves.
            SetGainAndOffset(quadIndex, gain, offset);

            HistogramDescriptor hist = GetHistogram(quadIndex);
            CBsettings.AgoResult res = CBsettings.AgoResult.Failed;

            // At most 20 adjustments are made. If neither the mean tolerance nor the clipping test
            // stops the loop, the result stays Failed and the last gain and histogram are
            // returned.
            for (int i = 0; i < 20; i++)
            {
                AbortIfRequested();
                Progress = Progress + 0.0083333333333333332;
                int minIndex = FindMinClipBin(hist, settings.MaxSaturatedBlackPixelsPct);
                // maxIndex comes from the histogram taken before this iteration's gain change, so
                // the clipping test reacts to the image already measured.
                int maxIndex = FindMaxClipBin(hist, settings.MaxSaturatedWhitePixelsPct);

                Logger.Log("FindAutoGainOffset {0}.gain={1:F1}; mean={2:F1}; delta={3}", i, gain, hist.Mean,
                                  hist.MaxBinIndex - hist.MinBinIndex);

                double diff = hist.Mean - desiredBrightness;
                // The mean must fall strictly within MaximumMeanError gray levels of the target.
                if (Math.Abs(diff) < settings.MaximumMeanError)
                {
                    res = CBsettings.AgoResult.GainOk;
                    break;
                }
                bool isLow = diff < 0.0;
                if (isLow)
                {
                    gain += gainStep;
                }
                else
                {
                    gain -= gainStep;
                }

                // clipped to white within the allowed saturated percentage
                if (maxIndex >= 254)
                {
                    gain = gain - gainStep;
                    SetGain(quadIndex, gain);
                    hist = GetHistogram(quadIndex);
                    res = CBsettings.AgoResult.Clipping;
                    break;
                }
                SetGain(quadIndex, gain);
                hist = GetHistogram(quadIndex);
                diff = hist.Mean - desiredBrightness;
                // A sign change between the difference before and after the step means the target
                // was crossed.
                if ((isLow && diff > 0.0) || (!isLow && diff < 0.0))
                {
                    gainStep = gainStep/stepInc;
                }
            }
            return new CBsettings(offset, gain, hist) {result = res};
        }

        // Attempts to reduce the offset so mean brightness is as close as possible to the targe brightness
        private CBsettings FindOffsetOnly(int quadIndex, double offsetStep)
        {
            double desiredBrightness = 255.0*settings.TargetOffset;

            // Both values keep 0.0 if the detector reports none. The return value of
            // GetGainAndOffset is not checked here.
            double offset = 0.0;
            double gain = 0.0;
            GetGainAndOffset(quadIndex, ref gain, ref offset);

            HistogramDescriptor hist = GetHistogram(quadIndex);

            for (int i = 0; i < 20; i++)
            {
                AbortIfRequested();
                Progress = Progress + 0.0083333333333333332;
                double diff = hist.Mean - desiredBrightness;
                bool isLow = diff < 0.0;
                FindMinClipBin(hist, settings.MaxSaturatedBlackPixelsPct);
                FindMaxClipBin(hist, settings.MaxSaturatedWhitePixelsPct);

                Logger.Log("offset {0}.offset={1:F1}; mean={2:F1}; delta={3}", i, offset, hist.Mean,
                                  hist.MaxBinIndex - hist.MinBinIndex);

                // This uses the same tolerance test as FindAutoGainOffset. The difference is
                // measured on the histogram from the previous step (or the first one).
                if (Math.Abs(diff) < settings.MaximumMeanError)
                {
                    break;
                }

                if (isLow)
                {
                    offset += offsetStep;
                }
                else
                {
                    offset -= offsetStep;
                }
                SetOffset(quadIndex, offset);

                hist = GetHistogram(quadIndex);
                diff = hist.Mean - desiredBrightness;
                if ((isLow && diff > 0.0) || (!isLow && diff < 0.0))
                {
                    // On overshoot the step shrinks by a factor of 1.5. Example: 1.0, then about
                    // 0.667, then about 0.444.
                    offsetStep = offsetStep/1.5;
                }
            }

            Logger.Log("gain Last histogram: mean:" + hist.Mean + ";s^2=" + hist.Sigma2 + ";minmax=" +
                              (hist.MaxBinIndex - hist.MinBinIndex));
            // Gain is returned unchanged from what the detector reported, and only the offset
            // moves in this pass.
            return new CBsettings(offset, gain, hist) {result = CBsettings.AgoResult.OK};
        }

        // mean is used to calculate initial gain and the max clip threshhold for
        // detector adjustment.
        //
        // Fine tune gain calibration so mean brightness is available in the middle
        // of prescribed available brightness.
        private ReturnResult OptimizeForBrightness(int quadIndex, HistogramDescriptor histogram,
            double clipMinimum, double clipMaximum)
        {
            int minIndex = FindMinClipBin(histogram, clipMinimum);
            Progress = Progress + 0.041666666666666664;
            int maxIndex = FindMaxClipBin(histogram, clipMaximum);
            Progress = Progress + 0.041666666666666664;
            // Without OptimizeGainForBrightness the distance is never below 127, so gainFactor is
            // at most 1 and gain can only drop or stay. With the option, the wider side of the
            // histogram around the mean is stretched to 127 levels.
            double maxDistanceFromMean = Math.Max(127.0, maxIndex - histogram.Mean);
            if (settings.OptimizeGainForBrightness)
            {
                maxDistanceFromMean = Math.Max(histogram.Mean - minIndex, maxIndex - histogram.Mean);
            }
            // Example: mean 100, min bin 20, max bin 200 and the option set give a distance of
            // 100, a factor of 1.27 and about +2.08 dB. The offset shift is (127 − 127) * span /
            // 255 = 0. Without the option the factor is 1, 0 dB, and the shift is 27 * span / 255.
            double gainFactor = 127.0/maxDistanceFromMean;
            double gainDB = 20.0*Math.Log10(gainFactor);
            // A shift in gray levels is turned into offset units through the calibrated offset
            // span: 255 gray levels equal OffsetMax − OffsetMin. This is why offset calibration
            // must have run first.
            double offsetDelta = (127.0 - gainFactor*histogram.Mean)*(calibrationValues.OffsetMax - calibrationValues.OffsetMin)/255.0;
            Logger.Log("B opt Histogram start: mean={0:F1}, min={1}, max={2}", histogram.Mean, minIndex, maxIndex);
            Logger.Log("B opt Detector delta: gain={0:F2}(log:{1:F2}); offset:{2:F2}", gainFactor, gainDB, offsetDelta);
            double gain = 0.0;
            double offset = 0.0;
            if (!GetGainAndOffset(quadIndex, ref gain, ref offset))
            {
                throw new AflException("Unable to get current gain and offset in OptimizeForBrightness");
            }
            // The decibel value is added directly to the detector gain setting. SetGainAndOffset
            // throws if the sum leaves 0–100.
            double newGain = gain + gainDB;
            double newOffset = offset + offsetDelta;
            SetGainAndOffset(quadIndex, newGain, newOffset);
            Logger.Log("B opt Detector (prev/actual) gain={0:F1}/{1:F1}, offset={2:F1}/{3:F1}",
                gain, newGain, offset, newOffset);

            // Acquire new histogram
            HistogramDescriptor postOptimizeHistogram = GetHistogram(quadIndex);
            // The histogram after correction is only logged; the method returns Ok whatever it
            // shows.
            minIndex = FindMinClipBin(postOptimizeHistogram, settings.MaxSaturatedBlackPixelsPct);
            Progress = Progress + 0.041666666666666664;
            maxIndex = FindMaxClipBin(postOptimizeHistogram, settings.MaxSaturatedWhitePixelsPct);
            Progress = Progress + 0.041666666666666664;

            Logger.Log("B opt Histogram after: mean={0:F1}, min={1}, max={2}", postOptimizeHistogram.Mean, minIndex, maxIndex);
            return ReturnResult.Ok;
        }

        // mean is used to calculate initial gain and the max clip threshhold for
        // detector adjustment.
        //
        // Find histogram peaks and calculate gain required to get the results within high and low
        // SAT percentage
        private ReturnResult OptimizeForContrast(int quadIndex, HistogramDescriptor histogram,
            double clipMinimum, double clipMaximum)
        {
            int minIndex = FindMinClipBin(histogram, clipMinimum);
            Progress = Progress + 0.041666666666666664;
            int maxIndex = FindMaxClipBin(histogram, clipMaximum);
            Progress = Progress + 0.041666666666666664;
            // 90% of the clip-bin span is stretched to 255 levels. Example: bins 30 to 200 give
            // 153 and a factor of about 1.667, which is about +4.44 dB.
            double maxDistanceFromMean = 0.9*(maxIndex - minIndex);
            double gainFactor = 255.0/maxDistanceFromMean;
            double gainDB = 20.0*Math.Log10(gainFactor);
            // The dark clip bin, scaled by the gain factor, is converted to offset units through
            // the calibrated span and subtracted, so dark pixels move down toward 0. Example: bin
            // 30, factor 1.667 and span 40 give about 7.84.
            double offsetDelta = gainFactor*minIndex *
                                 (calibrationValues.OffsetMax - calibrationValues.OffsetMin) / 255.0;

            Logger.Log("Last good histogram: mean={0:F2}, min={1}, max={2}", histogram.Mean, minIndex, maxIndex);
            Logger.Log("Detector change: gain={0:F2}({1:F2}); offset:{2:F2}", gainFactor, gainDB, offsetDelta);
            double gain = 0.0;
            double offset = 0.0;
            if (!GetGainAndOffset(quadIndex, ref gain, ref offset))
            {
                throw new AflException("Unable to get current gain and offset in OptimizeForContrast");
            }
            double newGain = gain + gainDB;
            double newOffset = offset - offsetDelta;
            SetGainAndOffset(quadIndex, newGain, newOffset);
            Logger.Log("gain={0:F2}/{1:F2}, offset={2:F2}/{3:F2}",
                gain, newGain, offset, newOffset);

            // Acquire image and compare the results
            HistogramDescriptor postOptimizeHistogram = GetHistogram(quadIndex);
            minIndex = FindMinClipBin(postOptimizeHistogram, settings.MaxSaturatedBlackPixelsPct);
            Progress = Progress + 0.041666666666666664;
            maxIndex = FindMaxClipBin(postOptimizeHistogram, settings.MaxSaturatedWhitePixelsPct);
            Progress = Progress + 0.041666666666666664;

            Logger.Log("Final histogram: mean={0:F2}, min={1}, max={2}", postOptimizeHistogram.Mean, minIndex, maxIndex);
            // The achieved mean becomes the new target. FindOffsetOnly then keeps it, and
            // ShouldCalibrateGain compares the next run's target against the gain calibration's
            // target.
            settings.TargetOffset = postOptimizeHistogram.Mean/255.0;

            return ReturnResult.Ok;
        }

        private int FindMinClipBin(HistogramDescriptor hist, double clipMaximum)
        {
            float partialsum = 0;
            // The clip value is multiplied directly by the total count. Example: SumBins 10000 and
            // 0.01 give 100, so the first bin from the dark end whose running sum reaches 100 is
            // returned. A value of 0 always returns bin 0.
            float cutvalue = (float) clipMaximum*hist.SumBins;
            for (int i = 0; i < 256; i++)
            {
                AbortIfRequested();
                partialsum += hist.histogram[i, 0];
                if (partialsum >= cutvalue)
                {
                    return i;
                }
            }
            // Reached only if the cumulative count never reaches the cut value, for example when
            // the clip value is above 1.
            return 0;
        }

        private int FindMaxClipBin(HistogramDescriptor hist, double clipMaximum)
        {
            float partialsum = 0;
            float cutvalue = (float) clipMaximum*hist.SumBins;
            // This mirrors FindMinClipBin, counting from bin 255 downward. A clip value of 0
            // always returns 255, and so does a cut value that is never reached.
            for (int i = 255; i >= 0; i--)
            {
                AbortIfRequested();
                partialsum += hist.histogram[i, 0];
                if (partialsum >= cutvalue)
                {
                    return i;
                }
            }
            return 255;
        }

        private void SetGain(int quadIndex, double value)
        {
            SetGainAndOffset(quadIndex, value, null);
        }

        private void SetOffset(int quadIndex, double value)
        {
            SetGainAndOffset(quadIndex, null, value);
        }

        /// <summary>
        /// Both values are range-checked (0 to 100 inclusive) before the detector is touched, so a
        /// bad value leaves gain and offset both unchanged. A null value keeps the detector's
        /// present setting.
        /// </summary>
        private void SetGainAndOffset(int quadIndex, double? gain, double? offset)
        {
            if (gain != null)
            {
                if (gain.Value < 0 || gain.Value > 100.0)
                {
                    throw new AflException(
                        string.Format("Algorithm requested to set gain value to {0}, algorithm is incorrect", gain.Value));
                }
            }
            if (offset != null)
            {
                if (offset.Value < 0 || offset.Value > 100.0)
                {
                    throw new AflException(
                        string.Format("Algorithm requested to set offset value to {0}, algorithm is incorrect",
                            offset.Value));
                }
            }
            Detector activeDetector = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(settings.BeamType, quadIndex);
            if (gain != null)
            {
                activeDetector.Gain = gain.Value;
            }
            if (offset != null)
            {
                activeDetector.Offset = offset.Value;
            }
            // The changed detector object must be written back through the helper; setting its
            // properties alone is not shown to reach the hardware.
            DetectorHelper.SetDetectorHACKProblemWithPlatformAndSAL(settings.BeamType, activeDetector, quadIndex);
        }

        /// <summary>
        /// A missing value leaves that reference argument unchanged while the other is still filled
        /// in, and the result is false if either is missing.
        /// </summary>
        private bool GetGainAndOffset(int quadIndex, ref double gain, ref double offset)
        {
            bool validInfo = true;
            Detector activeDetector = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(settings.BeamType, quadIndex);
            if (activeDetector.Gain != null)
            {
                gain = activeDetector.Gain.Value;
            }
            else
            {
                validInfo = false;
            }
            if (activeDetector.Offset != null)
            {
                offset = activeDetector.Offset.Value;
            }
            else
            {
                validInfo = false;
            }
            return validInfo;
        }

        private HistogramDescriptor GetHistogram(int quadIndex)
        {
            // Abort is checked around the image acquisition and the histogram step, so a long
            // acquisition cannot delay a requested abort beyond one step.
            AbortIfRequested();
            AdornedImage img = GetImage(quadIndex);
            AbortIfRequested();
            HistogramDescriptor hist = Statistics.GetPPKsHistogramFromAdornedImage(img);
            AbortIfRequested();
            return hist;
        }

        private AdornedImage GetImage(int quadIndex)
        {
            if (settings.DetectorStabilizationTime > 0)
            {
                // Sleeps before every measurement so the detector can settle after the last gain
                // or offset change. This delay is added to every step of every search.
                Thread.Sleep(settings.DetectorStabilizationTime);
            }

            AbortIfRequested();
            if (currentWaitFrames != 0) // in case we're using FI and the scan is continuous, we don't get the first image on quad 1
            {
                // The image acquired here is discarded. It only lets the requested wait frames
                // pass, so the measured image reflects the new detector values.
                AcquisitionHelper.GetImage(settings.BeamType, quadIndex, currentWaitFrames, 10.0, 8);
            }

            // With a rectangle set, only that pixel area is returned for the histogram; otherwise
            // the whole frame is.
            if (acquisitionRectangle.HasValue)
            {
                return AcquisitionHelper.GetImagePart(settings.BeamType, acquisitionRectangle.Value, quadIndex, currentNumberOfFrames, 10.0, 8);
            }
            else
            {
                return AcquisitionHelper.GetImage(settings.BeamType, quadIndex, currentNumberOfFrames, 10.0, 8);
            }
        }
    } // AutoContrastBrightness
}

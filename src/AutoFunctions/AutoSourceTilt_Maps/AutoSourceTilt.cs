/*
 * Tunes the electron beam's source tilt by running a short list of trials, each with its own
 * detector gain and offset. Each trial resets the tilt and crossover zoom, waits until a spot is
 * detected, narrows the gain, bisects the zoom, then moves the tilt step by step toward a target
 * pixel that depends on the zoom. Each stage adds to the trial's score. StartInternal saves the
 * scan mode, detector, gain, offset, resolution, dwell time, zoom and LUT, switches to TDS
 * scanning and runs the trials. Its finally block puts all of that back, so only the source tilt
 * can stay changed, and only when the best trial ended Ok or Unreliable. The trials share the spot
 * estimator, the gain-correction iteration budget and the Steps list, whose per-trial progress is
 * combined into the overall Progress.
 */
using Fei.Applications.SAL;
using Fei.Common.Quantities;
using AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.LocalSettings;
using AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Fei.Imaging;
using Fei.Common.Metadata;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps
{
    /// <summary>
    /// Aligns the source tilt so that the beam crossover spot ends up at the expected position in the image.
    /// It works under the assumption, that the beam tilt is already centered.
    /// For each tried gain and offset setting it:
    /// 1. sets the gain and offset and takes images until the spot can be seen
    /// 2. searches by bisection for the lowest gain at which the spot stays visible
    /// 3. changes the crossover zoom until the spot size is within the limits
    /// 4. iteratively changes the source tilt until the spot center is close enough to the target position
    /// The result of the setting with the best score is used.
    /// </summary>
    class AutoSourceTilt : AutoFunction<AutoSourceTiltSettings>
    {
        public AutoSourceTiltLocalSettings LocalSettings { get; private set; }
        /// <summary>
        /// Created anew in each StartInternal from MinimalSpotThreshold; every image-analysis
        /// helper below depends on it, so nothing may acquire spot data before StartInternal has
        /// set it.
        /// </summary>
        SpotCharacteristicsEstimator spotCharacteristicsEstimator;

        /// <summary>
        /// Result of comparing a measured spot size with CrossOverSizeMin and CrossOverSizeMax;
        /// None means the size is within both limits and ends zoom calibration.
        /// </summary>
        private enum SpotSizeChangeDirection
        {
            None,
            Grow,
            Shrink
        }

        /// <summary>
        /// Trials in the order they were added; each one's Order is its index here and is used to
        /// turn its own progress into overall Progress.
        /// </summary>
        List<StepParams> Steps { get; } = new List<StepParams>();

        /// <summary>
        /// Static, so it is shared by all instances and built only by the first constructor that
        /// finds it null; the gain and offset stored in these detectors come from that first
        /// instance's settings.
        /// </summary>
        static List<Detector> favouredDetectors;
        /// <summary>
        /// Iteration budget for the gain bisection in CorrectGain; reloaded from LocalSettings at
        /// each start, replaced by the ETD-specific value when EnsureFavouredDetector switches to
        /// ETD, and a value of zero skips gain correction entirely.
        /// </summary>
        int gainAndOffsetCorrectionMaxIterations;
        /// <summary>
        /// Holds the display's LUT from before the run so the finally block in StartInternal can
        /// put it back.
        /// </summary>
        LutStorage lutStorage;

        public AutoSourceTilt(AutoSourceTiltLocalSettings localSettings)
        {
            LocalSettings = localSettings;
            // Settings are loaded before InitializeDetectors, which reads settings.Gain and
            // settings.Offset when it builds the detector list.
            ResetSettings();
            InitializeDetectors();
        }

        /// <summary>
        /// Builds the list only while the static field is null, in the order TLD, ETD, instrument
        /// detector, which is also the order EnsureFavouredDetector tries them in.
        /// </summary>
        private void InitializeDetectors()
        {
            if (favouredDetectors == null)
            {
                DetectorTLD newTLD = new DetectorTLD
                {
                    Gain = settings.Gain,
                    Offset = settings.Offset,
                    Detectormode = DetectorMode.AveragingSuperSampling,
                };
                DetectorETD newETD = new DetectorETD
                {
                    Gain = settings.Gain,
                    Offset = settings.Offset,
                    Detectormode = DetectorMode.AveragingSuperSampling,
                };
                // Unlike the other two, the instrument detector uses Custom mode rather than
                // averaging super-sampling.
                Detector insDet = new Detector
                {
                    DetType = DetectorType.InstrumentDetector,
                    Detectormode = DetectorMode.Custom,
                    Gain = settings.Gain,
                    Offset = settings.Offset,
                };


                favouredDetectors = new List<Detector> { newTLD, newETD, insDet };
            }
        }

        public override void ResetSettings()
        {
            Settings = new AutoSourceTiltSettings(typeof(AutoSourceTiltSettings).Namespace + @".AutoSourceTilt.xml");
        }

        /// <summary>
        /// The try block builds and runs the trials, and the catch blocks restore only the source
        /// tilt. The finally block restores everything else on every exit path, including abort and
        /// rethrown exceptions.
        /// </summary>
        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(LocalSettings);
            spotCharacteristicsEstimator = new SpotCharacteristicsEstimator(LocalSettings.MinimalSpotThreshold);
            Progress = 0.0;
            // Reset on every run because an earlier run may have replaced it with the ETD budget.
            gainAndOffsetCorrectionMaxIterations = LocalSettings.GainAndOffsetCorrectionMaxIterations;
            // Captured before anything changes; used as the starting tilt of every trial and
            // written back whenever no trial succeeds.
            DoublePair oldSourceTilt = Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue.ToDoublePair();
            Fei.Applications.SAL.ScanMode oldScanMode = Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode;
            // The saved mode is written back in the finally block, so a run started in TDS ends in
            // Preview instead.
            if (oldScanMode == Fei.Applications.SAL.ScanMode.TDS) // just to be sure
            {
                oldScanMode = Fei.Applications.SAL.ScanMode.Preview;
                Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = oldScanMode;
            }
            // Captured before EnsureFavouredDetector may switch detectors, so setting it back in
            // the finally block also returns to the original detector type.
            Detector oldDetector = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(BeamType.ElectronBeam, DisplayIndex);
            double? oldGain = oldDetector.Gain;
            double? oldOffset = oldDetector.Offset;
            ImageResolution oldResolution = new ImageResolution(Microscope.Beams.ElectronBeam.Scanning.Resolution.Width, Microscope.Beams.ElectronBeam.Scanning.Resolution.Height, Microscope.Beams.ElectronBeam.Scanning.ColorDepth);
            Time oldDwellTime = Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue;
            double oldZoom = Microscope.Beams.ElectronBeam.CrossOverZoom.ActualValue;
            Fei.Applications.SAL.Imaging.IImageDataSource imageDataSource = ElectronImageDataSource(DisplayIndex);

            // The LUT is stored, then reset to default for the acquisitions; the finally block
            // restores the stored state.
            lutStorage = new LutStorage();
            lutStorage.StoreState(imageDataSource.LUT);
            LutStorage.ResetToDefault(imageDataSource.LUT);
            try
            {
                // True means the current detector stays selected, either because it is already
                // favoured or because no switch succeeded; only then is its own gain and offset
                // worth trying as the first trial.
                bool includedCurrentDetector = EnsureFavouredDetector(oldDetector);
                ClearSteps();
                if (includedCurrentDetector)
                {
                    // Trials are added as current gain/offset (only if kept), settings
                    // gain/offset, then the failing gain/offset, giving Orders 0..2 or 0..1.
                    AddStep(new StepParams(oldSourceTilt, oldGain, oldOffset));
                }
                AddStep(new StepParams(oldSourceTilt, settings.Gain, settings.Offset));
                AddStep(new StepParams(oldSourceTilt, LocalSettings.FailingGain, LocalSettings.FailingOffset));

                // Dwell time, resolution and bit depth are applied before acquisition starts;
                // GetGaussedImage later requests images at settings.Resolution.BitDepth, matching
                // what is set here.
                Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue = new Time(settings.DwellTime);
                ScanSettings currentScanSettings = imageDataSource.ReadCurrentScanSettings();
                currentScanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                currentScanSettings.ColorDepth = settings.Resolution.BitDepth;
                imageDataSource.ApplyCurrentScanSettings(currentScanSettings);
                imageDataSource.StartAcquiring();

                Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = Fei.Applications.SAL.ScanMode.TDS;

                StepParams bestStep = null;
                // Every trial runs even after a good one; a trial that throws is marked Error with
                // score 0, while an abort leaves the loop through the outer AbortException
                // handler.
                foreach (StepParams step in Steps)
                {
                    try
                    {
                        FindIdealSourceTiltValue(step);
                        // The strict comparison keeps the earlier trial on a tie. Scores add up as
                        // 10 for gain correction, 20 for a zoom that reached the size limits and
                        // 60 for convergence. A trial scoring 90 therefore beats one scoring 30.
                        if (bestStep == null || bestStep.Score < step.Score)
                        {
                            bestStep = step;
                        }
                    }
                    catch (AbortException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, "Exception while trying to find source tilt for gain {0} and offset {1}", step.Gain, step.Offset);
                        step.Result = AutoFunctionResult.Error;
                        step.Score = 0.0;
                    }
                }

                if (bestStep != null)
                {
                    if (bestStep.Result == AutoFunctionResult.Ok || bestStep.Result == AutoFunctionResult.Unreliable)
                    {
                        // Later trials moved the tilt again, so the winner's FinalSourceTilt must
                        // be written back here.
                        Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = bestStep.FinalSourceTilt.ToWindowsPoint();
                        return bestStep.Result;
                    }
                }

                // Reached when every trial threw, or when the best-scoring trial ended with Error.
                Logger.Log("Could not find source tilt for any setting. Restoring original values.");
                RestoreOriginalSettings(oldSourceTilt);
                return AutoFunctionResult.Error;
            }
            catch (AbortException)
            {
                // An abort restores the tilt and reports Abort instead of propagating; the finally
                // block still runs.
                RestoreOriginalSettings(oldSourceTilt);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                RestoreOriginalSettings(oldSourceTilt);
                throw;
            }
            finally
            {
                // Acquisition stops first. Then zoom, detector, scan mode, resolution, depth and
                // LUT go back, the scan settings are applied, and the dwell time is restored last.
                imageDataSource.StopAcquiring();
                Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = oldZoom;
                oldDetector.Gain = oldGain;
                oldDetector.Offset = oldOffset;
                DetectorHelper.SetDetectorHACKProblemWithPlatformAndSAL(BeamType.ElectronBeam, oldDetector, DisplayIndex);
                ScanSettings currentScanSettings = imageDataSource.ReadCurrentScanSettings();
                currentScanSettings.ScanMode = oldScanMode;
                currentScanSettings.ScanResolution = new ScanResolution(oldResolution.Width, oldResolution.Height);
                currentScanSettings.ColorDepth = oldResolution.BitDepth;
                lutStorage.RestoreState(imageDataSource.LUT);
                imageDataSource.ApplyCurrentScanSettings(currentScanSettings);
                Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue = oldDwellTime;
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            // Reports the tilt target as it stands after the run, whichever branch set it.
            return string.Format("Source Tilt = {0}", Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue);
        }

        private void AddStep(StepParams step)
        {
            // Order is the count before adding, so indices run from 0 without gaps.
            step.Order = Steps.Count;
            Steps.Add(step);
            step.ProgressChanged += Step_ProgressChanged;
        }

        private void ClearSteps()
        {
            // Unsubscribing keeps steps from an earlier run from writing into Progress after they
            // are dropped.
            foreach (StepParams step in Steps)
            {
                step.ProgressChanged -= Step_ProgressChanged;
            }
            Steps.Clear();
        }

        private void Step_ProgressChanged(object sender, EventArgs e)
        {
            StepParams step = sender as StepParams;
            // Each trial owns an equal share of the whole. For example, with three trials and the
            // second (Order 1) at 0.6, Progress is (1 + 0.6) / 3 ≈ 0.53.
            Progress = (step.Order + step.Progress) / Steps.Count;
        }

        private void RestoreOriginalSettings(DoublePair oldSourceTilt)
        {
            // Only the tilt is restored here; every other saved value is handled by the finally
            // block in StartInternal.
            Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = oldSourceTilt.ToWindowsPoint();
        }

        /// <summary>
        /// Detectors are matched by DetType only. It returns false only after SetDetector has
        /// accepted an installed favoured detector, taking the first one in list order. A rejected
        /// detector's exception is swallowed and the next one is tried. Choosing ETD also switches
        /// the gain-correction budget.
        /// </summary>
        public bool EnsureFavouredDetector(Detector currentDetector)
        {
            //first check if the current detector is already a favoured one
            if (favouredDetectors.Exists(x => (x.DetType == currentDetector.DetType)))
            {
                return true;
            }
            // Favoured detectors not in this installed list are never tried.
            var installedDetectors = Infrastructure.SalAccess.Get.Imaging.DetectorManager.AvailableDetectorTypes(BeamType.ElectronBeam);
            //now check if we an use some of the favorued detectors
            foreach (var det in favouredDetectors.Where(x => installedDetectors.Contains(x.DetType)).ToList())
            {
                try
                {
                    Microscope.Imaging.DetectorManager.SetDetector(BeamType.ElectronBeam, det, DisplayIndex);
                    if (det.DetType == DetectorType.ETD)
                    {
                        gainAndOffsetCorrectionMaxIterations = LocalSettings.GainAndOffsetCorrectionMaxIterationsForETD;
                    }
                    return false;
                }
                catch (Exception)
                {
                    //pass
                }
            }
            Logger.Log(Severity.Warning, "Current detector {0} is not a favoured one, but I wasn't able to switch to any favoured detector.", currentDetector.DetType.ToString());
            return true;
        }

        private void FindIdealSourceTiltValue(StepParams step)
        {
            // Every step starts from the same initial crossover zoom and source tilt, so results of
            // earlier steps do not carry over.
            Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = step.StartingSourceTilt.ToWindowsPoint();
            // Zoom is set to the same initial value that CalibrateZoom receives as its starting
            // point below, so its first bisection interval is built around the real zoom.
            Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = LocalSettings.InitialCrossOverZoom;
            // Throws when no valid spot appears, which StartInternal turns into an Error result
            // for this trial.
            SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics = InitializeGainAndOffset(step);
            step.Progress = 0.15;

            // With a zero budget, the gain stays at the trial's initial value and the trial gets
            // no gain-correction score.
            if (gainAndOffsetCorrectionMaxIterations != 0) //to be able to implement different strategy for detectors
            {
                spotCharacteristics = CorrectGain(step, spotCharacteristics);
            }
            step.Progress = 0.3;
            spotCharacteristics = CalibrateZoom(step, LocalSettings.InitialCrossOverZoom, spotCharacteristics);
            step.Progress = 0.45;
            step.Progress = 0.6;
            // The stored result decides whether StartInternal may apply this trial's
            // FinalSourceTilt.
            step.Result = MainSearchingCycles(step, spotCharacteristics);
            step.Progress = 0.8;
        }

        /// <summary>
        /// Applies the trial's gain and offset, then keeps taking images while the spot looks
        /// invalid. Each retry adds 1 / max / 6 to progress, so all retries together add at most
        /// one sixth.
        /// </summary>
        private SpotCharacteristicsEstimator.SpotCharacteristics InitializeGainAndOffset(StepParams step)
        {
            Logger.Log("InitializeGainAndOffset - setting gain to {0} and offset to {1}", step.Gain, step.Offset);
            SetGainAndOffset(step.Gain, step.Offset);

            SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics = GetNewImageSpotCharacteristics("InitializeGainAndOffset after gain and offset set", "A1");

            Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "");

            int initializationIterations = 0;
            int maxInitializationIterations = LocalSettings.GainAndOffsetInitializationMaxIterations;

            // The counter is compared before it is incremented. With a maximum of 3, the body runs
            // for iterations 1, 2 and 3. With a maximum of 0, the first image is returned even if
            // it looks invalid.
            while (spotCharacteristics.IndicateWrongImage() && initializationIterations++ < maxInitializationIterations)
            {
                AbortIfRequested();
                step.Progress += 1.0 / maxInitializationIterations / 6.0;
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("InitializeGainAndOffset stabilization {0}", initializationIterations), string.Format("A2_{0:00}", initializationIterations));

                Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "");

                // Only after the last allowed retry does a still-invalid image abort this trial.
                if (initializationIterations >= maxInitializationIterations && spotCharacteristics.IndicateWrongImage())// here we choose second above criteria to prevent the continuation
                {
                    throw new Exception("It seems we have only image with no valid information inside");
                }
            }

            return spotCharacteristics;
        }

        /// <summary>
        /// Bisects gain between 0 and the current gain, keeping the upper bound at the lowest gain
        /// where the spot was seen. For example, starting at 0.8 with budget 3: 0.4 visible gives
        /// max 0.4, 0.2 invalid gives min 0.2, and 0.3 visible gives max 0.3, which is the gain
        /// finally set.
        /// </summary>
        private SpotCharacteristicsEstimator.SpotCharacteristics CorrectGain(StepParams step, SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            // Throws InvalidOperationException when the current detector has no gain value.
            double currentGain = GetGain();

            if (spotCharacteristics == null)
            {
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("CorrectGain for gain {0}", currentGain), string.Format("A3"));
            }

            int gainCorrectionIterations = 0;
            double maximumGain = currentGain; // we know, that this gain saturates the camera
            double minimumGain = 0.0; // some gain, that does not saturate..BUT CAN SATURATE
            SpotCharacteristicsEstimator.SpotCharacteristics bestSpotCharacteristicsFromCurrentInterval = null;

            while (gainCorrectionIterations++ < gainAndOffsetCorrectionMaxIterations)
            {
                AbortIfRequested();
                step.Progress += 1.0 / gainAndOffsetCorrectionMaxIterations / 6.0;

                double currentTestingGain = (maximumGain + minimumGain) / 2.0;
                SetGain(currentTestingGain);
                SpotCharacteristicsEstimator.SpotCharacteristics testedSpotCharacteristics = GetNewImageSpotCharacteristics(string.Format("CorrectGain for gain {0}", currentTestingGain), string.Format("A3"));
                if (testedSpotCharacteristics.IndicateWrongImage())// maximumGain is known - it is the failing one
                {
                    minimumGain = currentTestingGain;
                    Logger.Log("gain correction - we have lost the spot, increasing gain to interval ({0}, {1}>", minimumGain, maximumGain);
                }
                else
                {
                    maximumGain = currentTestingGain;
                    bestSpotCharacteristicsFromCurrentInterval = testedSpotCharacteristics;
                    Logger.Log("gain correction - we can see the spot, decreasing gain to interval ({0}, {1}>", minimumGain, maximumGain);
                }
            }
            // If no midpoint showed the spot, maximumGain is still the starting gain, so this
            // returns to it.
            SetGain(maximumGain);
            if (bestSpotCharacteristicsFromCurrentInterval == null)
            {
                // Needed because no tested midpoint produced valid characteristics; a fresh image
                // at the restored gain is measured instead.
                bestSpotCharacteristicsFromCurrentInterval = GetNewImageSpotCharacteristics(string.Format("CorrectGain for gain {0}", maximumGain), string.Format("A3"));
            }
            // Added whenever the method completes, whether or not the interval moved.
            step.Score += 10.0;
            return bestSpotCharacteristicsFromCurrentInterval;
        }

        /// <summary>
        /// Bisects crossover zoom within the logical limits. Grow pulls the upper bound down to the
        /// current zoom, and Shrink pushes the lower bound up to it. Each pass tests the midpoint,
        /// until the size is within limits or the interval gets too narrow. It also stops when the
        /// size moves the wrong way, in which case it goes back to the previous zoom and
        /// measurement.
        /// </summary>
        private SpotCharacteristicsEstimator.SpotCharacteristics CalibrateZoom(StepParams step, double initialZoom, SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            double currentZoom = initialZoom;
            if (spotCharacteristics == null)
            {
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("zoomCalibration for zoom {0}", currentZoom), string.Format("A5"));
            }
            SpotSizeChangeDirection spotSizeChangeDirection = GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size);
            var logicalCrossOverZoomLimits = Microscope.Beams.ElectronBeam.CrossOverZoom.LogicalLimits;
            double minZoom = logicalCrossOverZoomLimits.Min;
            double maxZoom = logicalCrossOverZoomLimits.Max;
            // Computed once from the full range. For example, limits 0..1 with 0.05 stop the
            // search once the interval is no wider than 0.05.
            double minimalZoomLimitAvailableSpace = (maxZoom - minZoom) * LocalSettings.MinimalZoomLimitsAvailableSpacePct;

            int zoomCalibrationIterations = 0;
            while (spotSizeChangeDirection != SpotSizeChangeDirection.None && maxZoom - minZoom > minimalZoomLimitAvailableSpace)
            {
                zoomCalibrationIterations++;
                AbortIfRequested();
                if (spotSizeChangeDirection == SpotSizeChangeDirection.Grow)
                {
                    maxZoom = currentZoom;
                }
                if (spotSizeChangeDirection == SpotSizeChangeDirection.Shrink)
                {
                    minZoom = currentZoom;
                }

                double newCheckingZoom = minZoom + (maxZoom - minZoom) / 2;
                Logger.Log("Zoom calib. - zoom is {0}, spot center is {1}, spot size is {2}, changing zoom to {3}, changing limits to <{4}, {5}>", currentZoom, spotCharacteristics.Center, spotCharacteristics.Size, newCheckingZoom, minZoom, maxZoom);
                Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = newCheckingZoom;
                SpotCharacteristicsEstimator.SpotCharacteristics oldSpotCharacteristics = spotCharacteristics;
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("zoomCalibration for zoom {0}", newCheckingZoom), string.Format("A5_{0:00}", zoomCalibrationIterations));
                // A wrong move on either axis counts as failure, even if the other axis moved as
                // intended.
                if (spotSizeChangeDirection == SpotSizeChangeDirection.Grow && (oldSpotCharacteristics.Size.X > spotCharacteristics.Size.X || oldSpotCharacteristics.Size.Y > spotCharacteristics.Size.Y)
                    ||
                    spotSizeChangeDirection == SpotSizeChangeDirection.Shrink && (oldSpotCharacteristics.Size.X < spotCharacteristics.Size.X || oldSpotCharacteristics.Size.Y < spotCharacteristics.Size.Y))
                {
                    Logger.Log("Changing of the spot size into direction \"{0}\" failed, returning to the old value and terminating zoom calibration.", spotSizeChangeDirection);
                    Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = currentZoom;
                    spotCharacteristics = oldSpotCharacteristics;
                    break;
                }
                currentZoom = newCheckingZoom;
                spotSizeChangeDirection = GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size);
            }
            Logger.Log("Zoom calib. - final spot center is {0}, spot size is {1}", spotCharacteristics.Center, spotCharacteristics.Size);
            // The 20 points are given only when the final size is inside both limits, not when the
            // search stopped on width or on a failed move.
            step.Score += spotSizeChangeDirection == SpotSizeChangeDirection.None ? 20 : 0;
            return spotCharacteristics;
        }

        /// <summary>
        /// Moves the source tilt until the spot center is within maximumError of the target, or
        /// MaxIterations runs out. The tilt that gave the smallest shift is the one kept and
        /// applied.
        /// </summary>
        private AutoFunctionResult MainSearchingCycles(StepParams step, SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            double currentZoom = Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue;
            DoublePair crossOverCross = LocalSettings.GetCrossOverCrossPosition(currentZoom);
            // The cross position is a fraction of the image; for example, 0.5 × 1024 pixels wide
            // gives a target X of 512.
            DoublePair targetCenter = new DoublePair(settings.Resolution.Width * crossOverCross.X, settings.Resolution.Height * crossOverCross.Y);
            Logger.Log("Our target in pixels is {0}", targetCenter);

            // The tolerance scales with the smaller spot axis; for example, size (40, 30) with 0.2
            // gives 6 px.
            double maximumError = Math.Min(spotCharacteristics.Size.X, spotCharacteristics.Size.Y) * settings.MaxErrorPctSize;

            Logger.Log("Starting source tilt tuning - final spot center is {0}, spot size is {1}, maximum error is {2}", spotCharacteristics.Center, spotCharacteristics.Size, maximumError);

            double firstMeasuredDistance = (targetCenter - spotCharacteristics.Center).Length();
            if (firstMeasuredDistance < maximumError)
            {
                Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, we are already aligned", firstMeasuredDistance, maximumError);
                // Already aligned: the tilt is left unchanged, and FinalSourceTilt keeps the
                // starting tilt set by the constructor.
                step.Score += 60;
                return AutoFunctionResult.Ok;
            }

            Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, aligning", firstMeasuredDistance, maximumError);

            // For example, a 6 px error gives a radius of about 4.24 px.
            double visualCenterRadius = maximumError / Math.Sqrt(2);

            DoublePairValueChangeSizeFromImageShiftLinearPredictor dpv = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(new DoublePair(LocalSettings.BaseSourceTiltStep, LocalSettings.BaseSourceTiltStep), visualCenterRadius, false);

            DoublePair sourceTilt = Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue.ToDoublePair();
            DoublePair lastMeasuredCenter = spotCharacteristics.Center;
            DoublePair currentShift = targetCenter - lastMeasuredCenter;
            // The best pair is tracked apart from the current one because a later iteration can
            // land farther from the target.
            DoublePair bestSourceTilt = new DoublePair(sourceTilt);
            DoublePair bestShift = new DoublePair(currentShift);

            int iteration = 0;
            while (currentShift.Length() > maximumError && iteration++ < LocalSettings.MaxIterations)
            {
                AbortIfRequested();
                step.Progress += 1.0 / LocalSettings.MaxIterations / 6.0;

                DoublePair sourceTiltChangeValue = dpv.GetDoublePairChangeSize(currentShift);
                DoublePair sourceTiltDirectionVector = DoublePairValueHelper.GetDirectionVectorFromShiftVector(currentShift, visualCenterRadius, LocalSettings.PositiveImageShiftToSourceTiltShiftDirection);
                // The predictor gives a size for each axis and the helper gives a direction for
                // each axis; their component products form the change.
                DoublePair usedSourceTiltChange = new DoublePair(sourceTiltChangeValue.X * sourceTiltDirectionVector.X, sourceTiltChangeValue.Y * sourceTiltDirectionVector.Y);
                // Edits usedSourceTiltChange in place so the planned tilt stays just inside the
                // logical limits.
                CorrectSourceTiltChangeByLimits(sourceTilt, usedSourceTiltChange);

                Logger.Log("Iteration: {0}, image shift length: {1:F2}px, vector: {2}, source tilt change to be done: {3}", iteration, currentShift.Length(), currentShift, usedSourceTiltChange);

                // Also updates sourceTilt in place; the returned change may be smaller than
                // planned if setting the tilt failed and was retried.
                usedSourceTiltChange = UpdateCurrentSTAndCorrectChangeWhenClipped(sourceTilt, usedSourceTiltChange);
                // The spot center measured before this change.
                DoublePair previousMeasuredCenter = new DoublePair(lastMeasuredCenter);
                lastMeasuredCenter = GetNewImageSpotCenter(iteration);
                Logger.Log("New image spot center: {0}", lastMeasuredCenter);
                // (0, 0) is what GetNewImageSpotCenter returns for an invalid image; the loop
                // stops and keeps the best tilt so far.
                if (lastMeasuredCenter.X == 0.0 && lastMeasuredCenter.Y == 0.0)
                {
                    break;
                }
                // Feeds the change actually used and the measured movement back to the predictor,
                // which uses them for the next step.
                dpv.RememberRealShiftData(usedSourceTiltChange, previousMeasuredCenter, lastMeasuredCenter);
                currentShift = targetCenter - lastMeasuredCenter;

                // The strict comparison keeps the earlier tilt when two shifts are equally short.
                if (currentShift.Length() < bestShift.Length())
                {
                    bestSourceTilt.CopyValueFrom(sourceTilt);
                    bestShift.CopyValueFrom(currentShift);
                }
            }
            step.FinalSourceTilt = bestSourceTilt;
            // The best tilt, not the last one tried, is left on the hardware and recorded for
            // StartInternal.
            Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = bestSourceTilt.ToWindowsPoint();

            Logger.Log("Final spot shift length: {0:F2}px, vector: {1}", bestShift.Length(), bestShift);
            if (bestShift.Length() < maximumError)
            {
                step.Score += 60;
                return AutoFunctionResult.Ok;
            }
            else
            {
                Logger.Log(Severity.Warning, "We were not able to converge under the given limit {0} within {1} iterations", maximumError, LocalSettings.MaxIterations);
                // No score is added here, so an Unreliable trial scores lower than an Ok one with
                // the same earlier stages.
                return AutoFunctionResult.Unreliable;
            }
        }

        /// <summary>
        /// Each call acquires a new blurred image and logs it under the tag. The estimator may
        /// return a thresholded image through the ref argument, which is logged with "_thr"
        /// appended.
        /// </summary>
        private SpotCharacteristicsEstimator.SpotCharacteristics GetNewImageSpotCharacteristics(string debugDescription, string tag = "")
        {
            RawImage retImage = GetGaussedImage();
            Logger.LogObject(retImage, tag);

            RawImage thrImage = null;
            SpotCharacteristicsEstimator.SpotCharacteristics ret = spotCharacteristicsEstimator.GetSpotCharacteristics(retImage, ref thrImage);
            if (thrImage != null)
            {
                Logger.LogObject(thrImage, tag + "_thr");
            }
            return ret;
        }

        /// <summary>
        /// Returns the center of the beam spot from actual image on the electron beam
        /// </summary>
        private DoublePair GetNewImageSpotCenter(int iteration)
        {
            // An invalid image is reported as (0, 0), which MainSearchingCycles treats as the
            // signal to stop.
            SpotCharacteristicsEstimator.SpotCharacteristics result = GetNewImageSpotCharacteristics(string.Format("iteration {0}", iteration), string.Format("A6_{0:00}", iteration));
            if (result.IndicateWrongImage())
            {
                return new DoublePair(0, 0);
            }
            return result.Center;
        }

        /// <summary>
        /// Edits sTChange in place so currentST + sTChange lands at 0.9999 of a breached limit, one
        /// axis at a time. For example, max X 10, current 9 and change 3 become a change of 9.999 −
        /// 9 = 0.999.
        /// </summary>
        private void CorrectSourceTiltChangeByLimits(DoublePair currentST, DoublePair sTChange)
        {
            Fei.Applications.SAL.Limits<Point> source_tilt_limits = Alignments.ElectronOpticsAlignment.SourceTilt.LogicalLimits;
            DoublePair statc = currentST + sTChange;
            if (statc.X > source_tilt_limits.Max.X)
            {
                sTChange.X = (source_tilt_limits.Max.X * 0.9999) - currentST.X;
            }
            if (statc.Y > source_tilt_limits.Max.Y)
            {
                sTChange.Y = (source_tilt_limits.Max.Y * 0.9999) - currentST.Y;
            }
            if (statc.X < source_tilt_limits.Min.X)
            {
                sTChange.X = (source_tilt_limits.Min.X * 0.9999) - currentST.X;
            }
            if (statc.Y < source_tilt_limits.Min.Y)
            {
                sTChange.Y = (source_tilt_limits.Min.Y * 0.9999) - currentST.Y;
            }
        }

        /// <summary>
        /// Tries to set currentST + sTChange up to OpticsClipRepeatCount times, scaling the change
        /// by OpticsClipRepeatPctChange after each exception. For example, with factor 0.5, a
        /// change of (2, 2) that fails is retried as (1, 1). currentST is overwritten only on
        /// success.
        /// </summary>
        private DoublePair UpdateCurrentSTAndCorrectChangeWhenClipped(DoublePair currentST, DoublePair sTChange)
        {
            bool success = false;
            int trials = LocalSettings.OpticsClipRepeatCount;
            DoublePair potentialST = null;

            // With a repeat count of 0 the loop never runs and the method throws immediately.
            while (!success && trials-- > 0)
            {
                AbortIfRequested();
                try
                {
                    potentialST = currentST + sTChange;
                    Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = potentialST.ToWindowsPoint();
                    currentST.CopyValueFrom(potentialST);
                    success = true;
                    Logger.Log("New ST value {0} set, used ST change was {1}", currentST, sTChange);
                }
                catch (Exception)
                {
                    sTChange *= LocalSettings.OpticsClipRepeatPctChange;
                    Logger.Log("Exception occured while setting new ST value {0}, changing ST change to be done to {1}", potentialST, sTChange);
                }
            }
            if (!success)
            {
                throw new InvalidOperationException("Impossible to set new ST value - probably correct ST is outside limits?");
            }
            // The scaled change is returned so the predictor learns from what was actually
            // applied.
            return sTChange;
        }

        private SpotSizeChangeDirection GetCrossoverSizeChangeDirectionFromSize(DoublePair spotCrossSection)
        {
            // Shrink is checked first. For example, size (50, 5) with max (40, 40) and min (10,
            // 10) yields Shrink, even though Y is below the minimum.
            if (spotCrossSection.X > LocalSettings.CrossOverSizeMax.X || spotCrossSection.Y > LocalSettings.CrossOverSizeMax.Y)
            {
                return SpotSizeChangeDirection.Shrink;
            }
            if (spotCrossSection.X < LocalSettings.CrossOverSizeMin.X || spotCrossSection.Y < LocalSettings.CrossOverSizeMin.Y)
            {
                return SpotSizeChangeDirection.Grow;
            }
            return SpotSizeChangeDirection.None;
        }

        private RawImage GetGaussedImage()
        {
            AbortIfRequested();
            // The scan restarts so the image reflects the gain, zoom or tilt just changed; aborts
            // are checked before and after acquisition.
            Microscope.Beams.ElectronBeam.Scanning.RestartScan();
            Fei.Imaging.AdornedImage image = AcquisitionHelper.GetImage(BeamType.ElectronBeam, DisplayIndex, 1, 10, settings.Resolution.BitDepth, Fei.Applications.SAL.Imaging.GetImageValidation.RangeValid);
            AbortIfRequested();
            return GaussImage(image.Image);
        }

        private RawImage GaussImage(RawImage img)
        {
            // Blurring with GaussSigma before estimation evens out pixel noise in the spot
            // measurement.
            return Gauss.GaussBlur(new AdornedImage(img), null, LocalSettings.GaussSigma).Image;
        }

        private void SetGainAndOffset(double? gain, double? offset)
        {
            // All three setters use the same helper on the current display; SetGain and SetOffset
            // pass null for the value they do not set.
            SEMStateHelper.SetCurrentDetectorGainOffset(DisplayIndex, gain, offset);
        }

        private void SetGain(double gain)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(DisplayIndex, gain, null);
        }

        private void SetOffset(double offset)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(DisplayIndex, null, offset);
        }

        private double GetGain()
        {
            // Reads the detector now selected on this display, which may be a favoured one chosen
            // by EnsureFavouredDetector.
            Detector currentDetector = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(BeamType.ElectronBeam, DisplayIndex);
            if (!currentDetector.Gain.HasValue)
            {
                throw new InvalidOperationException(string.Format("Gain is not supported on the current detector type in quad {0}.", DisplayIndex));
            }
            return currentDetector.Gain.Value;
        }

        /// <summary>
        /// Holds one trial's input gain and offset, its start and best tilt, its result and score,
        /// and its progress within the trial. It starts with Result Error, Score 0 and Order -1
        /// until AddStep assigns the real Order.
        /// </summary>
        private class StepParams
        {
            double progress;

            public StepParams(DoublePair startingSourceTilt, double? gain, double? offset)
            {
                Order = -1;
                StartingSourceTilt = new DoublePair(startingSourceTilt);
                FinalSourceTilt = new DoublePair(startingSourceTilt);
                Gain = gain;
                Offset = offset;
                Progress = 0.0;
                Result = AutoFunctionResult.Error;
                Score = 0.0;
            }

            public int Order { get; set; }

            public double? Gain { get; private set; }
            public double? Offset { get; private set; }
            public DoublePair StartingSourceTilt { get; private set; }
            public DoublePair FinalSourceTilt { get; set; }
            public AutoFunctionResult Result { get; set; }
            public double Score { get; set; }

            public double Progress
            {
                get => progress;
                set
                {
                    // The event fires only on an actual change, so repeating the same value does
                    // not recompute the overall Progress.
                    if (progress != value)
                    {
                        progress = value;
                        ProgressChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            public event EventHandler ProgressChanged;
        }
    }
}

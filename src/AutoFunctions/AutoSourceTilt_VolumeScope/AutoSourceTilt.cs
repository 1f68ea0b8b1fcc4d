namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope
{
    using Fei.Applications.SAL;
    using Fei.Applications.SAL.Beams;
    using Fei.Applications.SAL.Imaging;
    using Fei.Common.Metadata;
    using Fei.Common.Quantities;
    using Fei.Imaging;
    using Infrastructure.Structures;
    using Interfaces.Types;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Infrastructure;
    using Infrastructure.Logging;
    using Infrastructure.Utilities;
    using Settings;
    using Utilities;
    using Helpers;

    /// <summary>
    /// Function for automatic source tilt.
    /// Uses source tilt in combination with gain and offset for best possible results.
    /// </summary>
    class AutoSourceTilt : AutoFunction<Settings.AutoSourceTiltSettings>
    {
        /// <summary>
        /// Local settings.
        /// </summary>
        private class LocalSettings
        {
            public const double GaussSigma = 12.0;
            public const bool WorkOnThresholdedImage = true;

            public const int GainAndOffsetInitializationMaxIterations = 2;
            public const double FailingGain = 100;
            public const double FailingOffset = 41;

            public const int GainAndOffsetCorrectionMaxIterationsForETD = 3;
            public const int GainAndOffsetCorrectionMaxIterations = 0;
            public const double GainLoweringStepPct = 0.12;
            public const double GainCorrectionAllowedCenterChangePct = 0.1;
            public const double SpotFlatnessForGainLowering = 0.5;

            public const double InitialCrossOverZoom = 0.5;

            public static DoublePair CrossOverSizeMin = new DoublePair(25, 25);
            public static DoublePair CrossOverSizeMax = new DoublePair(300, 300);

            public const double MinimalZoomLimitsAvailableSpacePct = 0.1;

            public const int MaxIterations = 15;
            public static DoublePair Target = new DoublePair(0.5, 0.5);
            public const double BaseSourceTiltStep = 0.001;
            public static DoublePair PositiveImageShiftToSourceTiltShiftDirection = new DoublePair(1,-1);

            public const int OpticsClipRepeatCount = 3;
            public const double OpticsClipRepeatPctChange = 0.63;

            public const bool RepeatWhenUnreliable = true;
        };

        /// <summary> Direction in which the spot size should change. </summary>
        private enum SpotSizeChangeDirection
        {
            None,
            Grow,
            Shrink
        };

        /// <summary> Spot characteristics estimator. </summary>
        private SpotCharacteristicsEstimator spotCharacteristicsEstimator;
        /// <summary> The target position in pixels. </summary>
        private DoublePair targetInPixels;
        /// <summary>
        /// Maximum distance of the spot from the image center (in pixels) for which we still consider
        /// the spot to be well aligned.
        /// </summary>
        private double maxError;

        /// <summary>
        /// The favoured detectors list.
        /// </summary>
        private static List<Detector> favouredDetectors;
        // NOTE: This number was chosen because the TLD detector sometimes ended up with too big a gain.
        // 3 iterations are enough, because the gain is getting lower by 12% in each step,
        // and we're going until the spot center is within <25, 75> % of the whole spot.
        // If the gain correction moves the spot center by more than 10% of the spot size, the correction is reverted.
        private int gainAndOffsetCorrectionMaxIterations;

        /// <summary> Stores the actual LUTs state. </summary>
        private LutStorage lutStorage;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoSourceTilt"/> class.
        /// </summary>
        public AutoSourceTilt()
        {
            ResetSettings();

            InitializeDetectors();
        }

        /// <summary>
        /// Initializes the required detectors.
        /// </summary>
        private void InitializeDetectors()
        {
            // The list is static and built once, so gain and offset from the settings of the first
            // instance are used by all later instances.
            if (favouredDetectors == null)
            {
                // HACK: currently when TLD is put in spot mode manually, SAL adds another mode below it and it messes up everything
                // Do not use DetectorMode.TLDAdvancedSpot with TLD detector
                var tldDet = new DetectorTLD() { Gain = settings.Gain, Offset = settings.Offset, Detectormode = DetectorMode.TLDAdvancedSpecial };
                var etdDet = new DetectorETD() { Gain = settings.Gain, Offset = settings.Offset, Detectormode = DetectorMode.TLDAdvancedSpecial };
                var statisticsDet = new Detector() { DetType = DetectorType.AutoAdjustableBSD, Detectormode = DetectorMode.AutoAdjustableBSDStatetistic, Gain = settings.Gain, Offset = settings.Offset };

                favouredDetectors = new List<Detector>();
                favouredDetectors.Add(tldDet);
                favouredDetectors.Add(etdDet);
                favouredDetectors.Add(statisticsDet);
            }
        }

        #region implemented abstract members of AutoFunctionBase
        /// <inheritdoc/>
        public override void ResetSettings()
        {
            this.Settings = new AutoSourceTiltSettings(typeof(AutoSourceTiltSettings).Namespace + ".AutoSourceTilt.xml");
        }

        /// <inheritdoc/>
        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());

            this.spotCharacteristicsEstimator = new SpotCharacteristicsEstimator(true);
            maxError = 0;
            this.Progress = 0;
            // Reset on every run because only EnsureFavouredDetector sets it, and only when it
            // switches to ETD.
            gainAndOffsetCorrectionMaxIterations = 0;

            // Store original beam parameters.
            var orignalSourceTilt = TypeConvertor.ToDoublePair(this.Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue);

            var originalMode = this.Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode;
            // A run that starts in spot mode returns to full frame afterwards, and that mode is
            // also applied now.
            if (originalMode == ScanMode.Spot)
            {
                // do not return to the spot mode afterwards
                originalMode = ScanMode.FullFrame;
                this.Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = originalMode;
            }

            var originalDetector = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, this.DisplayIndex);
            var originalSettings = new ImageResolution(this.Microscope.Beams.ElectronBeam.Scanning.Resolution.Width, this.Microscope.Beams.ElectronBeam.Scanning.Resolution.Height, this.Microscope.Beams.ElectronBeam.Scanning.ColorDepth);
            var originalDwellTime = this.Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue;

            double originalZoom = this.Microscope.Beams.ElectronBeam.CrossOverZoom.ActualValue;

            IImageDataSource imgDataSource = this.ElectronImageDataSource(this.DisplayIndex);
            this.lutStorage = new LutStorage();
            lutStorage.StoreState(imgDataSource.LUT);
            // The LUT is stored and reset to default so the thresholding sees unmodified
            // intensities; finally restores it.
            LutStorage.ResetToDefault(imgDataSource.LUT);

            try
            {
                EnsureFavouredDetector(originalDetector);

                this.Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue = new Time(this.settings.DwellTime);

                var ss = imgDataSource.ReadCurrentScanSettings();
                ss.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                ss.ColorDepth = settings.Resolution.BitDepth;
                imgDataSource.ApplyCurrentScanSettings(ss);
                imgDataSource.StartAcquiring();

                this.Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = ScanMode.Spot;
                this.Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = LocalSettings.InitialCrossOverZoom;

                // A copy is passed because MainSearchingCycles changes its source tilt argument in
                // place.
                return FindIdealSourceTiltValue(new DoublePair(orignalSourceTilt));
            }
            catch (AbortException)
            {
                this.RestoreOriginalSettings(orignalSourceTilt);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                this.RestoreOriginalSettings(orignalSourceTilt);
                throw;
            }
            finally
            {
                // Acquisition stops before the zoom, detector and scan settings are restored,
                // whichever way the search ended.
                imgDataSource.StopAcquiring();

                this.Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = originalZoom;
                DetectorHelper.SetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, originalDetector, this.DisplayIndex);

                var ss = imgDataSource.ReadCurrentScanSettings();
                ss.ScanMode = originalMode;
                ss.ScanResolution = new ScanResolution(originalSettings.Width, originalSettings.Height);
                ss.ColorDepth = originalSettings.BitDepth;

                lutStorage.RestoreState(imgDataSource.LUT);
                // The LUT is restored before the scan settings are applied.
                imgDataSource.ApplyCurrentScanSettings(ss);

                this.Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue = originalDwellTime;
            }
        }

        /// <inheritdoc/>
        protected override string GetAffectedParameterNamesAndValues()
        {
            return $"Source Tilt = {this.Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue.ToString()}";
        }
        #endregion

        /// <summary>
        /// Resets the source tilt to old value.
        /// </summary>
        /// <param name="oldSourceTilt">The old source tilt.</param>
        private void RestoreOriginalSettings(DoublePair oldSourceTilt)
        {
            this.Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = TypeConvertor.ToWindowsPoint(oldSourceTilt);
        }

        /// <summary>
        /// Ensures the favoured detector - if the current detector is not one within the favoured list, switches to
        /// the first available detector from the list.
        /// </summary>
        /// <param name="currentDetector">The current detector.</param>
        public void EnsureFavouredDetector(Detector currentDetector)
        {
            // Only the detector type is compared. A favoured type already in use keeps its current
            // mode, and gainAndOffsetCorrectionMaxIterations stays 0.
            if (favouredDetectors.Exists(x => x.DetType == currentDetector.DetType))
            {
                // the detector is fine
                return;
            }

            var installedDetectors = SalAccess.Get.Imaging.DetectorManager.AvailableDetectorTypes(BeamType.Electron);

            var candidateDetectors = favouredDetectors
                .Where(x => installedDetectors.Contains(x.DetType))
                .ToList();

            foreach (var detToTry in candidateDetectors)
            {
                try
                {
                    // A detector that fails to switch is skipped silently; the order of
                    // favouredDetectors sets the priority.
                    this.Microscope.Imaging.DetectorManager.SetDetector(BeamType.Electron, detToTry, DisplayIndex);

                    //ETD needs 3 iterations to correct gain and offset properly because this detector is not completely regular
                    //other detectors should need no correction, because they behave nice when gain and offset are set to 1 and 0
                    if (detToTry.DetType == DetectorType.ETD)
                    {
                        // Only ETD enables the gain correction; every other detector leaves the
                        // count at 0, so CorrectGainAndOffset is skipped.
                        this.gainAndOffsetCorrectionMaxIterations = LocalSettings.GainAndOffsetCorrectionMaxIterationsForETD;
                    }

                    // successful switch
                    return;
                }
                catch (Exception)
                {
                    // try the next one
                }
            }

            Logger.Log(Severity.Warning, "Current detector {0} is not a favoured one, but I wasn't able to switch to any favoured detector.", currentDetector.DetType.ToString());
        }

        /// <summary>
        /// Finds the ideal SourceTilt.
        /// </summary>
        /// <param name="originalST">The SourceTilt to be taken as a start value.</param>
        /// <returns>The resulting source tilt for ideal spot.</returns>
        private AutoFunctionResult FindIdealSourceTiltValue(DoublePair originalST)
        {
            // The first image is wrong with default GAIN and OFFSET settings, let's read it and validate
            var spotCharacteristics = this.InitializeGainAndOffset();

            // 15%
            this.Progress = 0.15;

            // now calculate the target center, we need to know desired settings.ScanResolution
            this.targetInPixels = new DoublePair(settings.Resolution.Width * LocalSettings.Target.X, settings.Resolution.Height * LocalSettings.Target.Y);

            Logger.Log("Our target in pixels is {0}", this.targetInPixels);

            // correct gain and offset until the center stops wandering around (or skip it when gainAndOffsetCorrectionMaxIterations is set to 0)
            if (gainAndOffsetCorrectionMaxIterations != 0)
            {
                spotCharacteristics = this.CorrectGainAndOffset(spotCharacteristics);
            }

            // 30%
            this.Progress = 0.30;

            // zoom calibration (works in a loop until good crossover diameter is reached and then tunes it a little to pass limits on crossover size)
            spotCharacteristics = this.CalibrateZoom(LocalSettings.InitialCrossOverZoom, spotCharacteristics);

            // 45%
            this.Progress = 0.45;

            // correct gain and offset again because the zoom correction usually shifts the crossover a little so even with lower value it may be wrong position again
            if (gainAndOffsetCorrectionMaxIterations != 0)
            {
                spotCharacteristics = this.CorrectGainAndOffset(spotCharacteristics);
            }

            // 60%
            this.Progress = 0.60;

            // get starting distance
            var shift = this.targetInPixels - spotCharacteristics.Center;
            var shiftLength = shift.Length();

            // The target is the image centre: Target (0.5, 0.5) times the configured resolution,
            // e.g. 512×512 gives (256, 256).
            if (shiftLength < this.maxError)
            {
                Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, we are already aligned", shiftLength, maxError);
                return AutoFunctionResult.Ok;
            }

            Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, aligning", shiftLength, maxError);

            var autoFunctionResult = this.MainSearchingCycles(originalST, spotCharacteristics);

            this.Progress = 0.8;

            // Measurement was unreliable - retry once.
            if (LocalSettings.RepeatWhenUnreliable && autoFunctionResult == AutoFunctionResult.Unreliable)
            {
                Logger.Log(Severity.Warning, "Results are unreliable, trying to repeat the iterations with gain {0}, offset {1} and crossover zoom {2}", LocalSettings.FailingGain, LocalSettings.FailingOffset, LocalSettings.InitialCrossOverZoom);

                this.Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = LocalSettings.InitialCrossOverZoom;
                this.SetGainAndOffset(LocalSettings.FailingGain, LocalSettings.FailingOffset);

                // Update the Image.
                spotCharacteristics = this.GetNewImageSpotCharacteristics("Failsafe initialization", "z_failsafe");

                // If the failsafe image has no spot, the first Unreliable result is returned
                // instead of trying again.
                if (spotCharacteristics.IndicateWrongImage())
                {
                    Logger.Log(Severity.Warning, "Failsafe initialization did not produce any usable image, exiting.");
                    return autoFunctionResult;
                }

                // Update the maxError.
                this.maxError = Math.Min(spotCharacteristics.Size.X, spotCharacteristics.Size.Y) * this.settings.MaxErrorPctSize;

                // get starting distance
                shift = this.targetInPixels - spotCharacteristics.Center;
                shiftLength = shift.Length();

                if (shiftLength < this.maxError)
                {
                    Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, we are already aligned", shiftLength, maxError);
                    return AutoFunctionResult.Ok;
                }

                Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, aligning", shiftLength, maxError);

                // The retry starts from the source tilt that is set now, which is the best one the
                // first pass found, not the original.
                autoFunctionResult = this.MainSearchingCycles(TypeConvertor.ToDoublePair(this.Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue), spotCharacteristics);

                this.Progress = 1;
            }

            return autoFunctionResult;
        }

        /// <summary>
        /// Initializes the gain and offset settings and makes sure that the spot is in the image.
        /// </summary>
        /// <returns>New spot characteristics.</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics InitializeGainAndOffset()
        {
            // take new image
            var spotCharacteristics = this.GetNewImageSpotCharacteristics("InitializeGainAndOffset initial scan", "A0");

            // In case of automatically picked up BSD detector, the image may be full of noice and the spot not visible -> wrong image.
            // In this case the spotCharacteristics object has values [-1, -1] for size and center
            if (!spotCharacteristics.IndicateWrongImage() && this.GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size) == SpotSizeChangeDirection.None)
            {
                Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be valid, keeping old gain and offset", spotCharacteristics.Center, spotCharacteristics.Size);
                return spotCharacteristics;
            }
            else
            {
                Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid, setting gain to {3} and offset to {4}", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "", this.settings.Gain, this.settings.Offset);
              
                // set standard values
                this.SetGainAndOffset(this.settings.Gain, this.settings.Offset);
            }

            spotCharacteristics = this.GetNewImageSpotCharacteristics("InitializeGainAndOffset after gain and offset set", "A1");

            Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "");

            var it = 0;
            // set gain and offset until either the spot is found or we're out of allowed attempts
            while (spotCharacteristics.IndicateWrongImage() && (it++) < LocalSettings.GainAndOffsetInitializationMaxIterations)
            {
                this.AbortIfRequested();
                // Initialization advances progress by at most 1/6 in total, spread across its
                // iterations.
                this.Progress += 1.0 / LocalSettings.GainAndOffsetInitializationMaxIterations / 6;

                spotCharacteristics = this.GetNewImageSpotCharacteristics(string.Format("InitializeGainAndOffset stabilization {0}", it), string.Format("A2_{0:00}", it));

                Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "");

                if (it >= LocalSettings.GainAndOffsetInitializationMaxIterations && spotCharacteristics.IndicateWrongImage())
                {
                    this.SetGainAndOffset(LocalSettings.FailingGain, LocalSettings.FailingOffset);

                    spotCharacteristics = this.GetNewImageSpotCharacteristics("InitializeGainAndOffset total failure", string.Format("A2_{0:00}_err", it));

                    if (spotCharacteristics.IndicateWrongImage())
                    {
                        // This throws out of StartInternal after the source tilt is restored; the
                        // finally block still restores detector, zoom, scan settings, LUT and
                        // dwell time.
                        throw new Exception("It seems we have only image with no valid information inside");
                    }
                }
            }

            return spotCharacteristics;
        }

        /// <summary>
        /// This method corrects gain back to lower values if the spot center got outside 25 - 75% bounds.
        /// </summary>
        /// <returns>New spot characteristics.</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics CorrectGainAndOffset(SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            var currentGain = this.GetGain();

            if (spotCharacteristics == null)
            {
                spotCharacteristics = this.GetNewImageSpotCharacteristics($"CorrectGainAndOffset for gain {currentGain}", $"A3");
            }

            var it = 0;

            // from 25% to 75% of the spot around center -> seems to be fine
            var required_min = 0.25;
            var required_max = 0.75;

            // The loop runs only while the centre sits outside the middle 25–75 % of the spot on
            // either axis, and only up to gainAndOffsetCorrectionMaxIterations times. With the
            // value 0 it never runs, which is why callers skip it.
            while ((spotCharacteristics.CenterPositionInWholeSpot.X < required_min || spotCharacteristics.CenterPositionInWholeSpot.X > required_max
                || spotCharacteristics.CenterPositionInWholeSpot.Y < required_min || spotCharacteristics.CenterPositionInWholeSpot.Y > required_max)
                && (it++) < this.gainAndOffsetCorrectionMaxIterations)
            {
                this.AbortIfRequested();
                // This assumes a non-zero iteration count. The loop condition already ensures it,
                // because it++ < 0 is never true.
                this.Progress += 1.0 / this.gainAndOffsetCorrectionMaxIterations / 6;

                // Each step lowers the gain by 12 %, so three steps give 0.88³ ≈ 0.68 of the
                // starting gain.
                var desiredGain = currentGain * (1 - LocalSettings.GainLoweringStepPct);

                Logger.Log("gain correction - center position {0} is not within limits <{1}, {2}>, lowering current gain {3} to {4}", spotCharacteristics.CenterPositionInWholeSpot, required_min, required_max, currentGain, desiredGain);

                this.SetGain(desiredGain);

                var oldSpotCharacteristics = spotCharacteristics;

                spotCharacteristics = this.GetNewImageSpotCharacteristics($"CorrectGainAndOffset for gain {desiredGain}", $"A4_{it:00}");

                // The allowed shift is 10 % of the previous spot size on each axis, e.g. a 100×80
                // spot allows a centre move of about 12.8px.
                var allowedShift = oldSpotCharacteristics.Size * LocalSettings.GainCorrectionAllowedCenterChangePct;
                var measuredShift = spotCharacteristics.Center - oldSpotCharacteristics.Center;

                if (measuredShift.Length() > allowedShift.Length())
                {
                    Logger.Log("last gain correction moved center for {0:F2}px, which is more than allowed {1:F2}px, reverting last change", measuredShift.Length(), allowedShift.Length());

                    // restore old settings
                    this.SetGain(currentGain);     // HACK: Backup, because the SetGainOffset(...) could change these values in order to displayed data overflow
                    spotCharacteristics = oldSpotCharacteristics;
                    break;
                }

                currentGain = desiredGain;
            }

            return spotCharacteristics;
        }

        /// <summary>
        /// This method moves the zoom. If the spot is too small or too big, the method recalculates the zoom in order to have the spot of right size.
        /// </summary>
        /// <param name="initialZoom">Initial crossover zoom.</param>
        /// <param name="spotCharacteristics">An old spot characteristics.</param>
        /// <returns>New spot characteristics.</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics CalibrateZoom(double initialZoom, SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            var zoom = initialZoom;

            if (spotCharacteristics == null)
            {
                spotCharacteristics = this.GetNewImageSpotCharacteristics($"zoomCalibration for zoom {zoom}", $"A5");
            }

            var initialSizeChangeDirection = this.GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size);

            var autoSetZoomLimits = this.Microscope.Beams.ElectronBeam.CrossOverZoom.LogicalLimits;

            double allowedZoomMin = autoSetZoomLimits.Min;
            double allowedZoomMax = autoSetZoomLimits.Max;

            // calculate how much space is between zoom limits - calibration makes now sense if the interval is too narrow
            var availableSpace = (allowedZoomMax - allowedZoomMin) * LocalSettings.MinimalZoomLimitsAvailableSpacePct;

            var it = 0;

            // spot size out of limits, calibrate zoom
            while (initialSizeChangeDirection != SpotSizeChangeDirection.None && (allowedZoomMax - allowedZoomMin) > availableSpace)
            {
                it++;

                this.AbortIfRequested();

                // lowering zoom for bigger spot
                if (initialSizeChangeDirection == SpotSizeChangeDirection.Grow)
                {
                    allowedZoomMax = zoom;
                }

                // raising zoom for smaller spot
                if (initialSizeChangeDirection == SpotSizeChangeDirection.Shrink)
                {
                    allowedZoomMin = zoom;
                }

                // find middle zoom value
                var newZoom = allowedZoomMin + ((allowedZoomMax - allowedZoomMin) / 2);

                Logger.Log("Zoom calib. - zoom is {0}, spot center is {1}, spot size is {2}, changing zoom to {3}, changing limits to <{4}, {5}>", zoom, spotCharacteristics.Center, spotCharacteristics.Size, newZoom, allowedZoomMin, allowedZoomMax);

                this.Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = newZoom;

                var oldSpotCharacteristics = spotCharacteristics;

                spotCharacteristics = this.GetNewImageSpotCharacteristics($"zoomCalibration for zoom {newZoom}", $"A5_{it:00}");

                // If the size moved the wrong way on either axis, the zoom is set back and the
                // previous measurement is kept, so maxError below is based on the last good spot.
                if (initialSizeChangeDirection == SpotSizeChangeDirection.Grow && (oldSpotCharacteristics.Size.X > spotCharacteristics.Size.X || oldSpotCharacteristics.Size.Y > spotCharacteristics.Size.Y)
                    || initialSizeChangeDirection == SpotSizeChangeDirection.Shrink && (oldSpotCharacteristics.Size.X < spotCharacteristics.Size.X || oldSpotCharacteristics.Size.Y < spotCharacteristics.Size.Y))
                {
                    Logger.Log("Changing of the spot size into direction \"{0}\" failed, returning to the old value and terminating zoom calibration.", initialSizeChangeDirection);

                    this.Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = zoom;
                    spotCharacteristics = oldSpotCharacteristics;
                    break;
                }

                initialSizeChangeDirection = this.GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size);

                zoom = newZoom;
            }

            // maxError scales with the smaller spot dimension. MainSearchingCycles and the early
            // exit in FindIdealSourceTiltValue both depend on it being set here first.
            this.maxError = Math.Min(spotCharacteristics.Size.X, spotCharacteristics.Size.Y) * this.settings.MaxErrorPctSize;

            Logger.Log("Zoom calib. - final spot center is {0}, spot size is {1}, maximum error is {2}", spotCharacteristics.Center, spotCharacteristics.Size, maxError);

            return spotCharacteristics;
        }

        /// <summary>
        /// Main algorithm.
        /// </summary>
        /// <param name="originalST">Original source tilt.</param>
        /// <param name="spotCharacteristics">The spot characteristics.</param>
        /// <returns>Auto function result.</returns>
        private AutoFunctionResult MainSearchingCycles(
            DoublePair originalST, 
            SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            // a little bit of safety margine: the spot must be concentric within at least 1px for all angles from 0 to 360deg
            // => max error (precision) must be allowed within circle with radius 1px
            // => max error for X axis (for example) should be maximum error / sqrt(2) because we're working with a square and diagonal is sqrt(2) times longer than a side
            var maxErrorForAxis = this.maxError / Math.Sqrt(2);

            var predictor = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(new DoublePair(LocalSettings.BaseSourceTiltStep, LocalSettings.BaseSourceTiltStep), maxErrorForAxis, false);

            var currentST = new DoublePair(originalST);
            
            var measuredSpotCenter = spotCharacteristics.Center;
            DoublePair lastMeasuredSpotCenter;

            // shift points from the spot centre to the target, so it shrinks to zero as the spot
            // reaches the target; every iteration uses this same sign convention.
            var shift = this.targetInPixels - measuredSpotCenter;

            // remember the best settings - spot might start to become worse after few iterations and it is needed to go back
            var bestST = new DoublePair(currentST);
            var shiftForBestST = new DoublePair(shift);

            var it = 0;
            // it++ in the condition limits the loop to MaxIterations (15) passes. A start that is
            // already within maxError runs no pass and keeps shiftForBestST pointing at the same
            // object as shift.
            while (shift.Length() > this.maxError && (it++) < LocalSettings.MaxIterations)
            {
                this.AbortIfRequested();
                this.Progress += 1.0 / LocalSettings.MaxIterations / 6.0;  // 15 iterations are planed (for step 5%) => together with other steps it a little bit more than 100%

                // calculate ST change 
                // estimate the change size based on measurements from last ST change measuring;    currInput is now the shift that is measured at the moment!!!
                var sourceTiltChangeSize = predictor.GetDoublePairChangeSize(shift);

                // The change size is unsigned, so get its sign from the shift of the spot center.
                var sourceTiltChangeDirectionVector = DoublePairValueHelper.GetDirectionVectorFromShiftVector(shift, maxErrorForAxis, LocalSettings.PositiveImageShiftToSourceTiltShiftDirection);

                var sourceTiltChange = new DoublePair(sourceTiltChangeSize.X * sourceTiltChangeDirectionVector.X, sourceTiltChangeSize.Y * sourceTiltChangeDirectionVector.Y);

                // CorrectSourceTiltChangeByLimits changes sTChange in place; it must run before
                // the hardware update so that the later log shows the change really used.
                this.CorrectSourceTiltChangeByLimits(currentST, sourceTiltChange);
              
                Logger.Log("Iteration: {0}, image shift length: {1:F2}px, vector: {2}, source tilt change to be done: {3}", it, shift.Length(), shift, sourceTiltChange);

                // This mutates both currentST and sTChange. The predictor below must get the
                // change that was actually applied, which may be scaled down after a rejected set.
                this.UpdateCurrentSTAndCorrectChangeWhenClipped(currentST, sourceTiltChange);

                // get new center and calculate shift length
                lastMeasuredSpotCenter = new DoublePair(measuredSpotCenter);
                measuredSpotCenter = this.GetNewImageSpotCenter(it);
                // lastMeasuredSpotCenter is a copy taken before the new measurement, so the
                // predictor sees the before and after positions for the applied change.
                predictor.RememberRealShiftData(sourceTiltChange, lastMeasuredSpotCenter, measuredSpotCenter);

                shift = this.targetInPixels - measuredSpotCenter;

                // see if it is better then previous measurements:                 
                // this is due to safety - it may happen that due to measurements variations the spot will change the way of improving.
                if (shift.Length() < shiftForBestST.Length())
                {
                    // remember the best
                    bestST = new DoublePair(currentST);
                    // The shift object itself is stored, not a copy, so the reference check after
                    // the loop can tell whether the last iteration was also the best one.
                    shiftForBestST = shift;
                }
            }

            // if the last one is not the best go back to the best one choice
            if (object.ReferenceEquals(shiftForBestST, shift) == false)
            {
                Logger.Log("Last iteration did not produce the best result, returning to the best one");

                currentST = bestST;
                shift = shiftForBestST;

                // Only the hardware value is reset here; the predictor and currentST are not used
                // after the loop, so nothing else needs rolling back.
                this.Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = new Point { X = currentST.X, Y = currentST.Y };
            }

            // final spot center and its distance from a required position
            Logger.Log("Final spot shift length: {0:F2}px, vector: {1}", shift.Length(), shift);

            if (shift.Length() < this.maxError)
            {
                // unlike in SEM, here the AberCorScanXOffset is not moved

                return AutoFunctionResult.Ok;
            }
            else
            {
                Logger.Log(Severity.Warning, "We were not able to converge under the given limit {0} within {1} iterations", maxError, LocalSettings.MaxIterations);
                return AutoFunctionResult.Unreliable;
            }
        }

        /// <summary>
        /// Re-reads the image from the screen and passes it to spot center estimation.
        /// </summary>
        /// <param name="debugDescription">Debug description - current position in the algorithm.</param>
        /// <param name="tag">Logger tag name.</param>
        /// <returns>New spot characteristics.</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics GetNewImageSpotCharacteristics(string debugDescription, string tag = "")
        {
            var gaussedImage = this.GetGaussedImage();
            Logger.LogObject(gaussedImage, tag);

            RawImage resultThresholdedImage = null;
            SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics = this.spotCharacteristicsEstimator.GetSpotCharacteristics(gaussedImage, ref resultThresholdedImage);

            if (resultThresholdedImage != null)
            {
                Logger.LogObject(resultThresholdedImage, tag + "_thr");
            }

            return spotCharacteristics;
        }

        /// <summary>
        /// Gets the new image spot center.
        /// </summary>
        /// <param name="iteration">The iteration.</param>
        /// <returns>New image spot center.</returns>
        private DoublePair GetNewImageSpotCenter(int iteration)
        {
            var spotCharacteristics = this.GetNewImageSpotCharacteristics($"iteration {iteration}", $"A6_{iteration:00}");
            return spotCharacteristics.Center;
        }

        /// <summary>
        /// Correct source tilt change to fit into source tilt range.
        /// This helps to avoid getting out of range.
        /// </summary>
        /// <param name="currentST">Current source tilt.</param>
        /// <param name="sTChange">Change of source tilt to be done.</param>
        private void CorrectSourceTiltChangeByLimits(DoublePair currentST, DoublePair sTChange)
        {
            var stLimits = this.Alignments.ElectronOpticsAlignment.SourceTilt.LogicalLimits;
            var nextST = currentST + sTChange;

            if (nextST.X > stLimits.Max.X)
            {
                // The limit is scaled by 0.9999 to stay just inside it. Because the limit itself
                // is scaled, not the distance to it, a zero limit gives exactly zero, and for a
                // negative limit the target moves slightly towards zero.
                sTChange.X = stLimits.Max.X * 0.9999 - currentST.X;
            }
            if (nextST.Y > stLimits.Max.Y)
            {
                sTChange.Y = stLimits.Max.Y * 0.9999 - currentST.Y;
            }

            // The min checks use nextST, computed before any max correction, so on each axis at
            // most one branch can fire unless Min exceeds Max.
            if (nextST.X < stLimits.Min.X)
            {
                sTChange.X = stLimits.Min.X * 0.9999 - currentST.X;
            }
            if (nextST.Y < stLimits.Min.Y)
            {
                sTChange.Y = stLimits.Min.Y * 0.9999 - currentST.Y;
            }
        }

        /// <summary>
        /// Update current source tilt in hardware and correct the change to be done leave it intact or scaled down in case these changes lead to clipping.
        /// </summary>
        /// <param name="currentST">Current source tilt.</param>
        /// <param name="sTChange">Change of source tilt to be done.</param>
        private void UpdateCurrentSTAndCorrectChangeWhenClipped(DoublePair currentST, DoublePair sTChange)
        {
            var isSet = false;
            var iter = LocalSettings.OpticsClipRepeatCount;
            DoublePair nextST = null;

            // try to set new value in the loop, usually it's set in first pass and loop is aborted
            while (!isSet && (iter--) > 0)
            {
                // Sometimes setting this returns an exception (due to rounding error,
                // e.g. 20.0234375 would be set when the CrossOverZoom value was 0.5 => exception was thrown). 
                // Buggy implementation is therefore changed to discard such a case, otherwise it may result
                // in the AF being aborted.
                this.AbortIfRequested();

                try
                {
                    nextST = currentST + sTChange;

                    this.Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = new Point { X = nextST.X, Y = nextST.Y };
                    // currentST is updated in place, and only after the hardware accepted the
                    // value; the caller depends on this reference staying in step with the
                    // hardware.
                    currentST.CopyValueFrom(nextST);
                    isSet = true;

                    Logger.Log("New ST value {0} set, used ST change was {1}", currentST, sTChange);
                }
                catch (Exception)
                {
                    // decrease the change, maybe this helps
                    sTChange *= LocalSettings.OpticsClipRepeatPctChange;

                    Logger.Log("Exception occured while setting new ST value {0}, changing ST change to be done to {1}", nextST, sTChange);
                }
            }

            if (!isSet)
            {
                // Reaching this line means all tries were rejected. The exception reaches
                // StartInternal, which restores the original source tilt and rethrows.
                throw new InvalidOperationException("Impossible to set new ST value - probably correct ST is outside limits?");
            }
        }

        /// <summary>
        /// Gets the crossover size change direction from size.
        /// </summary>
        /// <param name="spotCrossSection">The spot cross section.</param>
        /// <returns>Out of Crossover Size Range enum value.</returns>
        private SpotSizeChangeDirection GetCrossoverSizeChangeDirectionFromSize(DoublePair spotCrossSection)
        {
            // Seems we are too big
            if (spotCrossSection.X > LocalSettings.CrossOverSizeMax.X || spotCrossSection.Y > LocalSettings.CrossOverSizeMax.Y)
            {
                // Too big is checked first, so a spot larger than 300px on one axis and smaller
                // than 25px on the other is made to shrink.
                return SpotSizeChangeDirection.Shrink;
            }

            // Seems we are too small
            if (spotCrossSection.X < LocalSettings.CrossOverSizeMin.X || spotCrossSection.Y < LocalSettings.CrossOverSizeMin.Y)
            {
                return SpotSizeChangeDirection.Grow;
            }

            return SpotSizeChangeDirection.None;
        }

        /// <summary>
        /// Gets new, gaussed image from displaying.
        /// </summary>
        /// <returns>Gaussed image.</returns>
        private RawImage GetGaussedImage()
        {
            this.AbortIfRequested();

            this.Microscope.Beams.ElectronBeam.Scanning.RestartScan();

            // The scan is restarted first so the image is taken with the current optics and not
            // from an earlier frame.
            var ai = AcquisitionHelper.GetImage(BeamType.Electron, this.DisplayIndex, 1, 10, settings.Resolution.BitDepth);

            this.AbortIfRequested();

            return this.GaussImage(ai.Image);
        }

        /// <summary>
        /// Returns image after its processing using Gauss filter.
        /// </summary>
        /// <param name="img">Image to process.</param>
        /// <returns>Image after Gauss processing.</returns>
        private RawImage GaussImage(RawImage img)
        {
            // A sigma of 12 smooths noise before the spot estimator thresholds the image.
            return Gauss.GaussBlur(new AdornedImage(img), null, LocalSettings.GaussSigma).Image;
        }

        /// <summary>
        /// Sets the gain and offset.
        /// </summary>
        /// <param name="gain">The gain to set.</param>
        /// <param name="offset">The offset to set.</param>
        private void SetGainAndOffset(double gain, double offset)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(this.DisplayIndex, gain, offset);
        }

        /// <summary>
        /// Sets the gain only.
        /// </summary>
        /// <param name="gain">The gain value to be set.</param>
        private void SetGain(double gain)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(this.DisplayIndex, gain: gain);
        }

        /// <summary>
        /// Sets the offset only.
        /// </summary>
        /// <param name="offset">The offset value to be set.</param>
        private void SetOffset(double offset)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(this.DisplayIndex, offset: offset);
        }

        /// <summary>
        /// Gets the gain from current detector.
        /// </summary>
        /// <returns>Gain retrieved from current detector.</returns>
        private double GetGain()
        {
            var det = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, this.DisplayIndex);

            // Detectors without gain support make CorrectGainAndOffset throw, before any gain is
            // changed.
            if (!det.Gain.HasValue)
            {
                throw new InvalidOperationException($"Gain is not supported on the current detector type in quad {this.DisplayIndex}.");
            }

            return det.Gain.Value;
        }
    }
}

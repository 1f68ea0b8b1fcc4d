using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Fei.Applications.SAL;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope_AutoSliceAndView.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope_AutoSliceAndView.Utilities;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using static AutoFunctionLibrarySem.Infrastructure.SalAccess;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;


namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope_AutoSliceAndView
{
    internal class AutoSourceTilt : AutoFunction<AutoSourceTiltSettings>
    {
        /// <summary>
        /// Possible change direction of the spot size
        /// </summary>
        private enum SpotSizeChangeDirection
        {
            None,   // change is not possible
            Grow,   // spot size should grow
            Shrink  // spot size should shrink
        }
        // Local settings
        private class LocalSettings
        {
            public static readonly DoublePair CrossOverSizeMin = new DoublePair(25, 25); // 50% - just a quick estimate
            public static readonly DoublePair CrossOverSizeMax = new DoublePair(300, 300); // 300% - just a quick estimate

            public const double GaussSigma = 12;  // sigma for the gaussian blur when checking for the CFF. Higher resolution probably demand higher gauss filter sigma.

            public const bool WorkOnThresholdedImage = true; // true means substract the background and work with bitmap, where 0 is background and 255 is our signal

            public const int GainAndOffsetInitializationMaxIterations = 2; // When spot is not visible at all, we will try to lower the brightness - how many times
            public const double FailingGain = 100; // Gain for the failing case
            public const double FailingOffset = 41; // Offset for the failing case

            public const int GainAndOffsetCorrectionMaxIterationsForETD = 3;
            public const int GainAndOffsetCorrectionMaxIterations = 0; // How many times we will try to center spot into the center of the image

            public const double GainLoweringStepPct = 0.12; // How much will we lower the gain in the correction step
            public const double GainCorrectionAllowedCenterChangePct = 0.1; // To prevent wrong gain causing incorrect spot center, we will try not to move the spot center too much

            public const double SpotFlatnessForGainLowering = 0.5; // 0 means both spot dimensions are same (can't be good, as we don't have point beam on the practice). 
                                                                   // 1 means no maximum for the ratio.

            public static readonly DoublePair Target = new DoublePair(0.5, 0.5); // We want spot center to be in the middle of the application area

            public const double InitialCrossOverZoom = 0.5; // preferable initial zoom for our measurements

            public const double MinimalZoomLimitsAvailableSpacePct = 0.1; // We would like tested crossover interval to be at least 10% of the total values
            public const int MaxIterations = 15;                         // Maximum number of iterations main measuring loop will do
            public static readonly DoublePair PositiveImageShiftToSourceTiltShiftDirection = new DoublePair(1, -1); // We would like to move the beam in the direction of our image shift - but that's not so simple. We need to know which way does source tilt move the beam up and which down, which way are X and Y axes and lasty what is dSTx/dISx and dSTy/dISy.

            public const double BaseSourceTiltStep = 0.001; // Default value for the tilt step - one step shouldn't be more than 1 pixel
            public const bool RepeatWhenUnreliable = true;  // Repeat the iterations few times when unreliable results are achieved

            public const int OpticsClipRepeatCount = 3;         // This seems to be necessary. It is probably caused by ST going out of allowed limits. ?How to check limits?
            public const double OpticsClipRepeatPctChange = 0.63; // Or maybe the changes are too big and for the next step we don't have required precision
        }

        // Static detector list
        private static List<Detector> favouredDetectors;

        // How many times we will try to correct the spot center when magnification changes
        private int gainAndOffsetCorrectionMaxIterations;

        // Maximum error
        private double maxError;

        // Spot characteristics estimator
        private SpotCharacteristicsEstimator spotCharacteristicsEstimator;

        // Target position
        private DoublePair targetInPixels;

        public AutoSourceTilt()
        {
            ResetSettings();
            InitializeDetectors();
        }

        /// <summary>
        /// Fills the list with the detectors we would like to switch into if needed and available
        /// </summary>
        private void InitializeDetectors()
        {
            // The list is static, so it is built only once, from the settings of the first
            // instance. Later changes to Gain/Offset do not reach these detector objects.
            if (favouredDetectors == null)
            {
                // We like to work with TLD/T2 and ETD/ABS set into TV/BSE
                Detector tLD = new DetectorTLD { Gain = settings.Gain, Offset = settings.Offset, Detectormode = DetectorMode.kDetectormodeTv };

                Detector eTD = new DetectorETD { Gain = settings.Gain, Offset = settings.Offset, Detectormode = DetectorMode.kDetectormodeTv };

                Detector cCD = new Detector { DetType = DetectorType.kTypeCcd, Detectormode = DetectorMode.kDetectormodeCcdPtBlankedTv, Gain = settings.Gain, Offset = settings.Offset };

                // And prefer them before the others
                favouredDetectors = new List<Detector> { tLD, eTD, cCD };
            }
        }

        /// <summary>
        /// Restores initial machine state
        /// </summary>
        /// <param name="oldSourceTilt">Source tilt settings to be restored</param>
        private void RestoreOriginalSettings(DoublePair oldSourceTilt)
        {
            Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = TypeConvertor.ToWindowsPoint(oldSourceTilt);
        }

        /// <summary>
        /// Checks whether current detector is a favoured one, if not then try to switch into one
        /// </summary>
        /// <param name="currentDetector"></param>
        public void EnsureFavouredDetector(Detector currentDetector)
        {
            // If current detector is a favoured one, we don't need to do anything
            if (favouredDetectors.Exists(x => x.DetType == currentDetector.DetType)) return;

            // Otherwise we need to know which detectors are available at least
            var installedDetectors = Get.Imaging.DetectorManager.AvailableDetectorTypes(BeamType.Electron);

            // Lets for now just try to go through our list and accept every switch that succeeds
            foreach (var favDetector in favouredDetectors.Where(x => installedDetectors.Contains(x.DetType)).ToList())
            {
                try
                {
                    Microscope.Imaging.DetectorManager.SetDetector(BeamType.Electron, favDetector, DisplayIndex);

                    // In case of ETD switch costs us much more time, lets reduce iterations
                    if (favDetector.DetType == DetectorType.kTypeEtd)
                        gainAndOffsetCorrectionMaxIterations = LocalSettings.GainAndOffsetCorrectionMaxIterationsForETD;
                    return;
                }
                catch (Exception)
                {
                    // let's continue with the next detector type from the list
                }
            }

            Logger.Log(Severity.Warning, "Current detector {0} is not a favoured one, but I wasn't able to switch to any favoured detector.", currentDetector.DetType.ToString());
        }

        /// <summary>
        /// Main thread of the function - captures image, decides what to do with it, orders adjustments until ideal (or at least ok) state is reached
        /// </summary>
        /// <param name="originalST">Point compatible definition of the source tilt</param>
        /// <returns>Result of the function</returns>
        private AutoFunctionResult FindIdealSourceTiltValue(DoublePair originalST)
        {
            // Let's try to initialize gain and offset to the good state
            var spotCharacteristics = InitializeGainAndOffset();

            // Progress
            Progress = 0.15;

            // Our target in the image
            targetInPixels = new DoublePair(settings.Resolution.Width * LocalSettings.Target.X, settings.Resolution.Height * LocalSettings.Target.Y);
            Logger.Log("Our target in pixels is {0}", targetInPixels);

            // Let's try to correct (if needed) gain and offset to match the requirements
            if (gainAndOffsetCorrectionMaxIterations > 0)
                spotCharacteristics = CorrectGainAndOffset(spotCharacteristics);

            // Progress
            Progress = 0.3;

            // Let's set the magnification so spot should be between max and min limit and not exceeding maximum crosssection size
            spotCharacteristics = CalibrateZoom(LocalSettings.InitialCrossOverZoom, spotCharacteristics);

            // Progress
            Progress = 0.45;

            // And last time correct gain and offset coupled with zoom changes
            if (gainAndOffsetCorrectionMaxIterations > 0)
                spotCharacteristics = CorrectGainAndOffset(spotCharacteristics);

            // Progress
            Progress = 0.6;

            // Compare error achieved with reached characteristics
            var shift = (targetInPixels - spotCharacteristics.Center).Length();
            // maxError is set by CalibrateZoom, which always runs before this check. Without it,
            // maxError would still be the 0 set in StartInternal and no spot would count as
            // aligned.
            if (shift < maxError)
            {
                Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, we are already aligned", shift, maxError);
                return AutoFunctionResult.Ok;
            }
            Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, aligning", shift, maxError);

            // Main searching functions
            var result = MainSearchingCycles(originalST, spotCharacteristics);

            // Progress
            Progress = 0.8;

            // just a failsafe in the case the capturing of the new images failed, just repeat the function in this case
            if (result == AutoFunctionResult.Unreliable)
            {
                Logger.Log(Severity.Warning, "Results are unreliable, trying to repeat the iterations with gain {0}, offset {1} and crossover zoom {2}", LocalSettings.FailingGain, LocalSettings.FailingOffset, LocalSettings.InitialCrossOverZoom);
                Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = LocalSettings.InitialCrossOverZoom;
                SetGainAndOffset(LocalSettings.FailingGain, LocalSettings.FailingOffset);
                spotCharacteristics = GetNewImageSpotCharacteristics("Failsafe initialization");
                if (spotCharacteristics.IndicateWrongImage())
                {
                    Logger.Log(Severity.Warning, "Failsafe initialization did not produce any usable image, exiting.");
                    return result;
                }
                // maxError is worked out again here because zoom has been reset and the spot size
                // has changed since CalibrateZoom ran.
                maxError = Math.Min(spotCharacteristics.Size.X, spotCharacteristics.Size.Y) * settings.MaxErrorPctSize;
                // Compare error achieved with reached characteristics
                shift = (targetInPixels - spotCharacteristics.Center).Length();
                if (shift < maxError)
                {
                    Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, we are already aligned", shift, maxError);
                    return AutoFunctionResult.Ok;
                }
                Logger.Log("We are {0:F2}px from our target, maximum is {1:F2}px, aligning", shift, maxError);

                result = MainSearchingCycles(TypeConvertor.ToDoublePair(Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue), spotCharacteristics);

                // Last progress - well done.
                Progress = 1;
            }

            return result;
        }

        /// <summary>
        ///  Function will capture image and try to determine whether it's picture of the visible spot or not. It will then
        ///  modify Gain and offset as needed.
        /// </summary>
        /// <returns>Latest spotCharacteristics capture for the given combination of gain and offset</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics InitializeGainAndOffset()
        {
            // capture image
            var spotCharacteristics = GetNewImageSpotCharacteristics("InitializeGainAndOffset initial scan");

            // If the image has visible spot, we don't need to do anything
            if (!spotCharacteristics.IndicateWrongImage() && GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size) == SpotSizeChangeDirection.None)
            {
                Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be valid, keeping old gain and offset", spotCharacteristics.Center, spotCharacteristics.Size);
                return spotCharacteristics;
            }

            // otherwise we need to correct gain and offset
            Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid, setting gain to {3} and offset to {4}", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "", settings.Gain, settings.Offset);
            SetGainAndOffset(settings.Gain, settings.Offset);

            // capture image again
            spotCharacteristics = GetNewImageSpotCharacteristics("InitializeGainAndOffset after gain and offset set");


            Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "");

            // some machines needs few images to stabilize
            var iteration = 0;
            // The images are recaptured with unchanged gain for up to two more tries, because some
            // machines need a few images to settle. Only after the last try does it fall back to
            // FailingGain/FailingOffset, and if that fails too it throws.
            while (spotCharacteristics.IndicateWrongImage() && iteration++ < LocalSettings.GainAndOffsetInitializationMaxIterations)
            {
                AbortIfRequested();
                // Progress over these iterations adds up to 1/6 in total, because each of the two
                // steps adds 1/12.
                Progress += 1d / LocalSettings.GainAndOffsetInitializationMaxIterations / 6;
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("InitializeGainAndOffset stabilization {0}", iteration));

                Logger.Log("InitializeGainAndOffset - spot center is {0}, spot size is {1}, spot seams to be {2}valid", spotCharacteristics.Center, spotCharacteristics.Size, spotCharacteristics.IndicateWrongImage() ? "in" : "");

                // last unsuccessful repeat - let's try to lower gain maximally - it should definitelly produce a spot
                if (iteration >= LocalSettings.GainAndOffsetInitializationMaxIterations && spotCharacteristics.IndicateWrongImage())
                {
                    SetGainAndOffset(LocalSettings.FailingGain, LocalSettings.FailingOffset);
                    spotCharacteristics = GetNewImageSpotCharacteristics("InitializeGainAndOffset total failure");
                    if (spotCharacteristics.IndicateWrongImage())
                        throw new Exception("It seems we have only image with no valid information inside");
                }
            }

            return spotCharacteristics;
        }

        /// <summary>
        ///  Lowers the gain step by step until the spot center lies in the middle part of the spot. When a gain change moves
        ///  the spot center too much, the last change is reverted.
        /// </summary>
        /// <returns>Latest spot characteristics measured</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics CorrectGainAndOffset(SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            var gain = GetGain();
            if (spotCharacteristics == null)
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("CorrectGainAndOffset for gain {0}", gain));

            var iteration = 0;
            var centerPositionMin = 0.25;
            var centerPositionMax = 0.75;
            // The loop runs until the spot centre lies in the middle half of the spot (0.25 to
            // 0.75) on both axes, or until the iteration limit is reached. With a limit of 0 it
            // never runs, which is why callers skip it in that case.
            while ((spotCharacteristics.CenterPositionInWholeSpot.X < centerPositionMin || spotCharacteristics.CenterPositionInWholeSpot.X > centerPositionMax || spotCharacteristics.CenterPositionInWholeSpot.Y < centerPositionMin || spotCharacteristics.CenterPositionInWholeSpot.Y > centerPositionMax) && iteration++ < gainAndOffsetCorrectionMaxIterations)
            {
                AbortIfRequested();
                Progress += 1d / gainAndOffsetCorrectionMaxIterations / 6;

                // Each step lowers the gain by 12%, so it compounds: 100 goes to 88 and then to
                // 77.44.
                var newGain = gain * (1 - LocalSettings.GainLoweringStepPct);
                Logger.Log("gain correction - center position {0} is not within limits <{1}, {2}>, lowering current gain {3} to {4}", spotCharacteristics.CenterPositionInWholeSpot, centerPositionMin, centerPositionMax, gain, newGain);
                SetGain(newGain);

                var lastSpotCharacteristics = spotCharacteristics;
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("CorrectGainAndOffset for gain {0}", newGain));

                // If the spot center moved too much, the new gain is not trustworthy
                var allowedCenterChange = lastSpotCharacteristics.Size * LocalSettings.GainCorrectionAllowedCenterChangePct;
                var centerChange = spotCharacteristics.Center - lastSpotCharacteristics.Center;
                // The allowed shift is 10% of the previous spot's diagonal. For an 80x60px spot
                // that is 10px.
                if (centerChange.Length() > allowedCenterChange.Length())
                {
                    Logger.Log("last gain correction moved center for {0:F2}px, which is more than allowed {1:F2}px, reverting last change", centerChange.Length(), allowedCenterChange.Length());
                    SetGain(gain);
                    spotCharacteristics = lastSpotCharacteristics;
                    break;
                }

                gain = newGain;
            }

            return spotCharacteristics;
        }

        /// <summary>
        ///  This function is made so we could prepare system for repetitive as is center finding iterations. It will lower
        ///  the magnification until spot will fit into our preferred area and then it will lower or increase zoom so the spot
        ///  will fit into our required size limits. As a bonus it returns the latest spotcharacteristics measured.
        /// </summary>
        /// <returns>Latest spot characteristics measured</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics CalibrateZoom(double initialZoom, SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            var zoom = initialZoom;
            if (spotCharacteristics == null)
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("zoomCalibration for zoom {0}", zoom));

            // Image processing needs to know whether to lower the crossover or not - for this we need to determine whether we are above or under the current crossover
            var growCheck = GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size);

            var zoomLimits = Microscope.Beams.ElectronBeam.CrossOverZoom.LogicalLimits;
            var zoomLimitMin = zoomLimits.Min;
            var zoomLimitMax = zoomLimits.Max;

            // As we are searching for larger and smaller zoom, let us be shure we perform at least three limited probes
            var maxStep = (zoomLimitMax - zoomLimitMin) * LocalSettings.MinimalZoomLimitsAvailableSpacePct;

            // This is a bisection between the zoom limits. It stops once the spot size is within
            // range or the interval is no wider than 10% of the full range; halving from the full
            // range takes about four probes.
            while (growCheck != SpotSizeChangeDirection.None && zoomLimitMax - zoomLimitMin > maxStep)
            {
                AbortIfRequested();

                // Grow lowers the upper bound and Shrink raises the lower bound, so this assumes a
                // larger zoom gives a smaller spot. The size check below undoes a step that goes
                // the other way.
                if (growCheck == SpotSizeChangeDirection.Grow)
                    zoomLimitMax = zoom;
                if (growCheck == SpotSizeChangeDirection.Shrink)
                    zoomLimitMin = zoom;

                var newZoom = zoomLimitMin + (zoomLimitMax - zoomLimitMin) / 2;

                Logger.Log("Zoom calib. - zoom is {0}, spot center is {1}, spot size is {2}, changing zoom to {3}, changing limits to <{4}, {5}>", zoom, spotCharacteristics.Center, spotCharacteristics.Size, newZoom, zoomLimitMin, zoomLimitMax);
                Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = newZoom;

                var lastSpotCharacteristics = spotCharacteristics;
                spotCharacteristics = GetNewImageSpotCharacteristics(string.Format("zoomCalibration for zoom {0}", newZoom));

                // If the spot changed in the wrong direction, return to the last value and quit this
                if ((growCheck == SpotSizeChangeDirection.Grow && (lastSpotCharacteristics.Size.X > spotCharacteristics.Size.X || lastSpotCharacteristics.Size.Y > spotCharacteristics.Size.Y)) || (growCheck == SpotSizeChangeDirection.Shrink && (lastSpotCharacteristics.Size.X < spotCharacteristics.Size.X || lastSpotCharacteristics.Size.Y < spotCharacteristics.Size.Y)))
                {
                    Logger.Log("Changing of the spot size into direction \"{0}\" failed, returning to the old value and terminating zoom calibration.", growCheck);
                    Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = zoom;
                    spotCharacteristics = lastSpotCharacteristics;
                    break;
                }

                // We will go for next run until spot will be in the preferred size
                zoom = newZoom;
                growCheck = GetCrossoverSizeChangeDirectionFromSize(spotCharacteristics.Size);
            }

            // let update maximum error by size
            maxError = Math.Min(spotCharacteristics.Size.X, spotCharacteristics.Size.Y) * settings.MaxErrorPctSize;

            Logger.Log("Zoom calib. - final spot center is {0}, spot size is {1}, maximum error is {2}", spotCharacteristics.Center, spotCharacteristics.Size, maxError);
            return spotCharacteristics;
        }

        /// <summary>
        /// Those are the main iterative cycles of the function. It will uptate star in the given direction and try to capture image for given configuration. It will 
        /// quit if result is reached or in case maximum center to target distance starts being higher than previous.
        /// </summary>
        /// <returns></returns>
        private AutoFunctionResult MainSearchingCycles(DoublePair originalST, SpotCharacteristicsEstimator.SpotCharacteristics spotCharacteristics)
        {
            // The allowed error is spread over both axes: for maxError 10px each axis gets about
            // 7.07px, so a diagonal shift of that size per axis is still within 10px overall.
            var cornerStep = maxError / Math.Sqrt(2);
            var predictor = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(new DoublePair(LocalSettings.BaseSourceTiltStep, LocalSettings.BaseSourceTiltStep), cornerStep, false);

            // Let's save current state - only in case we won't accept the latest modification, we need to restore this as the best value
            var newST = new DoublePair(originalST);

            // Ask about the coordinates
            var newSpotCenter = spotCharacteristics.Center;

            // Calculate shift
            var imageShift = targetInPixels - newSpotCenter;

            // Those two work as a history saver. If we reach next iteration and we don't like it, we will return to the latest best value
            var bestSTFound = new DoublePair(newST);
            // A copy is taken so the reference check after the loop can tell whether any iteration
            // improved on the starting position. If none did, this copy stays a separate object
            // from imageShift and the starting tilt is restored.
            var bestShiftSoFar = new DoublePair(imageShift);

            // And let's now try to move it using prediction
            for (var iteration = 0; imageShift.Length() > maxError && iteration++ < LocalSettings.MaxIterations; )
            {
                AbortIfRequested();

                // We can now update the progress
                Progress += 1.0 / LocalSettings.MaxIterations / 6;

                var sourceTiltChangeSize = predictor.GetDoublePairChangeSize(imageShift);

                // correct ST change sign based on the settings
                var sourceTiltChangeDirection = DoublePairValueHelper.GetDirectionVectorFromShiftVector(imageShift, cornerStep, LocalSettings.PositiveImageShiftToSourceTiltShiftDirection);

                // The predictor supplies a step size per axis and the helper supplies its sign.
                // Multiplying them per axis keeps the two axes independent.
                var correctedSTChange = new DoublePair(sourceTiltChangeSize.X * sourceTiltChangeDirection.X, sourceTiltChangeSize.Y * sourceTiltChangeDirection.Y);

                // Before applying ST change, let's check we are not going out of bounds
                CorrectSourceTiltChangeByLimits(newST, correctedSTChange);

                Logger.Log("Iteration: {0}, image shift length: {1:F2}px, vector: {2}, source tilt change to be done: {3}", iteration, imageShift.Length(), imageShift, correctedSTChange);

                UpdateCurrentSTAndCorrectChangeWhenClipped(newST, correctedSTChange);

                var lastSpotCenter = new DoublePair(newSpotCenter);

                newSpotCenter = GetNewImageSpotCenter(iteration);
                // The predictor learns from the change that was actually applied. The clip retry
                // below may have shrunk correctedSTChange in place, so it has to be called after
                // that step.
                predictor.RememberRealShiftData(correctedSTChange, lastSpotCenter, newSpotCenter);

                imageShift = targetInPixels - newSpotCenter;
                // Only a strictly shorter distance replaces the best value, so on a tie the
                // earlier source tilt is kept. newST is copied because
                // UpdateCurrentSTAndCorrectChangeWhenClipped keeps overwriting it in place.
                if (imageShift.Length() < bestShiftSoFar.Length())
                {
                    bestSTFound = new DoublePair(newST);
                    bestShiftSoFar = imageShift;
                }
            }

            // If the last iteration done is not the best, lets return to the best one
            if (!ReferenceEquals(bestShiftSoFar, imageShift))
            {
                Logger.Log("Last iteration did not produce the best result, returning to the best one");
                newST = bestSTFound;
                imageShift = bestShiftSoFar;
                Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = new Point(newST.X, newST.Y);
            }

            Logger.Log("Final spot shift length: {0:F2}px, vector: {1}", imageShift.Length(), imageShift);

            // Here we have our best value
            if (imageShift.Length() < maxError)
                return AutoFunctionResult.Ok;

            Logger.Log(Severity.Warning, "We were not able to converge under the given limit {0} within {1} iterations", maxError, LocalSettings.MaxIterations);

            // This means results are not reliable anymore
            return AutoFunctionResult.Unreliable;
        }

        /// <summary>
        /// Extract data from image and estimate gain offset
        /// </summary>
        /// <returns>Latest spot characteristics calculated from the image taken for the combination of Gain and Offset</returns>
        private SpotCharacteristicsEstimator.SpotCharacteristics GetNewImageSpotCharacteristics(string debugDescription)
        {
            // Unfortunately, exception can be throw only in GetGaussedImage() or GaussImage() functions.
            // Exception cannot be thrown in GetSpotCharacteristics(), because gaussed image is null
            // only of if the user pressed abort - and then this function shouldn't even be called
            var img = GetGaussedImage();
            Logger.LogObject(img);

            RawImage spotCharacteristicImage = null;
            var result = spotCharacteristicsEstimator.GetSpotCharacteristics(img, ref spotCharacteristicImage);

            // Log the debug image
            if (spotCharacteristicImage != null)
            {
                Logger.LogObject(spotCharacteristicImage);
            }

            // And return result
            return result;
        }

        /// <summary>
        /// Captures a new secondary image, processes it, estimates where the spot is and returns it's position in the image
        /// </summary>
        /// <returns>Spot center</returns>
        private DoublePair GetNewImageSpotCenter(int iteration)
        {
            return GetNewImageSpotCharacteristics(string.Format("iteration {0}", iteration)).Center;
        }

        /// <summary>
        /// check the limits - if proposed ST change was bigger than the limit allows, correct it so it will be within it
        /// </summary>
        /// <param name="currentST">current source tilt</param>
        /// <param name="sTChange">source tilt change we would like to set to</param>
        private void CorrectSourceTiltChangeByLimits(DoublePair currentST, DoublePair sTChange)
        {
            var limits = Alignments.ElectronOpticsAlignment.SourceTilt.LogicalLimits;

            var potentialST = currentST + sTChange;

            // Each axis is checked against the sum worked out before clamping. Because the maximum
            // is checked before the minimum, the minimum wins if the sum somehow breaks both
            // bounds.
            if (potentialST.X > limits.Max.X)
                sTChange.X = limits.Max.X * 0.9999 - currentST.X; // somewhere I get rounding precision errors, lets not be too inside
            if (potentialST.Y > limits.Max.Y)
                sTChange.Y = limits.Max.Y * 0.9999 - currentST.Y; // somewhere I get rounding precision errors, lets not be too inside

            if (potentialST.X < limits.Min.X)
                sTChange.X = limits.Min.X * 0.9999 - currentST.X; // somewhere I get rounding precision errors, lets not be too inside
            if (potentialST.Y < limits.Min.Y)
                sTChange.Y = limits.Min.Y * 0.9999 - currentST.Y; // somewhere I get rounding precision errors, lets not be too inside
        }

        /// <summary>
        /// tries to set currentST + sTChange as new source tilt and if it is out of allowed range, decreases it until it succeeds or too many attemps were performed.
        /// it changes currentST variable to the Source tilt value so it can be ensured it reflects the source tilt
        /// </summary>
        /// <param name="currentST">current source tilt</param>
        /// <param name="sTChange">source tilt change we would like to set to</param>
        private void UpdateCurrentSTAndCorrectChangeWhenClipped(DoublePair currentST, DoublePair sTChange)
        {
            var success = false;
            var clipRepeats = LocalSettings.OpticsClipRepeatCount;
            DoublePair potentialST = null;
            while (!success && clipRepeats-- > 0)
            {
                AbortIfRequested();

                try
                {
                    // potentialST is worked out afresh on each attempt from the shrunk sTChange.
                    // currentST is only overwritten after the microscope accepted the value, so on
                    // failure it still matches the hardware.
                    potentialST = currentST + sTChange;
                    Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue = new Point(potentialST.X, potentialST.Y);
                    currentST.CopyValueFrom(potentialST);
                    success = true;
                    Logger.Log("New ST value {0} set, used ST change was {1}", currentST, sTChange);
                }
                catch (Exception)
                {
                    // Each rejected attempt multiplies the step by 0.63: 1.0, 0.63, 0.397 over the
                    // three attempts. If sTChange is the caller's object and the operator works in
                    // place, the caller's change is shrunk as well.
                    sTChange *= LocalSettings.OpticsClipRepeatPctChange;
                    Logger.Log("Exception occured while setting new ST value {0}, changing ST change to be done to {1}", potentialST, sTChange);
                }
            }

            // If every attempt is rejected, the tilt stays at its last accepted value and the
            // exception ends the run. StartInternal then restores the original tilt.
            if (!success)
                throw new InvalidOperationException("Impossible to set new ST value - probably correct ST is outside limits?");
        }

        /// <summary>
        /// check the spot size - wheter it's within limits and whether the crossover is too big or too small
        /// </summary>
        /// <param name="spotCrossSection">spot crossection size</param>
        /// <returns>all good (None), lower crossover (Shrink) or increase crossover (Grow)</returns>
        private SpotSizeChangeDirection GetCrossoverSizeChangeDirectionFromSize(DoublePair spotCrossSection)
        {
            // set zoom target value
            if (spotCrossSection.X > LocalSettings.CrossOverSizeMax.X || spotCrossSection.Y > LocalSettings.CrossOverSizeMax.Y)
                return SpotSizeChangeDirection.Shrink;

            if (spotCrossSection.X < LocalSettings.CrossOverSizeMin.X || spotCrossSection.Y < LocalSettings.CrossOverSizeMin.Y)
                return SpotSizeChangeDirection.Grow;

            return SpotSizeChangeDirection.None;
        }

        /// <summary>
        /// Extract image from the microscope, acquires secondary scanning measurement and gauss filter the image
        /// </summary>
        /// <returns>Gauss filtered image</returns>
        private RawImage GetGaussedImage()
        {
            AbortIfRequested();

            // Reset scan
            Microscope.Beams.ElectronBeam.Scanning.RestartScan();

            // Scanning is restarted before capture so that the image is taken after the latest
            // setting change has reached the beam.
            var silentImage = AcquisitionHelper.GetImage(BeamType.Electron, DisplayIndex, 1, 10.0, settings.Resolution.BitDepth, Fei.Applications.SAL.Imaging.GetImageValidation.ApiaImageValidationIfAvailable);

            AbortIfRequested();
            return GaussImage(silentImage.Image);
        }

        /// <summary>
        /// Applies a gaussian blur to the image.
        /// </summary>
        /// <param name="img">Raw image to be filtered</param>
        /// <returns>Gauss filtered image</returns>
        private RawImage GaussImage(RawImage img)
        {
            return Utilities.Gauss.GaussBlur(new AdornedImage(img), null, LocalSettings.GaussSigma).Image;
        }

        /// <summary>
        /// Sets gain and offset directly or through speedup function based on the options
        /// </summary>
        /// <param name="gain"></param>
        /// <param name="offset"></param>
        private void SetGainAndOffset(double gain, double offset)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(DisplayIndex, gain, offset);
        }

        /// <summary>
        /// Sets just gain
        /// </summary>
        /// <param name="gain"></param>
        private void SetGain(double gain)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(DisplayIndex, gain, null);
        }

        /// <summary>
        /// Sets just offset
        /// </summary>
        /// <param name="offset"></param>
        private void SetOffset(double offset)
        {
            SEMStateHelper.SetCurrentDetectorGainOffset(DisplayIndex, null, offset);
        }

        /// <summary>
        /// Get value of gain
        /// </summary>
        /// <returns></returns>
        private double GetGain()
        {
            var det = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, DisplayIndex);
            // A null Gain means the detector has no gain control. Failing here stops the gain
            // correction from working from an undefined starting gain.
            if (det.Gain == null) throw new InvalidOperationException(string.Format("Gain is not supported on the current detector type in quad {0}.", DisplayIndex));

            return det.Gain.Value;
        }

        public override void ResetSettings()
        {
            Settings = new AutoSourceTiltSettings(typeof(AutoSourceTiltSettings).Namespace + ".AutoSourceTilt.xml");
        }

        /// <summary>
        ///   This is the main function that will be called, returned result is
        ///   the final result of the function. Start function is also the point,
        ///   where can the function potentionally throws AbortException so make
        ///   sure to clean up any changes to the microscope in this function.
        /// </summary>
        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());

            // Initialize members
            spotCharacteristicsEstimator = new SpotCharacteristicsEstimator(true);
            maxError = 0;
            Progress = 0;
            gainAndOffsetCorrectionMaxIterations = LocalSettings.GainAndOffsetCorrectionMaxIterations;

            // Little dirty: we want to send also source tilt value, because function settings can be serialized
            var originalST = TypeConvertor.ToDoublePair(Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue);

            // Save original useless states - copy everything so we restore exactly the same states which were present before the function start
            var originalScanMode = Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode;
            // A stage-scan mode is not saved as the mode to restore. It is replaced by absolute
            // mode, both on the microscope now and in the value the finally block applies.
            if (originalScanMode == Fei.Applications.SAL.ScanMode.kScanmoveStagescan)
            {
                originalScanMode = Fei.Applications.SAL.ScanMode.kScanmoveAbsolute;
                Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = originalScanMode;
            }

            var originalDetector = DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, DisplayIndex);

            var originalRes = new ImageResolution(Microscope.Beams.ElectronBeam.Scanning.Resolution.Width, Microscope.Beams.ElectronBeam.Scanning.Resolution.Height, Microscope.Beams.ElectronBeam.Scanning.ColorDepth);
            var originalDwell = Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue;
            var originalCrossover = Microscope.Beams.ElectronBeam.CrossOverZoom.ActualValue;
            var originalScanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings();
            var originalReducedArea = ElectronImageDataSource(DisplayIndex).ReadReducedAreaScanSettings();

            try
            {
                EnsureFavouredDetector(originalDetector);

                Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue = new Time(settings.DwellTime);
                var scanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings();
                scanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                scanSettings.ColorDepth = settings.Resolution.BitDepth;
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(scanSettings);
                ElectronImageDataSource(DisplayIndex).StartAcquiring();
                // Stage-scan mode is switched on only after the new scan settings and acquisition
                // are in place. The finally block undoes it through applyScanSettings.ScanMode.
                Microscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = Fei.Applications.SAL.ScanMode.kScanmoveStagescan;
                Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = LocalSettings.InitialCrossOverZoom;

                // A copy is passed in so that changes made during the search cannot alter
                // originalST, which the catch blocks use to restore the tilt.
                return FindIdealSourceTiltValue(new DoublePair(originalST));
            }
            catch (AbortException)
            {
                // The source tilt is restored only on abort or error. A normal return, including
                // Unreliable, leaves the best tilt that was found in place.
                RestoreOriginalSettings(originalST);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                RestoreOriginalSettings(originalST);
                throw;
            }
            finally
            {
                // Acquisition is stopped before the scan settings are restored. The original
                // detector, zoom, scan and dwell settings are reapplied in every case, including
                // success.
                ElectronImageDataSource(DisplayIndex).StopAcquiring();

                //Set original crossover zoom
                Microscope.Beams.ElectronBeam.CrossOverZoom.TargetValue = originalCrossover;

                // Set detector back
                DetectorHelper.SetDetectorHACKProblemWithPlatformAndSAL(BeamType.Electron, originalDetector, DisplayIndex);

                // Make a clone of scanSettings with a wrong resolution and apply it
                var applyScanSettings = (ScanSettings) originalScanSettings.Clone();
                applyScanSettings.ScanMode = originalScanMode;
                applyScanSettings.ScanResolution = new ScanResolution(originalRes.Width, originalRes.Height);
                applyScanSettings.ColorDepth = originalRes.BitDepth;

                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(applyScanSettings);
                ElectronImageDataSource(DisplayIndex).ApplyReducedAreaScanSettings(originalReducedArea);
                Microscope.Beams.ElectronBeam.Scanning.DwellTime.ActualValue = originalDwell;
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            return string.Format("Source Tilt = {0}", Alignments.ElectronOpticsAlignment.SourceTilt.TargetValue);
        }
    }
}

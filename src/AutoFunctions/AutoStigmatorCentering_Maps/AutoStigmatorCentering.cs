/*
 * Centres the electron-beam stigmator by tuning the upper X and Y stigmator-centering (SC)
 * alignments until wobbling the stigmator no longer moves the image. StartInternal saves the scan,
 * stigmator and rotation state, applies a small square reduced-area scan, settles whether SC
 * follows scan rotation and which rotation to apply to measured shifts, then runs
 * FindIdealStigmatorCentering. For each enabled axis, FindNoticeableStigChange grows a stigmator
 * step until it gives a measurable shift. MainSearchingCycles then moves SC step by step, using
 * images taken at the original stigmator value minus and plus that step. Detection results are
 * written back into localSettings through SetProperty. acquisitionRectangle is set before any
 * image is taken, and the finally block restores scan settings, stigmator, line integration and
 * rotation.
 */
using System;
using System.Windows;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.Settings;
using static AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.Utilities.Registration;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.LocalSettings;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Imaging;
using Fei.Applications.SAL.Beams;
using System.Drawing;
using Point = System.Windows.Point;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps
{
    /// <summary>
    /// Each run works on the stigmator value read at its start and changes SC only. SC is restored
    /// on abort or error, but the SC values it finds are kept on success.
    /// </summary>
    internal class AutoStigmatorCentering : AutoFunction<AutoStigmatorCenteringSettings>
    {
        /// <summary>
        /// Selects which stigmator component is wobbled and which SC alignment (upper X or upper Y)
        /// is read, limited or written by the shared helpers.
        /// </summary>
        private enum StigCenteringType
        {
            X,
            Y
        }

        /// <summary>
        /// Holds the tuning values and also caches detected facts (autorotation flag, correction
        /// direction) through SetProperty, so later runs skip those detections.
        /// </summary>
        private readonly AutoStigmatorCenteringLocalSettings localSettings;
        /// <summary>
        /// Pixel rectangle of the reduced area at settings.Resolution; GetImage crops every frame
        /// to it, so it must be set before the first GetImage call.
        /// </summary>
        private Rectangle acquisitionRectangle;

        /// <summary>
        /// These three properties fetch the hardware objects again on every access instead of
        /// caching them.
        /// </summary>
        private Fei.Applications.SAL.Alignments.IElectronBeamCorrUIStigUpperX SCCorrUIStigUpperX { get { return Alignments.ElectronOpticsAlignment.CorrUIStigUpperX; } }
        private Fei.Applications.SAL.Alignments.IElectronBeamCorrUIStigUpperY SCCorrUIStigUpperY { get { return Alignments.ElectronOpticsAlignment.CorrUIStigUpperY; } }
        private Fei.Applications.SAL.IStigmator Stigmator { get { return Microscope.Beams.ElectronBeam.Stigmator; } }

        /// <summary>
        /// Settings are loaded from defaults here, so a fresh instance never carries over values
        /// changed on an earlier one.
        /// </summary>
        public AutoStigmatorCentering(AutoStigmatorCenteringLocalSettings localSettings)
        {
            this.localSettings = localSettings;
            ResetSettings();
        }

        public override void ResetSettings()
        {
            // Each reset replaces the whole Settings object, discarding any changes made to it
            // since construction.
            Settings = new AutoStigmatorCenteringSettings(typeof(AutoStigmatorCenteringSettings).Namespace + ".AutoStigmatorCenteringSettings.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            Logger.Log(Severity.Info, "Using local settings -->\r\n" + localSettings.LogProperties());
            Progress = 0;

            // All originals are captured before the try so that catch and finally can put them
            // back however the run ends.
            var originalLineIntegration = Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;

            var originalSCX = SCCorrUIStigUpperX.TargetValue.ToDoublePair();
            var originalSCY = SCCorrUIStigUpperY.TargetValue.ToDoublePair();

            // originalStig stays the centre of every wobble for both axes; nothing later reads the
            // stigmator back to update it.
            var originalStig = ((Point)Stigmator.TargetValue).ToDoublePair();

            // Both scan settings are read before anything is changed; finally reapplies the
            // reduced-area ones first and the full ones last.
            var reducedAreaScanSettings = ElectronImageDataSource(DisplayIndex).ReadReducedAreaScanSettings();
            var fullScanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings();
            // Stays null unless auto scan rotation is zeroed below, so finally only restores a
            // rotation that was actually changed.
            double? originalRotation = null;
            try
            {
                // Works on a clone so reducedAreaScanSettings keeps the original values for the
                // restore in finally.
                var scanSettings = (ScanSettings)reducedAreaScanSettings.Clone();
                scanSettings.DwellTime = new Time(settings.DwellTime);
                scanSettings.NumberOfFrames = settings.FrameCount;
                // Several frames are averaged with the Mean filter; a single frame uses Removal
                // instead.
                scanSettings.Filter = scanSettings.NumberOfFrames != 1 ? FilterType.Mean : FilterType.Removal;
                scanSettings.LineIntegration = settings.LineIntegration;
                scanSettings.ColorDepth = settings.Resolution.BitDepth;
                scanSettings.ScanResolution = new Fei.Applications.SAL.ScanResolution(settings.Resolution.Width, settings.Resolution.Height);

                // Runs before the area is copied into scanSettings, so the checked and possibly
                // adjusted location is the one applied.
                ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(settings.Resolution, settings.ReducedAreaLocation, "AutoStigmatorCentering", 100);
                scanSettings.ReducedArea = settings.ReducedAreaLocation.ToWindowsRect();
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(scanSettings);

                acquisitionRectangle = settings.ReducedAreaLocation.GetReducedAreaLocationInPixels(settings.Resolution);
                // Registration needs a square area; this ArgumentException is caught by the
                // general catch below, which restores SC and rethrows.
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                    throw new ArgumentException(string.Format("Acquisition area has to be square, now it is {0}x{1}", acquisitionRectangle.Width, acquisitionRectangle.Height));

                // Acquisition has to run before GetRequiredSRAngle, because angle detection takes
                // images.
                ElectronImageDataSource(DisplayIndex).StartAcquiring();

                // Autorotation detection runs only while the flag is unknown; its stored result
                // makes later runs skip it and lets RotateShift read .Value.
                if (!localSettings.StigmatorCenteringAutorotated.HasValue)
                {
                    var result = DetectIsStimatorCenteringAutoRotationAvailable();
                    localSettings.SetProperty(nameof(localSettings.StigmatorCenteringAutorotated), result);
                }

                // Auto scan rotation is forced to zero only when SC does not follow scan rotation
                // and the zero-angle option is set; the old angle is kept in radians.
                if (!localSettings.StigmatorCenteringAutorotated.Value && localSettings.UseZeroAutoRotationAngle)
                {
                    Logger.Log(Severity.Info, "Using zero AutoRotation angle.");
                    originalRotation = Microscope.Beams.ElectronBeam.AutoScanRotation.TargetValue.GetValue(AngleUnit.Rad);
                    Microscope.Beams.ElectronBeam.AutoScanRotation.TargetValue = new Angle(0);
                }

                // A null angle means measured shifts are used unrotated by RotateShift.
                var requiredScanRotation = GetRequiredSRAngle();

                var searchResult = FindIdealStigmatorCentering(requiredScanRotation, originalSCX, originalSCY, originalStig);

                Progress = 1;
                return searchResult;
            }
            catch (AbortException)
            {
                RestoreOriginalSettings(originalSCX, originalSCY);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                RestoreOriginalSettings(originalSCX, originalSCY);
                throw;
            }
            finally
            {
                // Acquisition stops first so the following setting changes are not made while
                // scanning for this function.
                ElectronImageDataSource(DisplayIndex).StopAcquiring();
                // Returns the stigmator to its starting value even if a wobble left it offset by a
                // failure.
                Stigmator.TargetValue = originalStig.ToCommonPoint<Voltage>();
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ElectronImageDataSource(DisplayIndex), reducedAreaScanSettings);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(fullScanSettings);
                Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = originalLineIntegration;
                if (originalRotation.HasValue)
                    Microscope.Beams.ElectronBeam.AutoScanRotation.TargetValue = new Angle(originalRotation.Value, AngleUnit.Rad);
            }
        }

        /// <summary>
        /// Reports the SC targets as they stand at the call, so after a successful run these are
        /// the newly found values.
        /// </summary>
        protected override string GetAffectedParameterNamesAndValues()
        {
            return string.Format("Stigmator Centering X = {0}, Y = {1}", SCCorrUIStigUpperX.TargetValue, SCCorrUIStigUpperY.TargetValue);
        }

        /// <summary>
        /// Writes both SC alignments back; used only on failure paths, never on success.
        /// </summary>
        private void RestoreOriginalSettings(DoublePair oldStigCenterX, DoublePair oldStigCenterY)
        {
            SCCorrUIStigUpperX.TargetValue = oldStigCenterX.ToWindowsPoint();
            SCCorrUIStigUpperY.TargetValue = oldStigCenterY.ToWindowsPoint();
        }

        /// <summary>
        /// X is done before Y, and Y starts from SC X as X left it. The result is Unreliable if
        /// either axis is; an axis that is disabled or found already aligned counts as Ok.
        /// </summary>
        private AutoFunctionResult FindIdealStigmatorCentering(double? requiredScanRotation, DoublePair originalSCX, DoublePair originalSCY, DoublePair originalStig)
        {
            var resultX = AutoFunctionResult.Ok;
            var resultY = AutoFunctionResult.Ok;

            if (localSettings.AlignX)
            {
                // Null means the wobble never moved the image by more than MaxError, so this axis
                // skips the search and keeps resultX at Ok.
                var noticeableStigChange = FindNoticeableStigChange(originalStig, StigCenteringType.X);
                Progress = 0.25;

                if (noticeableStigChange.HasValue)
                    resultX = MainSearchingCycles(originalSCX, originalStig, noticeableStigChange.Value, requiredScanRotation, StigCenteringType.X);

                Progress = 0.5;
            }

            if (localSettings.AlignY)
            {
                var noticeableStigChange = FindNoticeableStigChange(originalStig, StigCenteringType.Y);
                Progress = 0.75;

                if (noticeableStigChange.HasValue)
                    resultY = MainSearchingCycles(originalSCY, originalStig, noticeableStigChange.Value, requiredScanRotation, StigCenteringType.Y);

                Progress = 1;
            }

            if (resultX == AutoFunctionResult.Unreliable || resultY == AutoFunctionResult.Unreliable)
                return AutoFunctionResult.Unreliable;

            return AutoFunctionResult.Ok;
        }

        /// <summary>
        /// Finds the stigmator half-amplitude used for wobbling. The reference image is taken at
        /// the current stigmator. Each pass sets original minus step, then original plus step, and
        /// measures the shift from the reference to an image at the high value. The step doubles
        /// until that shift reaches TargetStigStepSearchImageShift.
        /// </summary>
        private double? FindNoticeableStigChange(DoublePair originalStig, StigCenteringType stigCenteringType)
        {
            var referenceImage = GetImage(true);
            // Starting step, e.g. sensitivity 3.84 and MinStigStep 0.5 give 3.84 / 1920 * 0.5 =
            // 0.001.
            var stigStep = GetStigmatorSensitivity(stigCenteringType) / 1920 * localSettings.MinStigStep;
            var oldStigStep = 0.0;

            var stigmatorLimits = GetStigmatorLimits(stigCenteringType);
            var ratio = 0.0;

            var shift = new DoublePair();
            var safetyBreak = 0;
            // safetyBreak counts passes inside the condition, so the first pass sees 1. Setting it
            // to the maximum inside the body ends the loop after the current pass, leaving it at
            // maximum + 1.
            while (shift.Length() < localSettings.TargetStigStepSearchImageShift && safetyBreak++ < localSettings.MaxStepCountForStigStepSearch)
            {
                // Each pass adds 1/Max/4, so the whole search advances Progress by at most 0.25.
                Progress += 1.0 / localSettings.MaxStepCountForStigStepSearch / 4;
                AbortIfRequested();

                // The first pass uses the starting step; later passes double it, e.g. 0.001,
                // 0.002, 0.004.
                if (safetyBreak != 1)
                {
                    oldStigStep = stigStep;
                    stigStep *= 2;
                    var stepLimited = false;
                    // Keeps original plus step inside the logical limits at 99% of the remaining
                    // distance, e.g. original 0.5, max 1.0, doubled step 0.6 gives 0.5 * 0.99 =
                    // 0.495.
                    if (GetStigmatorValue(originalStig, stigCenteringType) + stigStep >= stigmatorLimits.Max)
                    {
                        stigStep = (stigmatorLimits.Max - GetStigmatorValue(originalStig, stigCenteringType)) * 0.99;
                        stepLimited = true;
                    }

                    // Same clamp toward the lower limit, since the wobble also applies original
                    // minus step.
                    if (GetStigmatorValue(originalStig, stigCenteringType) - stigStep <= stigmatorLimits.Min)
                    {
                        stigStep = (GetStigmatorValue(originalStig, stigCenteringType) - stigmatorLimits.Min) * 0.99;
                        stepLimited = true;
                    }

                    // A clamped step cannot be doubled further, so the search ends after this
                    // measurement.
                    if (stepLimited)
                    {
                        safetyBreak = localSettings.MaxStepCountForStigStepSearch;
                        Logger.Log(Severity.Warning, "It was not possible to use stig step {0} as using this step would cross stig limits. Using {1} instead and terminating iterations.", oldStigStep * 2, stigStep);
                    }
                }

                var oldStigStep2 = stigStep;
                // Sets the low, then the high stigmator value; true means an optics clip forced a
                // smaller step, which also ends the search.
                if (UpdateCurrentStigTestSymmetryAndCorrectStigStepWhenClipped(originalStig, ref stigStep, stigCenteringType))
                {
                    safetyBreak = localSettings.MaxStepCountForStigStepSearch;
                    Logger.Log(Severity.Warning, "It was not possible to use stig step {0} as using this step caused optics clip. Using {1} instead and terminating iterations.", oldStigStep2, stigStep);
                }

                // Skipped on the first pass, where oldStigStep is still 0. Later it is 2 for a
                // plain doubling and less after a clamp.
                if (safetyBreak != 1)
                    ratio = stigStep / oldStigStep;

                // Lets the stigmator settle so the new frame shows the new value.
                System.Threading.Thread.Sleep(localSettings.StigSetStabilizationTimeMS);
                var testImage = GetImage(true);

                var oldShift = shift;
                shift = GetShiftOfImages(referenceImage, testImage);

                Logger.Log("Stig search {0} iteration: {1}, Stig step: {2}, image shift length: {3:F2}px, vector: {4}", stigCenteringType, safetyBreak, stigStep, shift.Length(), shift);

                // The linearity check needs a previous shift above the noise level MaxError; the
                // first pass has a zero previous shift and is never checked.
                var oldShiftLength = oldShift.Length();
                if (oldShiftLength > localSettings.MaxError)
                {
                    // Expected range assumes shift scales with step, e.g. old shift 4px, ratio 2,
                    // deviation 0.25 gives 6px to 10px.
                    var minShiftExpected = oldShiftLength * ratio * (1 - localSettings.StigStepSearchAllowedShiftDeviation);
                    var maxShiftExpected = oldShiftLength * ratio * (1 + localSettings.StigStepSearchAllowedShiftDeviation);

                    var currentShift = shift.Length();
                    if (currentShift < minShiftExpected || currentShift > maxShiftExpected)
                    {
                        Logger.Log("Stig search early stop - shift not within expected range <{0}px, {1}px>", minShiftExpected, maxShiftExpected);
                        // A shift outside that range falls back to the previous step, which still
                        // behaved linearly.
                        stigStep = oldStigStep;
                        break;
                    }
                }
            }

            Logger.Log("Stig search {0} result Stig step: {1}", stigCenteringType, stigStep);
            // safetyBreak exceeds the maximum only when the counter ran out or a pass was forced
            // to be last. A break or reaching the target shift leaves it at or below the maximum.
            if (safetyBreak > localSettings.MaxStepCountForStigStepSearch && shift.Length() < localSettings.MaxError)
            {
                Logger.Log("Already aligned");
                return null;
            }

            // The returned value is the half-amplitude that GetStigShifts uses for every later
            // measurement on this axis.
            return stigStep;
        }

        /// <summary>
        /// Iteratively changes the SC alignment of one axis so the shift between images at original
        /// minus and plus the step falls below MaxError. It keeps the best SC seen and leaves the
        /// stigmator at its original value.
        /// </summary>
        private AutoFunctionResult MainSearchingCycles(DoublePair originalSC, DoublePair originalStig, double noticeableStigChange, double? requiredScanRotation, StigCenteringType stigCenteringType)
        {
            // The direction is taken from settings if present, otherwise it is detected once and
            // stored, and then reused for both axes.
            var stigmatorCorrectionDirection = GetStigmatorCorrectionDirection(originalStig, noticeableStigChange, requiredScanRotation, stigCenteringType);

            // Per-component tolerance: with MaxError 2px it is about 1.414px, and a shift with
            // both components at that value has length exactly 2px.
            var smoothingSCChangePixelErrorDistance = localSettings.MaxError / Math.Sqrt(2.0);
            var sCLimits = GetStigmatorCenteringLimits(stigCenteringType);
            // The predictor gets a per-component step of the SC limits' Max divided by
            // MinSCStepLimitsFraction, e.g. Max.X 10 and fraction 1000 give 0.01.
            var sCChangeFilter = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(new DoublePair(sCLimits.Max.X / localSettings.MinSCStepLimitsFraction, sCLimits.Max.Y / localSettings.MinSCStepLimitsFraction), smoothingSCChangePixelErrorDistance, true);

            // Starting shift measured with SC at its original value; it becomes the first best
            // result.
            var originalImageShift = GetStigShifts(originalStig, noticeableStigChange, requiredScanRotation, "0", stigCenteringType);
            var previousImageShift = new DoublePair(originalImageShift);
            var currentSC = new DoublePair(originalSC);
            var bestSC = new DoublePair(originalSC);

            var bestImageShift = new DoublePair(originalImageShift);
            var imageShift = originalImageShift;
            var safetyCounter = 0;
            // Stops once the shift length drops below MaxError or after MaxStepCount changes.
            while (imageShift.Length() >= localSettings.MaxError && safetyCounter++ < localSettings.MaxStepCount)
            {
                AbortIfRequested();
                // Each pass adds 1/MaxStepCount/4, so this loop also advances Progress by at most
                // 0.25.
                Progress += 1.0 / localSettings.MaxStepCount / 4;

                var scChangeSize = sCChangeFilter.GetDoublePairChangeSize(imageShift);

                var directionVector = DoublePairValueHelper.GetDirectionVectorFromShiftVector(imageShift, smoothingSCChangePixelErrorDistance, stigmatorCorrectionDirection);
                // The size comes from the predictor and the sign from the shift and correction
                // direction, multiplied component by component.
                var sCChange = new DoublePair(scChangeSize.X * directionVector.X, scChangeSize.Y * directionVector.Y);

                // Changes sCChange in place so currentSC + sCChange stays inside the SC limits.
                CorrectSCChangeByLALimits(currentSC, sCChange, sCLimits);

                Logger.Log("{0} iteration: {1}, image shift length: {2:F2}px, vector: {3}, SC change to be done: {4}", stigCenteringType, safetyCounter, imageShift.Length(), imageShift, sCChange);
                // On success currentSC is updated in place to the value now set in hardware.
                UpdateCurrentSCAndCorrectSCChangeWhenClipped(currentSC, sCChange, stigCenteringType);

                previousImageShift = new DoublePair(imageShift);
                imageShift = GetStigShifts(originalStig, noticeableStigChange, requiredScanRotation, safetyCounter.ToString(), stigCenteringType);

                // Feeds the applied change and the shifts before and after it back to the
                // predictor for the next size estimate.
                sCChangeFilter.RememberRealShiftData(sCChange, previousImageShift, imageShift);

                // Only a strictly shorter shift replaces the best, so ties keep the earlier SC.
                if (imageShift.Length() < bestImageShift.Length())
                {
                    bestSC = new DoublePair(currentSC);
                    bestImageShift = imageShift;
                }
            }

            // If the final SC is not the best one, the best SC is written back to the same
            // alignment axis so hardware matches the reported result.
            if (bestSC.X != currentSC.X || bestSC.Y != currentSC.Y)
            {
                Logger.Log("Last iteration did not produce the best result, returning to the best one");
                currentSC = bestSC;
                imageShift = bestImageShift;
                if (stigCenteringType == StigCenteringType.X)
                    SCCorrUIStigUpperX.TargetValue = currentSC.ToWindowsPoint();
                else
                    SCCorrUIStigUpperY.TargetValue = currentSC.ToWindowsPoint();
            }

            Logger.Log("{0} final image shift length: {1:F2}px, vector: {2}", stigCenteringType, imageShift.Length(), imageShift);

            // The measurements left the stigmator offset by the step; resetting it here lets the Y
            // axis and finally start from the original.
            Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(originalStig.X), new Voltage(originalStig.Y));
            // Ok only when the kept (best) shift is under MaxError; otherwise Unreliable after
            // logging.
            if (imageShift.Length() < localSettings.MaxError)
                return AutoFunctionResult.Ok;

            Logger.Log("No convergence {0} under the given limit {1} within {2} iterations", stigCenteringType, localSettings.MaxError, localSettings.MaxStepCount);
            return AutoFunctionResult.Unreliable;
        }

        /// <summary>
        /// Returns null when SC follows scan rotation (a null flag does not count as true here).
        /// Later choices override earlier ones: zero if enabled, then a configured angle, then a
        /// detected angle if detection succeeds.
        /// </summary>
        private double? GetRequiredSRAngle()
        {
            if (localSettings.StigmatorCenteringAutorotated == true)
                return null;

            double? requiredScanRotation = null;
            if (localSettings.UseZeroAutoRotationAngle)
                requiredScanRotation = 0;

            if (localSettings.StigmatorCenteringAngleRads.HasValue)
                requiredScanRotation = localSettings.StigmatorCenteringAngleRads;

            if (localSettings.AutoDetectStigmatorCenteringAngle)
            {
                var detectedAngle = DetectSCAngleRads();
                requiredScanRotation = detectedAngle.HasValue ? detectedAngle : requiredScanRotation;
            }

            Logger.Log(Severity.Info, $"Required SR angle to compensate beam rotation: {requiredScanRotation}rad ({requiredScanRotation * 180 / Math.PI}deg).");
            return requiredScanRotation;
        }

        /// <summary>
        /// Measures the scan-rotation angle at which SC X moves the image. SC X is stepped from 0
        /// with the stigmator set high on X, and the angle is computed from the first shift that
        /// reaches TargetStigStepSearchImageShift. Returns null if none is found.
        /// </summary>
        private double? DetectSCAngleRads()
        {
            Logger.Log(Severity.Info, "Detecting SC correction angle.");

            var originalStig = Stigmator.TargetValue;
            var originalSCX = SCCorrUIStigUpperX.TargetValue;

            try
            {
                var originalSR = GetScanRotationRads().GetValueOrDefault();

                var stigmatorLimits = GetStigmatorLimits(StigCenteringType.X);
                // Built from (0, 0), so the Y stigmator component is set to 0 as well.
                var centerOfScan = GetChangedStigmatorValue(new DoublePair(0, 0), 0.99 * stigmatorLimits.Max, StigCenteringType.X);
                Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(centerOfScan.X), new Voltage(centerOfScan.Y)); // to reach maximum usable LV range without LV converter to overlfow

                SCCorrUIStigUpperX.TargetValue = new Point(0, 0);

                System.Threading.Thread.Sleep(localSettings.StigSetStabilizationTimeMS);
                var referenceImage = GetImage(true);

                var sCLimits = GetStigmatorCenteringLimits(StigCenteringType.X);
                // Dividing by count + 1 keeps the last step below the limit, e.g. Max.X 10 and 4
                // steps give 2 per step, reaching 8.
                var scIncrement = sCLimits.Max.X / (localSettings.MaxStepCountForAngleSearch + 1);
                // With a stored direction, the step sign is reversed when its X component is
                // positive.
                if (localSettings.PositiveImageShiftToSCChangeDirection != null)
                    scIncrement *= -1.0 * localSettings.PositiveImageShiftToSCChangeDirection.X;

                var shift = new DoublePair();

                double sCValue = 0;

                var iterationsNeeded = 0;
                while (shift.Length() < localSettings.TargetStigStepSearchImageShift && iterationsNeeded++ < localSettings.MaxStepCountForAngleSearch)
                {
                    sCValue += scIncrement;

                    var newValue = new Point(sCValue, 0.0);
                    SCCorrUIStigUpperX.TargetValue = newValue;

                    System.Threading.Thread.Sleep(localSettings.StigSetStabilizationTimeMS);

                    var testImage = GetImage(true);
                    shift = GetShiftOfImages(referenceImage, testImage);
                }

                // The counter exceeds the maximum only when every step ran without reaching the
                // target shift.
                if (iterationsNeeded > localSettings.MaxStepCountForAngleSearch)
                {
                    Logger.Log(Severity.Warning, "Correction angle NOT found: vector " + shift + ".");
                    return null;
                }

                // E.g. scan rotation 0 and shift (0, 5) give 0 - atan2(5, 0) = -π/2 radians.
                var calculatedAngle = originalSR - Math.Atan2(shift.Y, shift.X);
                Logger.Log(Severity.Info, $"Correction angle found: vector {shift}, angle {calculatedAngle}rad ({calculatedAngle * 180 / Math.PI})deg.");
                return calculatedAngle;
            }
            catch
            {
                throw;
            }
            finally
            {
                // Stigmator and SC X are restored whether an angle was found, not found, or an
                // exception left the method.
                Stigmator.TargetValue = originalStig;
                SCCorrUIStigUpperX.TargetValue = originalSCX;
            }
        }

        /// <summary>
        /// Returns unit signs per component that map a positive image shift to an SC change
        /// direction.
        /// </summary>
        private DoublePair GetStigmatorCorrectionDirection(DoublePair originalStig, double noticeableStigChange, double? requiredScanRotation, StigCenteringType stigCenteringType)
        {
            if (localSettings.PositiveImageShiftToSCChangeDirection != null)
                return new DoublePair(localSettings.PositiveImageShiftToSCChangeDirection);

            var detectedDirection = DetectStigmatorCorrectionDirection(originalStig, noticeableStigChange, requiredScanRotation, stigCenteringType);
            localSettings.SetProperty(nameof(localSettings.PositiveImageShiftToSCChangeDirection), detectedDirection);
            return detectedDirection;
        }

        /// <summary>
        /// Moves SC X to 10% of its Max on both components, measures the wobble shift of the given
        /// axis, and returns minus the sign of each shift component, e.g. shift (3, -2) gives (-1,
        /// 1). A zero component yields -1.
        /// </summary>
        private DoublePair DetectStigmatorCorrectionDirection(DoublePair originalStig, double noticeableStigChange, double? requiredScanRotation, StigCenteringType stigCenteringType)
        {
            Logger.Log("Detecting SC correction vector.");

            var response = new DoublePair(-1, -1);

            var originalStigValue = Stigmator.TargetValue;
            var originalSCValue = SCCorrUIStigUpperX.TargetValue;
            var sclimits = GetStigmatorCenteringLimits(StigCenteringType.X);
            try
            {
                SCCorrUIStigUpperX.TargetValue = new Point(0.1 * sclimits.Max.X, 0.1 * sclimits.Max.Y);

                var positiveChangedImageShift = GetStigShifts(originalStig, noticeableStigChange, requiredScanRotation, "", stigCenteringType);
                if (positiveChangedImageShift.X < 0)
                    response.X *= -1;
                if (positiveChangedImageShift.Y < 0)
                    response.Y *= -1;

                Logger.Log(Severity.Info, string.Format("Detected SC correction vector: {0}.", response));
            }
            catch
            {
                throw;
            }
            finally
            {
                Stigmator.TargetValue = originalStigValue;
                SCCorrUIStigUpperX.TargetValue = originalSCValue;
            }

            return response;
        }

        /// <summary>
        /// Sets scan rotation to 0, SC X to (half Max, 0), then rotates scan by π/2 and reads SC X
        /// back. A change above 1e-3 means SC follows scan rotation. SC X and rotation are restored
        /// in finally.
        /// </summary>
        private bool DetectIsStimatorCenteringAutoRotationAvailable()
        {
            var sciLimits = GetStigmatorCenteringLimits(StigCenteringType.X);

            var originalSCValue = SCCorrUIStigUpperX.TargetValue;
            var originalSR = GetScanRotationRads().GetValueOrDefault();
            try
            {
                Logger.Log(Severity.Info, "Detecting SC autorotation:");

                SetScanRotationRads(0.0);
                var originalValue = sciLimits.Max.X / 2.0;
                SCCorrUIStigUpperX.TargetValue = new Point(originalValue, 0.0);

                SetScanRotationRads(Math.PI / 2.0);
                var sCValue = SCCorrUIStigUpperX.TargetValue.X;

                var result = Math.Abs(sCValue - originalValue) > 1e-3;
                Logger.Log(Severity.Info, $"SC X value change: { originalValue} -> { sCValue}. Autorotation detected: { result}.");
                return result;
            }
            finally
            {
                SCCorrUIStigUpperX.TargetValue = originalSCValue;
                SetScanRotationRads(originalSR);
            }
        }

        /// <summary>
        /// Each component that would cross a bound is set to reach 0.9999 of that bound instead;
        /// the four checks mutate sCChange directly.
        /// </summary>
        private void CorrectSCChangeByLALimits(DoublePair currentSC, DoublePair sCChange, Fei.Applications.SAL.Limits<Point> sCLimits)
        {
            var targetValue = currentSC + sCChange;
            if (targetValue.X > sCLimits.Max.X)
                sCChange.X = sCLimits.Max.X * .9999 - currentSC.X;

            if (targetValue.Y > sCLimits.Max.Y)
                sCChange.Y = sCLimits.Max.Y * .9999 - currentSC.Y;

            if (targetValue.X < sCLimits.Min.X)
                sCChange.X = sCLimits.Min.X * .9999 - currentSC.X;

            if (targetValue.Y < sCLimits.Min.Y)
                sCChange.Y = sCLimits.Min.Y * .9999 - currentSC.Y;
        }

        /// <summary>
        /// Tries up to OpticsClipRepeatCount times to set the low and then the high stigmator
        /// value, leaving the high one set. Each failure scales the step by
        /// OpticsClipRepeatPctChange, e.g. 0.01 with 0.8 becomes 0.008. It throws when all attempts
        /// fail and returns whether the step was reduced.
        /// </summary>
        private bool UpdateCurrentStigTestSymmetryAndCorrectStigStepWhenClipped(DoublePair originalStig, ref double stigStep, StigCenteringType stigCenteringType)
        {
            var changeSettingSucceeded = false;
            var stepWasChanged = false;

            var safetyCounter = localSettings.OpticsClipRepeatCount;
            while (!changeSettingSucceeded && safetyCounter-- > 0)
            {
                var stigHigh = GetChangedStigmatorValue(originalStig, stigStep, stigCenteringType);
                var stigLow = GetChangedStigmatorValue(originalStig, -stigStep, stigCenteringType);
                // lowSet is used only to log which of the two values failed.
                var lowSet = false;

                try
                {
                    Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(stigLow.X), new Voltage(stigLow.Y));
                    lowSet = true;
                    Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(stigHigh.X), new Voltage(stigHigh.Y));
                    changeSettingSucceeded = true;
                }
                catch (Exception e)
                {
                    stepWasChanged = true;
                    stigStep = stigStep * localSettings.OpticsClipRepeatPctChange;
                    Logger.LogException(e, "Exception occured while setting new stigmator {0} value {1}, changing stigmator step to {2}", stigCenteringType, lowSet ? stigHigh : stigLow, stigStep);
                }
            }

            if (!changeSettingSucceeded)
                throw new InvalidOperationException($"Impossible to set new stigmator {stigCenteringType} value - stigmator step or stig step search count is too high or the tool is in some funny state");

            return stepWasChanged;
        }

        /// <summary>
        /// Tries up to OpticsClipRepeatCount times to apply currentSC + sCChange to the chosen
        /// axis, scaling the change by OpticsClipRepeatPctChange after each failure. currentSC is
        /// copied only after a write succeeds, so it always mirrors the last value set.
        /// </summary>
        private void UpdateCurrentSCAndCorrectSCChangeWhenClipped(DoublePair currentSC, DoublePair sCChange, StigCenteringType stigCenteringType)
        {
            var changeSettingSucceeded = false;

            var safetyCounter = localSettings.OpticsClipRepeatCount;
            DoublePair promissedCorrectSC = null;
            while (!changeSettingSucceeded && safetyCounter-- > 0)
            {
                try
                {
                    promissedCorrectSC = currentSC + sCChange;
                    if (stigCenteringType == StigCenteringType.X)
                        SCCorrUIStigUpperX.TargetValue = promissedCorrectSC.ToWindowsPoint();
                    else
                        SCCorrUIStigUpperY.TargetValue = promissedCorrectSC.ToWindowsPoint();

                    currentSC.CopyValueFrom(promissedCorrectSC);
                    changeSettingSucceeded = true;

                    Logger.Log("New SC {0} value {1} set, used SC change was {2}", stigCenteringType, currentSC, sCChange);
                }
                catch (Exception e)
                {
                    sCChange *= localSettings.OpticsClipRepeatPctChange;
                    Logger.LogException(e, "Exception occured while setting new SC {0} value {1}, changing SC change to be done to {2}", stigCenteringType, promissedCorrectSC, sCChange);
                }
            }

            if (!changeSettingSucceeded)
                throw new InvalidOperationException($"Impossible to set new SC {stigCenteringType} value - probably correct SC {stigCenteringType} is outside limits?");
        }

        /// <summary>
        /// Selects the sensitivity component of the wobbled axis, as a double.
        /// </summary>
        private double GetStigmatorSensitivity(StigCenteringType stigCenteringType)
        {
            if (stigCenteringType == StigCenteringType.X)
                return (double)Stigmator.Sensitivity.X;

            return (double)Stigmator.Sensitivity.Y;
        }

        /// <summary>
        /// Takes the stigmator's logical limits for just the chosen axis.
        /// </summary>
        private Infrastructure.Structures.Limits<double> GetStigmatorLimits(StigCenteringType stigCenteringType)
        {
            var stigLimits = Stigmator.LogicalLimits;
            if (stigCenteringType == StigCenteringType.X)
                return new Infrastructure.Structures.Limits<double>((double)stigLimits.Min.X, (double)stigLimits.Max.X);

            return new Infrastructure.Structures.Limits<double>((double)stigLimits.Min.Y, (double)stigLimits.Max.Y);
        }

        private double GetStigmatorValue(DoublePair stigValue, StigCenteringType stigCenteringType)
        {
            if (stigCenteringType == StigCenteringType.X)
                return stigValue.X;

            return stigValue.Y;
        }

        /// <summary>
        /// Returns a new pair with only the chosen component shifted, so the caller's pair is not
        /// modified.
        /// </summary>
        private DoublePair GetChangedStigmatorValue(DoublePair originalValue, double valueDifference, StigCenteringType stigCenteringType)
        {
            if (stigCenteringType == StigCenteringType.X)
                return new DoublePair(originalValue.X + valueDifference, originalValue.Y);

            return new DoublePair(originalValue.X, originalValue.Y + valueDifference);
        }

        /// <summary>
        /// X and Y map to the upper X and upper Y SC alignments respectively.
        /// </summary>
        private Fei.Applications.SAL.Limits<Point> GetStigmatorCenteringLimits(StigCenteringType stigCenteringType)
        {
            if (stigCenteringType == StigCenteringType.X)
                return SCCorrUIStigUpperX.LogicalLimits;

            return SCCorrUIStigUpperY.LogicalLimits;
        }

        /// <summary>
        /// Restarting the scan makes the returned frame start after the latest setting change; the
        /// frame is cropped to acquisitionRectangle and abort is checked before and after.
        /// </summary>
        private AdornedImage GetImage(bool getNewFrame)
        {
            AbortIfRequested();
            if (getNewFrame)
                Microscope.Beams.ElectronBeam.Scanning.RestartScan();

            var image = AcquisitionHelper.GetImagePart(Fei.Common.Metadata.BeamType.ElectronBeam, acquisitionRectangle, DisplayIndex, settings.FrameCount, 10, 8, GetImageValidation.CheckOpticsInFlux);
            AbortIfRequested();

            return image;
        }

        /// <summary>
        /// Measures the shift between images at reference minus step and reference plus step, then
        /// rotates it. Either setting may be retried once with a smaller step, and the result is
        /// divided by the scale factor to estimate the shift at the full step.
        /// </summary>
        private DoublePair GetStigShifts(DoublePair referenceStig, double stigStep, double? requiredScanRotation, string debugDescription, StigCenteringType stigCenteringType)
        {
            var stigLow = GetChangedStigmatorValue(referenceStig, -stigStep, stigCenteringType);
            var stigStepChanged = false;
            try
            {
                Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(stigLow.X), new Voltage(stigLow.Y));
            }
            catch (Exception e)
            {
                // The retry with the smaller step is not protected; if it also fails, the
                // exception propagates.
                Logger.LogException(Severity.Warning, e, "Failed to set lower stigmator value while measuring shifts, lowering step temporarily, scaling shift result, which may be inaccurate.");
                stigStepChanged = true;
                stigStep *= localSettings.OpticsClipRepeatPctChange;
                stigLow = GetChangedStigmatorValue(referenceStig, -stigStep, stigCenteringType);
                Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(stigLow.X), new Voltage(stigLow.Y));
            }

            System.Threading.Thread.Sleep(localSettings.StigSetStabilizationTimeMS);
            var testLow = GetImage(true);

            // Uses the possibly reduced step, so low and high stay symmetric about the reference.
            var stigHigh = GetChangedStigmatorValue(referenceStig, stigStep, stigCenteringType);

            try
            {
                Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(stigHigh.X), new Voltage(stigHigh.Y));
            }
            catch (Exception e)
            {
                // Only one reduction is allowed per measurement, because the scaling below divides
                // by the factor once.
                if (stigStepChanged)
                {
                    Logger.LogException(Severity.Warning, e, "Failed to set higher stigmator value while measuring shifts, step has been lowered before, giving up, tool is in some strange state.");
                    throw;
                }

                Logger.LogException(Severity.Warning, e, "Failed to set higher stigmator value while measuring shifts, lowering step temporarily, scaling shift result, which may be inaccurate.");

                stigStepChanged = true;
                stigStep *= localSettings.OpticsClipRepeatPctChange;
                stigHigh = GetChangedStigmatorValue(referenceStig, stigStep, stigCenteringType);
                Stigmator.TargetValue = new Fei.Common.Quantities.Point<Voltage>(new Voltage(stigHigh.X), new Voltage(stigHigh.Y));
            }

            System.Threading.Thread.Sleep(localSettings.StigSetStabilizationTimeMS);
            var testHigh = GetImage(true);

            var shift = GetShiftOfImages(testLow, testHigh);

            // Assumes shift scales linearly with step, e.g. factor 0.5 and a measured 3px give
            // 6px.
            if (stigStepChanged)
                shift /= localSettings.OpticsClipRepeatPctChange;

            shift = RotateShift(shift, requiredScanRotation, stigCenteringType);
            return shift;
        }

        /// <summary>
        /// Returns the registration shift between the two images as an (x, y) pair.
        /// </summary>
        private DoublePair GetShiftOfImages(AdornedImage img1, AdornedImage img2)
        {
            var registrationInfo = Register(img1, img2, 6, 4, Strategy.Direct);
            return new DoublePair(registrationInfo.Shift.x, registrationInfo.Shift.y);
        }

        /// <summary>
        /// Applies a plane rotation by (required angle - current scan rotation), e.g. π/2 turns (1,
        /// 0) into (0, 1). It is skipped when SC follows scan rotation or no angle is required.
        /// </summary>
        private DoublePair RotateShift(DoublePair shift, double? requiredScanRotation, StigCenteringType stigCenteringType)
        {
            if (localSettings.StigmatorCenteringAutorotated.Value == false && requiredScanRotation != null)
            {
                var originalSR = GetScanRotationRads().GetValueOrDefault();
                var rotation = requiredScanRotation.Value - originalSR;

                var scRX = shift.X * Math.Cos(rotation) - shift.Y * Math.Sin(rotation);
                var scRY = shift.X * Math.Sin(rotation) + shift.Y * Math.Cos(rotation);

                var scRotated = new DoublePair(scRX, scRY);
                Logger.Log($"SC {stigCenteringType} value {shift} rotated to {scRotated}, current SR {originalSR}, required {requiredScanRotation}.");
                return scRotated;
            }

            return shift;
        }

        /// <summary>
        /// Returns null when scan rotation is unavailable; callers turn that into 0 with
        /// GetValueOrDefault.
        /// </summary>
        private double? GetScanRotationRads()
        {
            if (Microscope.Beams.ElectronBeam.ScanRotation.IsAvailable)
                return Microscope.Beams.ElectronBeam.ScanRotation.TargetValue.GetValue(AngleUnit.Rad);

            return null;
        }
        /// <summary>
        /// Unlike the getter, this writes the rotation without checking IsAvailable.
        /// </summary>
        private void SetScanRotationRads(double rotationInRads)
        {
            Microscope.Beams.ElectronBeam.ScanRotation.TargetValue = new Angle(rotationInRads, AngleUnit.Rad);
        }
    }
}

/*
 * Centers the electron-beam stigmator by adjusting the stigmator-centering alignment points, first
 * for the X stigmator axis and then for Y. For each axis, FindNoticeableStigChange grows a test
 * stigmator step until toggling the stigmator by that step moves the image a measurable amount.
 * MainSearchingCycles then moves the matching centering point repeatedly to shrink the image shift
 * measured between stigmator settings original−step and original+step. The step found in the first
 * method is passed to the second through a per-axis field, so the two must run in that order for
 * each axis. StartInternal sets up reduced-area scanning, runs the search and, in its finally
 * block, restores the stigmator, scan settings and line integration; the centering values
 * themselves are rolled back only on abort or error.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Threading;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_VolumeScope.Settings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using Point = System.Windows.Point;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_VolumeScope
{
    // AF - Stigmator Centering VolumeScope
    internal class AutoStigmatorCentering : AutoFunction<AutoStigmatorCenteringSettings>
    {
        #region Fields

        /// <summary>
        /// Pixel rectangle of the reduced area within the configured resolution. StartInternal
        /// assigns it before acquisition starts, and GetImage crops every image with it, so no
        /// image may be taken before it is set.
        /// </summary>
        private Rectangle acquisitionRectangle;
        /// <summary>
        /// X-axis stigmator step written by FindNoticeableStigChange and read by
        /// MainSearchingCycles as the ± amplitude used for every X shift measurement.
        /// </summary>
        private double noticeableStigChangeX;
        /// <summary>
        /// Y-axis counterpart of the field above, written and read in the same order.
        /// </summary>
        private double noticeableStigChangeY;

        #endregion

        #region Constructor

        [ExcludeFromCodeCoverage]
        public AutoStigmatorCentering()
        {
            // Loads the defaults at construction, so Settings is populated before StartInternal
            // can read it.
            ResetSettings();
        }

        #endregion

        #region AutoFunction<AutoStigmatorCenteringSettings>

        public override void ResetSettings()
        {
            // The XML name is built from the settings type's namespace, so moving that type to
            // another namespace changes which name is looked up.
            Settings = new AutoStigmatorCenteringSettings(
                    typeof(AutoStigmatorCenteringSettings).Namespace + ".AutoStigmatorCentering.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            // log input parameters
            Logger.LogObject(new LocalSettings());
            Progress = 0;

            // These originals are captured before the try block so that the catch and finally
            // blocks can restore them whatever fails later.
            var originalLineIntegration = Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            // Each centering alignment is a 2-D point, so the X and Y stigmator axes each have
            // their own X/Y pair to optimize.
            DoublePair originalSCX = Alignments.ElectronOpticsAlignment.CorrUIStigUpperX.TargetValue.ToDoublePair();
            DoublePair originalSCY = Alignments.ElectronOpticsAlignment.CorrUIStigUpperY.TargetValue.ToDoublePair();
            DoublePair originalStig = ((Point)Microscope.Beams.ElectronBeam.Stigmator.TargetValue).ToDoublePair();

            // The reduced-area and current scan settings are both saved, and the finally block
            // restores them in that order.
            ScanSettings reducedAreaScanSettings = ElectronImageDataSource(DisplayIndex).ReadReducedAreaScanSettings();
            ScanSettings originalScanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings();
            try
            {
                // Modify ScanSettings to setup proper imaging
                var actualScanSettings = (ScanSettings)reducedAreaScanSettings.Clone();
                // The working copy is a clone, so reducedAreaScanSettings stays unmodified for the
                // restore in finally.
                actualScanSettings.DwellTime = new Time(settings.DwellTime);
                actualScanSettings.NumberOfFrames = settings.FrameCount;
                // Averaging is enabled whenever more than one frame is requested; a single frame
                // gets no filter.
                actualScanSettings.Filter = settings.FrameCount == 1 ? FilterType.None : FilterType.Average;
                actualScanSettings.LineIntegration = settings.LineIntegration;
                actualScanSettings.ColorDepth = settings.Resolution.BitDepth;
                actualScanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                // Runs before ReducedAreaLocation is read on the next lines, so any correction it
                // makes to the area is what gets applied and converted to pixels.
                ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(
                    settings.Resolution,
                    settings.ReducedAreaLocation,
                    nameof(AutoStigmatorCentering),
                    100);
                actualScanSettings.ReducedArea = settings.ReducedAreaLocation.ToWindowsRect();
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(actualScanSettings);
                // Derived from the same location and resolution that were just applied, so the
                // crop matches the scanned reduced area.
                acquisitionRectangle = settings.ReducedAreaLocation.GetReducedAreaLocationInPixels(settings.Resolution);

                // This check runs after the new scan settings are applied; throwing here still
                // reaches the catch, which restores centering, and the finally, which restores
                // scanning.
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                {
                    throw new ArgumentException($"{nameof(AutoStigmatorCentering)} - Acquisition area has to be square, now it is {acquisitionRectangle.Width}x{acquisitionRectangle.Height}");
                }

                // Acquisition must be running for GetImage to receive frames; it is stopped again
                // in finally.
                ElectronImageDataSource(DisplayIndex).StartAcquiring(); // needed for original GetImage

                var result = FindIdealStigmatorCentering(originalSCX, originalSCY, originalStig);
                Progress = 1;

                return result;
            }
            catch (AbortException)
            {
                // An abort is turned into an Abort result instead of being rethrown, after the
                // centering points are put back.
                RestoreOriginalSettings(originalSCX, originalSCY);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                // Any other failure restores the centering points and then rethrows, so partial
                // centering changes are not left behind.
                RestoreOriginalSettings(originalSCX, originalSCY);
                throw;
            }
            finally
            {
                // Stopping acquisition comes first. The stigmator is then reset because the
                // measurements leave it offset by +step. The reduced area and the current scan
                // settings follow, and line integration is restored last. On success the centering
                // values are deliberately kept, since they are the result.
                ElectronImageDataSource(DisplayIndex).StopAcquiring();
                Microscope.Beams.ElectronBeam.Stigmator.TargetValue = originalStig.ToCommonPoint<Voltage>();
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ElectronImageDataSource(DisplayIndex), reducedAreaScanSettings);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(originalScanSettings);
                Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = originalLineIntegration;
            }
        }

        /// <summary>
        /// Reads the current centering targets, which after a successful run are the newly found
        /// values.
        /// </summary>
        protected override string GetAffectedParameterNamesAndValues()
        {
            return $"Stigmator Centering X = {Alignments.ElectronOpticsAlignment.CorrUIStigUpperX.TargetValue}"
                + $", Y = {Alignments.ElectronOpticsAlignment.CorrUIStigUpperY.TargetValue}";
        }

        #endregion

        #region private methods

        /// <summary>
        /// Only the centering points are restored here; the stigmator and scan settings are handled
        /// by the finally block in StartInternal.
        /// </summary>
        private void RestoreOriginalSettings(DoublePair oldStigCenterX, DoublePair oldStigCenterY)
        {
            Alignments.ElectronOpticsAlignment.CorrUIStigUpperX.TargetValue = oldStigCenterX.ToWindowsPoint();
            Alignments.ElectronOpticsAlignment.CorrUIStigUpperY.TargetValue = oldStigCenterY.ToWindowsPoint();
        }

        // Main algorithm
        private AutoFunctionResult FindIdealStigmatorCentering(DoublePair originalSCX, DoublePair originalSCY, DoublePair originalStig)
        {
            // Both results start as Ok, so an axis judged already aligned, and therefore skipped,
            // counts as Ok.
            AutoFunctionResult resultX = AutoFunctionResult.Ok;
            AutoFunctionResult resultY = AutoFunctionResult.Ok;

            // get the size of stigmator change where some noticeable image shift has been observed
            // for X direction
            bool stigFuncOkX = FindNoticeableStigChange(originalStig, StigCenteringType.X);
            Progress = 0.25;

            if (stigFuncOkX)
            {
                resultX = MainSearchingCycles(originalSCX, originalStig, StigCenteringType.X);
            }

            Progress = 0.5;

            // get the size of stigmator change where some noticeable image shift has been observed
            // for Y direction
            bool stigFuncOkY = FindNoticeableStigChange(originalStig, StigCenteringType.Y);
            Progress = 0.75;

            if (stigFuncOkY)
            {
                resultY = MainSearchingCycles(originalSCY, originalStig, StigCenteringType.Y);
            }

            Progress = 1;

            // Only an Unreliable result from either axis downgrades the outcome; failures surface
            // as exceptions instead.
            if (resultX == AutoFunctionResult.Unreliable || resultY == AutoFunctionResult.Unreliable)
            {
                return AutoFunctionResult.Unreliable;
            }
            else
            {
                return AutoFunctionResult.Ok;
            }
        }

        /// <summary>
        /// The reference image1 is taken once, without restarting the scan, with the stigmator as
        /// it stands on entry. Each pass then sets the stigmator to −step and +step and compares an
        /// image taken at +step with image1, so the shift reflects moving from the entry value to
        /// +step.
        /// </summary>
        private bool FindNoticeableStigChange(DoublePair originalStig, StigCenteringType stigCenteringType)
        {
            AdornedImage image1 = GetImage(false);
            Logger.LogObject(image1.Image);
            // Starting step is sensitivity / 1920 * MinStigStep. For example, a sensitivity of
            // 0.96 gives 0.96 / 1920 * 100 = 0.05.
            double stigStep = GetStigmatorSensitivity(stigCenteringType) / 1920 * LocalSettings.MinStigStep;
            double prevStigStep = 0;
            var logicalStigLimit = GetStigmatorLimits(stigCenteringType);

            double lowerStigStepFactorAfterSetFailure = 0;
            DoublePair prevShift;
            DoublePair shiftSizeFromImages = new DoublePair();
            // it should be done within the first few iterations
            // hard limit to prevent infinite loops
            int stepCountForStigStepSearch = 0;
            // The counter is post-incremented, so it reads 1..5 inside the loop. When the step
            // budget runs out, the failing test still increments it to 6. When the target shift of
            // 10 px is reached, the && short-circuits and the counter stays at 5 or below. The
            // check after the loop depends on this difference.
            while (shiftSizeFromImages.Length() < LocalSettings.TargetStigStepSearchImageShift && stepCountForStigStepSearch++ < LocalSettings.MaxStepCountForStigStepSearch)
            {
                Progress += 0.05;
                AbortIfRequested();

                // The first pass uses the starting step unchanged, and later passes double it:
                // 0.05, 0.1, 0.2, 0.4, 0.8.
                if (stepCountForStigStepSearch != 1)
                {
                    prevStigStep = stigStep; // for a first try we don't want to update it and try lowest possible value
                    stigStep *= 2;
                    bool valueFixed = false;
                    // If original ± step would reach a logical limit, the step is cut to 99% of
                    // the remaining distance, and the counter is set to the maximum so this
                    // becomes the last pass. Example: original 0.3, max 0.5 and step 0.4 give 0.7
                    // ≥ 0.5, so the step becomes 0.2 * 0.99 = 0.198.
                    if (GetStigmatorValue(originalStig, stigCenteringType) + stigStep >= logicalStigLimit.Max)
                    {
                        stigStep = (logicalStigLimit.Max - GetStigmatorValue(originalStig, stigCenteringType)) * 0.99;
                        valueFixed = true;
                    }
                    if (GetStigmatorValue(originalStig, stigCenteringType) - stigStep <= logicalStigLimit.Min)
                    {
                        stigStep = (GetStigmatorValue(originalStig, stigCenteringType) - logicalStigLimit.Min) * 0.99;
                        valueFixed = true;
                    }
                    if (valueFixed)
                    {
                        stepCountForStigStepSearch = LocalSettings.MaxStepCountForStigStepSearch;
                        Logger.Log(Severity.Warning, "It was not possible to use stig step {0} as using this step would cross stig limits. Using {1} instead and terminating iterations.", prevStigStep * 2, stigStep);
                    }
                }

                double opticsSetTestStigStep = stigStep; // remeber what was tried to send
                // Sets −step and then +step on the stigmator; a true return means an optics set
                // threw and the step was shrunk, so no larger step can be tried.
                if (UpdateCurrentStigTestSymmetryAndCorrectStigStepWhenClipped(originalStig, ref stigStep, stigCenteringType))
                {
                    stepCountForStigStepSearch = LocalSettings.MaxStepCountForStigStepSearch; // we cannot go further
                    Logger.Log(Severity.Warning, "It was not possible to use stig step {0} as using this step caused optics clip. Using {1} instead and terminating iterations.", opticsSetTestStigStep, stigStep);
                }

                // Ratio of the step actually used to the previous one: 2 after a plain doubling,
                // and lower after limit or clip corrections. It scales the expected shift in the
                // consistency check below.
                if (stepCountForStigStepSearch != 1)
                {
                    lowerStigStepFactorAfterSetFailure = stigStep / prevStigStep;
                }

                // repeat set measure in case of measured parameters being correlated to the
                // stig value and optics gets in new settled states, not sure if needed but
                // correct shift measurement is required for workflow to even work
                Thread.Sleep(LocalSettings.StigSetStabilizationTimeMS);
                // A fresh frame is taken at +step after the stabilization sleep, so the image
                // reflects the new stigmator value.
                AdornedImage image2 = GetImage(true);
                Logger.LogObject(image2.Image);
                // The previous iteration's shift is kept for the proportionality check; on the
                // first pass it is the zero vector, so the check is skipped.
                prevShift = shiftSizeFromImages;
                shiftSizeFromImages = GetShiftOfImages(image1, image2);

                Logger.Log(
                    $"Stig search {stigCenteringType} iteration: {stepCountForStigStepSearch}, Stig step: {stigStep}, image shift length: {shiftSizeFromImages.Length():F2}px, vector: {shiftSizeFromImages}");

                // early stop - shift was too big or too small
                double prevShiftSizeFromImages = prevShift.Length();
                // Once the previous shift exceeds 1 px, the new shift should scale with the step
                // ratio, within ±50%. Example: a previous shift of 4 px and a ratio of 2 expect 8
                // px, allowing 4–12 px; a measured 15 px stops the search.
                if (prevShiftSizeFromImages > LocalSettings.MaxError)
                {
                    double expectedShiftSize = prevShiftSizeFromImages * lowerStigStepFactorAfterSetFailure;
                    double expectedShiftMin = expectedShiftSize * (1 - LocalSettings.StigStepSearchAllowedShiftDeviation);
                    double expectedShiftMax = expectedShiftSize * (1 + LocalSettings.StigStepSearchAllowedShiftDeviation);
                    double shiftSize = shiftSizeFromImages.Length();
                    if (shiftSize < expectedShiftMin || shiftSize > expectedShiftMax)
                    {
                        Logger.Log($"Stig search early stop - shift not within expected range <{expectedShiftMin}px, {expectedShiftMax}px>");
                        // Falls back to the previous step, whose shift still fell within the
                        // consistent range.
                        stigStep = prevStigStep;
                        break;
                    }
                }
            }

            // set return values
            if (stigCenteringType == StigCenteringType.X)
            {
                // Stored for MainSearchingCycles, which reads it as this axis's measurement
                // amplitude.
                noticeableStigChangeX = stigStep;
            }
            else
            {
                noticeableStigChangeY = stigStep;
            }

            Logger.Log(
                $"Stig search {stigCenteringType} result Stig step: {stigStep}");

            // A counter above the maximum means the passes ran out or a limit or clip ended them.
            // If even the last step shifted the image by less than 1 px, the axis is reported as
            // already aligned and its centering is skipped.
            if (stepCountForStigStepSearch > LocalSettings.MaxStepCountForStigStepSearch && shiftSizeFromImages.Length() < LocalSettings.MaxError)
            {
                Logger.Log("Already aligned");
                return false;
            }

            return true;
        } 

        /// <summary>
        /// Each iteration asks the predictor for a change magnitude from the current shift v and
        /// takes the direction from v and the fixed sign mapping. It then clamps the change to the
        /// logical limits, applies it, re-measures v and feeds the real result back to the
        /// predictor. The centering position with the smallest |v| is tracked and restored at the
        /// end.
        /// </summary>
        private AutoFunctionResult MainSearchingCycles(DoublePair originalSC, DoublePair originalStig, StigCenteringType stigCenteringType)
        {
            double OneOverSquareRootOf2 = 1 / Math.Sqrt(2);

            var logicalSCLimit = GetStigmatorCenteringLimits(stigCenteringType);
            // Per component, the predictor receives the upper logical limit divided by
            // MinSCStepLimitsFraction; a maximum of 1.0 gives 0.002.
            var iterationPredictor
                = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(
                    new DoublePair(
                        logicalSCLimit.Max.X / LocalSettings.MinSCStepLimitsFraction,
                        logicalSCLimit.Max.Y / LocalSettings.MinSCStepLimitsFraction),
                    OneOverSquareRootOf2,
                    true);
            double stigStep;
            if (stigCenteringType == StigCenteringType.X)
            {
                stigStep = noticeableStigChangeX;
            }
            else
            {
                stigStep = noticeableStigChangeY;
            }
            // Baseline shift at the original centering; the string argument only labels the
            // measurement.
            DoublePair v = GetStigShifts(originalStig, stigStep, "0", stigCenteringType);
            // Copies are made, so later reassignment of v and in-place updates of currentSC do not
            // alias the best-so-far values.
            DoublePair vMin = new DoublePair(v);
            DoublePair bestSCPos = new DoublePair(originalSC);
            DoublePair currentSC = new DoublePair(originalSC);

            int iterationCounter = 0;

            // iterate whole process until both shifts are null or ~0px, the stuff is optimised to be cca 1px if reached
            while (v.Length() >= LocalSettings.MaxError && iterationCounter++ < LocalSettings.MaxStepCount)
            {
                AbortIfRequested();
                Progress += 0.03125;

                // amount of change based on aproximation and keeping previous shifts
                DoublePair scChangeSize = iterationPredictor.GetDoublePairChangeSize(v);

                // check direction of correction
                DoublePair directionVector = DoublePairValueHelper.GetDirectionVectorFromShiftVector(
                    v, OneOverSquareRootOf2, LocalSettings.PositiveImageShiftToSCChangeDirection);
                // Component-wise product, so each component's sign comes from the direction vector
                // and its size from the predictor.
                DoublePair changeInSC = new DoublePair(scChangeSize.X * directionVector.X, scChangeSize.Y * directionVector.Y);

                // correct SC change in case change would cross current SCC limits - we just decrease the SC change to ensure boundaries are kept
                // also, we keep positive/non-positve sign of the value change to keep direction but abide by the limits
                CorrectSCChangeByLALimits(currentSC, changeInSC, logicalSCLimit);
                
                Logger.Log(
                    $"{stigCenteringType} iteration: {iterationCounter}, image shift length: {v.Length():F2}px, vector: {v}, SC change to be done: {changeInSC}");

                // Modify SC in case we didn't clip at the physical optics limits
                UpdateCurrentSCAndCorrectSCChangeWhenClipped(currentSC, changeInSC, stigCenteringType);

                DoublePair oldV = new DoublePair(v);
                v = GetStigShifts(originalStig, stigStep, iterationCounter.ToString(), stigCenteringType);

                // The predictor receives the change that was applied together with the before and
                // after shifts.
                iterationPredictor.RememberRealShiftData(changeInSC, oldV, v);

                // keep minimal image shift value
                if (v.Length() < vMin.Length())
                {
                    bestSCPos = new DoublePair(currentSC);
                    vMin = v;
                }
            }

            // OK, the main searching cycles are done, we need to return to the SC and Stig with biggest probability of shift being closest to null
            if (bestSCPos.X != currentSC.X || bestSCPos.Y != currentSC.Y)
            {
                Logger.Log("Last iteration did not produce the best result, returning to the best one");

                currentSC = bestSCPos;
                v = vMin;
                if (stigCenteringType == StigCenteringType.X)
                {
                    Alignments.ElectronOpticsAlignment.CorrUIStigUpperX.TargetValue = currentSC.ToWindowsPoint();
                }
                else
                {
                    Alignments.ElectronOpticsAlignment.CorrUIStigUpperY.TargetValue = currentSC.ToWindowsPoint();
                }
            }

            Logger.Log($"{stigCenteringType} final image shift length: {v.Length():F2}px, vector: {v}");
            // GetStigShifts leaves the stigmator at +step, so it is reset to the original before
            // the next axis or the final restore.
            Microscope.Beams.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(
                new Voltage(originalStig.X),
                new Voltage(originalStig.Y));

            // Ok only when the kept shift is under MaxError; otherwise the best position stays
            // applied but the axis is reported as Unreliable.
            if (v.Length() < LocalSettings.MaxError)
                return AutoFunctionResult.Ok;

            Logger.Log($"We ware not able to converge {stigCenteringType} under the given limit {1} within {8} iterations");
            return AutoFunctionResult.Unreliable;
        }
        
        /// <summary>
        /// Adjusts sCChange in place so currentSC + sCChange lands at 0.9999 of the crossed limit.
        /// Example: current X 0.5, change 0.6 and max 1.0 give 1.1, so the change becomes 0.9999 −
        /// 0.5 = 0.4999. Every check tests the uncorrected sum.
        /// </summary>
        private void CorrectSCChangeByLALimits(DoublePair currentSC, DoublePair sCChange, Fei.Applications.SAL.Limits<Point> sCLimits)
        {
            DoublePair newValue = currentSC + sCChange;
            if (newValue.X > sCLimits.Max.X)
            {
                sCChange.X = (sCLimits.Max.X * 0.9999) - currentSC.X;
            }

            if (newValue.Y > sCLimits.Max.Y)
            {
                sCChange.Y = (sCLimits.Max.Y * 0.9999) - currentSC.Y;
            }

            if (newValue.X < sCLimits.Min.X)
            {
                sCChange.X = (sCLimits.Min.X * 0.9999) - currentSC.X;
            }

            if (newValue.Y < sCLimits.Min.Y)
            {
                sCChange.Y = (sCLimits.Min.Y * 0.9999) - currentSC.Y;
            }
        }

        /// <summary>
        /// Each attempt sets −step and then +step, leaving the stigmator at +step. If either set
        /// throws, the step is multiplied by 0.63 and retried, for up to three attempts: 0.2,
        /// 0.126, 0.0794. The reduced step reaches the caller through ref. The return value is true
        /// if any attempt failed, and the method throws once all attempts are used.
        /// </summary>
        private bool UpdateCurrentStigTestSymmetryAndCorrectStigStepWhenClipped(DoublePair originalStig, ref double stigStep, StigCenteringType stigCenteringType)
        {
            bool setDone = false;
            bool setChanged = false;

            int setAttempts = LocalSettings.OpticsClipRepeatCount;
            while (!setDone && setAttempts-- > 0)
            {
                DoublePair wantedPositiveStigDp = GetChangedStigmatorValue(originalStig, stigStep, stigCenteringType);
                DoublePair wantedNegativeStigDp = GetChangedStigmatorValue(originalStig, -stigStep, stigCenteringType);
                bool wantedNegativeStigSet = false;
                try
                {
                    Microscope.Beams.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(
                            new Voltage(wantedNegativeStigDp.X),
                            new Voltage(wantedNegativeStigDp.Y));
                    wantedNegativeStigSet = true;

                    Microscope.Beams.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(
                            new Voltage(wantedPositiveStigDp.X),
                            new Voltage(wantedPositiveStigDp.Y));
                    setDone = true;
                }
                catch (Exception)
                {
                    setChanged = true;
                    stigStep *= LocalSettings.OpticsClipRepeatPctChange;
                    // wantedNegativeStigSet tells which of the two values failed, so the log names
                    // the one that threw.
                    Logger.Log(Severity.Error, "Exception occured while setting new stigmator {0} value {1}, changing stigmator step to {2}", stigCenteringType, wantedNegativeStigSet ? wantedPositiveStigDp : wantedNegativeStigDp, stigStep);
                }
            }

            if (!setDone)
            {
                throw new InvalidOperationException($"Impossible to set new stigmator {stigCenteringType} value - stigmator step or stig step search count is too high or the tool is in some funny state");
            }

            return setChanged;
        }

        /// <summary>
        /// Up to OpticsClipRepeatCount attempts, scaling the change by 0.63 after each exception.
        /// currentSC is updated through CopyValueFrom only after the optics accepted the value, so
        /// the caller's object always reflects what was set.
        /// </summary>
        private void UpdateCurrentSCAndCorrectSCChangeWhenClipped(DoublePair currentSC, DoublePair sCChange, StigCenteringType stigCenteringType)
        {
            bool setDone = false;
            int setAttempts = LocalSettings.OpticsClipRepeatCount;
            DoublePair newSC = null;
            while (!setDone && setAttempts-- > 0)
            {
                try
                {
                    // Recomputed inside the loop, so each retry uses the scaled change.
                    newSC = currentSC + sCChange;
                    if (stigCenteringType == StigCenteringType.X)
                    {
                        Alignments.ElectronOpticsAlignment.CorrUIStigUpperX.TargetValue = newSC.ToWindowsPoint();
                    }
                    else
                    {
                        Alignments.ElectronOpticsAlignment.CorrUIStigUpperY.TargetValue = newSC.ToWindowsPoint();
                    }
                    currentSC.CopyValueFrom(newSC);
                    setDone = true;
                    Logger.Log("New SC {0} value {1} set, used SC change was {2}", stigCenteringType, currentSC, sCChange);
                }
                catch (Exception)
                {
                    sCChange *= LocalSettings.OpticsClipRepeatPctChange;
                    Logger.Log(Severity.Error, "Exception occured while setting new SC {0} value {1}, changing SC change to be done to {2}", stigCenteringType, newSC, sCChange);
                }
            }

            if (!setDone)
            {
                throw new InvalidOperationException($"Impossible to set new SC {stigCenteringType} value - probably correct SC {stigCenteringType} is outside limits?");
            }
        }

        // GetStigmatorSensitivity, GetStigmatorLimits and GetStigmatorValue could be generic with type test

        private double GetStigmatorSensitivity(StigCenteringType stigCenteringType)
        {
            if (stigCenteringType == StigCenteringType.X)
            {
                // Sensitivity for the chosen axis is converted to double for the starting-step
                // formula in FindNoticeableStigChange.
                return (double)Microscope.Beams.ElectronBeam.Stigmator.Sensitivity.X;
            }
            else
            {
                return (double)Microscope.Beams.ElectronBeam.Stigmator.Sensitivity.Y;
            }
        }

        private Infrastructure.Structures.Limits<double> GetStigmatorLimits(StigCenteringType stigCenteringType)
        {
            // Logical limits of the stigmator for the chosen axis are converted to a double range,
            // which FindNoticeableStigChange uses to cap the step.
            var lims = Microscope.Beams.ElectronBeam.Stigmator.LogicalLimits;
            if (stigCenteringType == StigCenteringType.X)
            {
                return new Infrastructure.Structures.Limits<double>((double)lims.Min.X, (double)lims.Max.X);
            }
            else
            {
                return new Infrastructure.Structures.Limits<double>((double)lims.Min.Y, (double)lims.Max.Y);
            }
        }

        private double GetStigmatorValue(DoublePair stigValue, StigCenteringType stigCenteringType)
        {
            return stigCenteringType == StigCenteringType.X ? stigValue.X : stigValue.Y;
        }

        /// <summary>
        /// Only the component of the chosen axis is offset, and the other is copied unchanged, so
        /// the measurements on one axis keep the other axis at its original value.
        /// </summary>
        private DoublePair GetChangedStigmatorValue(DoublePair originalValue, double valueDifference, StigCenteringType stigCenteringType)
        {
            return stigCenteringType == StigCenteringType.X
                ? new DoublePair(originalValue.X + valueDifference, originalValue.Y)
                : new DoublePair(originalValue.X, originalValue.Y + valueDifference);
        }

        /// <summary>
        /// Selects the logical limits of the centering alignment for the chosen axis, used both to
        /// cap the predictor and to clamp changes.
        /// </summary>
        private Fei.Applications.SAL.Limits<Point> GetStigmatorCenteringLimits(StigCenteringType stigCenteringType)
        {
            return stigCenteringType == StigCenteringType.X
                ? Alignments.ElectronOpticsAlignment.CorrUIStigUpperX.LogicalLimits
                : Alignments.ElectronOpticsAlignment.CorrUIStigUpperY.LogicalLimits;
        }

        /// <summary>
        /// Restarting the scan ensures that the returned image is taken from a frame scanned after
        /// the latest stigmator setting. The first reference image in FindNoticeableStigChange
        /// skips this restart. The abort checks around the wait let a requested abort interrupt
        /// acquisition.
        /// </summary>
        private AdornedImage GetImage(bool getNewFrame)
        {
            AbortIfRequested();

            if (getNewFrame)
            {
                Microscope.Beams.ElectronBeam.Scanning.RestartScan();
            }

            var img = AcquisitionHelper.GetImagePart(
                BeamType.Electron,
                this.acquisitionRectangle,
                DisplayIndex,
                settings.FrameCount,
                10,
                8,
                GetImageValidation.ImageFromCompletedFrame); // get image from new frame

            AbortIfRequested();

            return img;
        }
        
        /// <summary>
        /// Sets the stigmator to reference−step and takes an image, then sets reference+step and
        /// takes another, and registers the two; the stigmator is left at +step. If a set throws,
        /// the step is multiplied by 0.63 for the remaining sets, and the shift is divided by 0.63
        /// to estimate the full-step value. Example: 3.15 px measured at the reduced step is
        /// reported as 5 px.
        /// </summary>
        private DoublePair GetStigShifts(DoublePair referenceStig, double stigStep, string debugDescription, StigCenteringType stigCenteringType)
        {
            DoublePair wantedStigDP = GetChangedStigmatorValue(referenceStig, -stigStep, stigCenteringType);
            // repeat set measure in case of measured parameters being correlated to the
            // stig value and optics gets in new settled states
            bool valueChanged = false;
            try
            {
                Microscope.Beams.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(
                    new Voltage(wantedStigDP.X),
                    new Voltage(wantedStigDP.Y));
            }
            catch (Exception exception)
            {
                Logger.LogException(Severity.Warning, exception, "Failed to set lower stigmator value while measuring shifts, lowering step temporarily, scaling shift result, which may be inaccurate.");
                valueChanged = true;
                stigStep *= LocalSettings.OpticsClipRepeatPctChange;
                // The reduced step also applies to the later +step set, so both sides stay
                // symmetric around the reference.
                wantedStigDP = GetChangedStigmatorValue(referenceStig, -stigStep, stigCenteringType);
                Microscope.Beams.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(
                    new Voltage(wantedStigDP.X),
                    new Voltage(wantedStigDP.Y));
            }
            Thread.Sleep(LocalSettings.StigSetStabilizationTimeMS);
            // Taken after the −step set and the stabilization sleep, so the image reflects the new
            // value.
            AdornedImage imgInit = GetImage(true); // need it AFTER the setting is done

            wantedStigDP = GetChangedStigmatorValue(referenceStig, stigStep, stigCenteringType);
            try
            {
                Microscope.Beams.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(
                    new Voltage(wantedStigDP.X),
                    new Voltage(wantedStigDP.Y));
            }
            catch (Exception exception)
            {
                // A second failure after the step was already reduced is not handled again,
                // because the result could no longer be scaled by a single factor.
                if (valueChanged) // HACK - we don know what was crossed - negative or positive set or none
                {
                    Logger.LogException(Severity.Warning, exception, "Failed to set higher stigmator value while measuring shifts, step has been lowered before, giving up, tool is in some strange state.");
                    throw;
                }

                Logger.LogException(Severity.Warning, exception, "Failed to set higher stigmator value while measuring shifts, lowering step temporarily, scaling shift result, which may be inaccurate.");
                valueChanged = true;
                stigStep *= LocalSettings.OpticsClipRepeatPctChange;
                wantedStigDP = GetChangedStigmatorValue(referenceStig, stigStep, stigCenteringType);
                Microscope.Beams.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(
                    new Voltage(wantedStigDP.X),
                    new Voltage(wantedStigDP.Y));
            }
            Thread.Sleep(LocalSettings.StigSetStabilizationTimeMS);

            AdornedImage imgFin = GetImage(true);

            Logger.LogObject(imgInit.Image);
            Logger.LogObject(imgFin.Image);

            // The shift is taken from the −step image to the +step image, so it reflects the full
            // 2 × step stigmator swing.
            DoublePair shift = GetShiftOfImages(imgInit, imgFin);
            if (valueChanged)
            {
                shift /= LocalSettings.OpticsClipRepeatPctChange;
            }
            return shift;
        }

        /// <summary>
        /// Registers img2 against img1 with fixed parameters and returns the resulting pixel shift
        /// vector; every shift length and direction in this class comes from here.
        /// </summary>
        private DoublePair GetShiftOfImages(AdornedImage img1, AdornedImage img2)
        {
            Utilities.Registration.RegistrationInfo reg = Utilities.Registration.Register(
                img1, img2, 3 * 2, 2 * 2, Utilities.Registration.Strategy.Direct);
            return new DoublePair(reg.Shift.x, reg.Shift.y);
        }

        #endregion

        #region internal members

        /// <summary>
        /// Fixed tuning constants for this function. An instance is logged at the start of
        /// StartInternal to record the inputs.
        /// </summary>
        private class LocalSettings
        {
            // hard coded values
            public const bool AlignX = true;
            public const bool AlignY = true;

            /// <summary>
            /// Per-axis sign that maps an image shift direction to a centering change direction,
            /// with X and Y having opposite signs as described in the comments beside it.
            /// </summary>
            public static readonly DoublePair PositiveImageShiftToSCChangeDirection = new DoublePair(1, -1);   // moving Stig_center.x in a positive direction will cause image to shift in a negative number of pixels towards x
                                                                                                               // moving Stig_center.y in a positive direction will cause image to shift in a positive number of pixels towards y

            // value used in hack to wait where the toll is starving AFTER we set one stigmator value and BEFORE we acquire image which is
            // used to measure stig shift
            public const int StigSetStabilizationTimeMS = 10;

            // when starting with a stigmator adjustment range, multiply this by factor 2 until r_cutoff is reached
            // otherwise we would start with very large stig change, have a lot of horizontal lines in the final image and
            // lowest r_cutoff where we wish to STOP and start the actual aut of stigmator centering, this value should prevent moving to actual aut part of the function at all
            public const double MinStigStep = 100;
            /// <summary>
            /// Image shift in pixels at which the step search stops growing the stigmator step.
            /// </summary>
            public const double TargetStigStepSearchImageShift = 10;
            /// <summary>
            /// Maximum number of step-search passes; the step can double at most four times.
            /// </summary>
            public const int MaxStepCountForStigStepSearch = 5;

            // this is almost a magic number - allowed deviation from the expected image shift due to requested change of stigmator value
            // this does not affect correctness of the function, more like a limit on how long we spend in the search algorithm
            public const double StigStepSearchAllowedShiftDeviation = 0.5;

            // physical step coefficient restriction
            public const double MinSCStepLimitsFraction = 500;

            // after this many iterations even if SWU is not fully done we finish and revert to "best" state we got to
            public const int MaxStepCount = 8;

            // under 1px shift is considered good enough
            public const double MaxError = 1d;

            // optics can clip - dotnet throws exception
            // we need to attempt to set this value like X% lower, maybe also repeat the search for stig change value maybe
            public const double OpticsClipRepeatPctChange = 0.63; // deflection is 8-12 bits et al.
            /// <summary>
            /// Number of set attempts for each stigmator or centering write before giving up with
            /// an exception.
            /// </summary>
            public const int OpticsClipRepeatCount = 3;
        }

        /// <summary>
        /// Selects which stigmator axis, and with it which centering alignment, a method works on.
        /// </summary>
        private enum StigCenteringType
        {
            X,
            Y
        }

        #endregion
    }
}

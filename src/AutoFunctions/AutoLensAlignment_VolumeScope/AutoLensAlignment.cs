/*
 * Automatically tunes the electron lens alignment by wobbling either working distance or
 * conditioning HV around its starting value and measuring how far the image moves between the two
 * extremes. StartInternal picks the wobble source, saves beam, scan and alignment state, switches
 * to a reduced-area acquisition and hands off to FindIdealLensAlignment. That method first sizes a
 * wobble step large enough to shift the image visibly. MainSearchingCycles then repeatedly
 * measures the shift, predicts a lens-alignment change from it and applies it, until the shift
 * drops below the limit or the step budget runs out. Scan settings, line integration and the
 * wobbled value are put back on every exit path, while lens alignment and focus centering are
 * restored only on abort or error.
 */
using System;
using System.Drawing;
using System.Threading;
using AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Settings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Utilities;
using PointSem2 = System.Windows.Point;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope
{
    internal class AutoLensAlignment : AutoFunction<AutoLensAlignmentSettings>
    {
        /// <summary>
        /// Fixed tuning constants; StartInternal passes an instance of this class to
        /// Logger.LogObject at the start of each run.
        /// </summary>
        private class LocalSettings
        {
            /// <summary>
            /// Passed to GetDirectionVectorFromShiftVector as the per-axis sign mapping when a
            /// measured image shift is turned into a lens-alignment direction.
            /// </summary>
            public static DoublePair PositiveImageShiftToLAShiftDirection = new DoublePair(1, -1);
            public const int WDSetStabilizationTimeMS = 50;
            public const double TargetWDHVStepSearchImageShift = 10;
            public const int MaxStepCountForWDStepSearch = 5;
            public const double WDHVStepSearchAllowedShiftDeviation = 0.45;
            /// <summary>
            /// Divisor of the lens-alignment upper limits that gives the smallest per-axis change
            /// in WD mode; an upper X limit of 0.5 gives a minimal X change of 0.5 / 100 = 0.005.
            /// </summary>
            public const double MinLAStepLimitsFractionWD = 100;
            /// <summary>
            /// Upper bound on main-loop iterations and also the denominator of Progress, so each
            /// iteration adds 1/8.
            /// </summary>
            public const int MaxStepCount = 8;
            /// <summary>
            /// Shift length, in image pixels as logged, below which the loop stops and the run
            /// reports Ok.
            /// </summary>
            public const double MaxError = 1;
            public const double OpticsClipRepeatPctChange = 0.63;
            public const int OpticsClipRepeatCount = 3;
        }

        /// <summary>
        /// Pixel rectangle of the reduced area, set in StartInternal before any image is taken and
        /// used by GetImage to crop every frame.
        /// </summary>
        private Rectangle acquisitionRectangle;
        /// <summary>
        /// Chosen once per run in StartInternal; it decides for every later step whether WD or
        /// conditioning HV is wobbled and which original value is written back.
        /// </summary>
        private bool useHVWobbling;

        /// <summary>
        /// WD offset that causes reasonably visually noticeable shift
        /// </summary>
        private double noticeableWDChange;

        /// <summary>
        /// HV offset that causes reasonably visually noticeable shift
        /// </summary>
        private double noticeableHVChange;

        public AutoLensAlignment()
        {
            ResetSettings();
        }

        public override void ResetSettings()
        {
            // The settings file name is the settings type's namespace, a dot, this object's
            // runtime type name and ".xml", so a subclass would read a file named after itself.
            Settings = new AutoLensAlignmentSettings(typeof(AutoLensAlignmentSettings).Namespace + "." + GetType().Name + ".xml");
        }

        /// <summary>
        /// Original values are read before anything changes, the reduced-area scan is applied and
        /// acquisition started before searching, and the finally block stops acquisition before
        /// putting the wobbled value and scan settings back.
        /// </summary>
        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());

            // HV wobbling is forced by the HV setting, or chosen in Automatic mode when landing
            // energy or HV is at most 3 * 1000; Automatic at 2000 picks HV, at 5000 picks WD.
            if (settings.WobblingType == AutoLensAlignmentWobblingType.HV ||
                (settings.WobblingType == AutoLensAlignmentWobblingType.Automatic &&
                 BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams.ElectronBeam) <= 3 * 1000))
            {
                useHVWobbling = true;
            }
            else
            {
                useHVWobbling = false;
            }

            int originalLineIntegration = Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            // Recorded as false when the focus-centering control is unavailable;
            // RestoreOriginalSetting then skips it for the same reason.
            bool originalFocusCenteringIsOn = Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable && Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue;
            DoublePair originalLA = TypeConvertor.ToDoublePair(Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue);
            Length originalWD;
            double originalHV;
            if (!useHVWobbling)
            {
                originalWD = Microscope.Beams.ElectronBeam.WorkingDistance.TargetValue;
                originalHV = 0;
            }
            else
            {
                // In HV mode this WD placeholder of 0 is never written back, because the finally
                // block restores WD only in WD mode.
                originalWD = new Length(0);
                // it is not trivial how to make sure we are then setting back the right original value of HV
                // even if Tandem or ConstantLandingEnergy mode is active, since then update of one value can
                // update the other. 
                if (Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.IsAvailable)
                    originalHV = Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.TargetValue;
                else
                {
                    // With no DirectHTValueForConditioning the reference HV is 0, so
                    // FindNoticeableHVChange gets a normalized term of 0 and falls back to its
                    // minimum step factor of 2.
                    originalHV = 0;
                }
            }

            // Both the reduced-area and the full scan settings are captured up front so the
            // finally block can reapply them whatever happens.
            ScanSettings originalReducedScanningSettings = ElectronImageDataSource(DisplayIndex).ReadReducedAreaScanSettings();
            var originalScanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings();
            try
            {
                // Works on a clone so the captured reduced-area settings stay unchanged for
                // restoring.
                var reducedScanSettings = (ScanSettings)originalReducedScanningSettings.Clone();
                reducedScanSettings.DwellTime = new Time(settings.DwellTime);
                reducedScanSettings.NumberOfFrames = settings.FrameCount;
                // Any frame count other than exactly 1 turns on averaging; a single frame uses no
                // filter.
                if (reducedScanSettings.NumberOfFrames != 1)
                {
                    reducedScanSettings.Filter = FilterType.Averaging;
                }
                else
                {
                    reducedScanSettings.Filter = FilterType.None;
                }
                reducedScanSettings.LineIntegration = settings.LineIntegration;
                reducedScanSettings.ColorDepth = settings.Resolution.BitDepth;
                reducedScanSettings.ScanResolution = new Fei.Applications.SAL.ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                // Runs before settings.ReducedAreaLocation is read below, so the scan area and
                // pixel rectangle both use the location as it stands after this call.
                ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(settings.Resolution, settings.ReducedAreaLocation, GetType().Name, 100);
                ReducedAreaLocation reducedAreaLocation = new ReducedAreaLocation(settings.ReducedAreaLocation);
                reducedScanSettings.ReducedArea = TypeConvertor.ToWindowsRect(reducedAreaLocation);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(reducedScanSettings);
                acquisitionRectangle = TypeConvertor.GetReducedAreaLocationInPixels(reducedAreaLocation,
                                                            settings.Resolution);
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                    throw new ArgumentException(string.Format("AutoLensAlignment - Acquisition area has to be square, now it is {0}x{1}",
                        acquisitionRectangle.Width, acquisitionRectangle.Height)); // AcquisitionHelper cannot handle non-square images reliably

                // Acquisition stays on for the whole search so GetImage can restart scans and pull
                // frames; the finally block stops it.
                ElectronImageDataSource(DisplayIndex).StartAcquiring();
                // On success lens alignment is left at the value found; only the abort and error
                // paths call RestoreOriginalSetting.
                return FindIdealLensAlignment(originalLA, originalWD, originalHV);
            }
            catch (AbortException)
            {
                // An abort puts lens alignment and focus centering back and reports Abort instead
                // of propagating.
                RestoreOriginalSetting(originalLA, originalFocusCenteringIsOn);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                // Any other exception restores the same values and is rethrown unchanged.
                RestoreOriginalSetting(originalLA, originalFocusCenteringIsOn);
                throw;
            }
            finally
            {
                ElectronImageDataSource(DisplayIndex).StopAcquiring();
                if (!useHVWobbling)
                {
                    Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = originalWD;
                }
                else
                {
                    // HV is set asynchronously, so the sleep gives it time to settle before the
                    // scan settings are changed back.
                    Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(originalHV));
                    Thread.Sleep(settings.HVSetStabilizationTimeMS);
                }
                // Reduced-area settings are reapplied before the full scan settings, and line
                // integration is set last from the value read at the start.
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ElectronImageDataSource(DisplayIndex), originalReducedScanningSettings);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(originalScanSettings);
                Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = originalLineIntegration;
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            return String.Format("Lens Alignment = {0}", Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue);
        }

        /// <summary>
        /// Restores lens alignment from the saved pair; focus centering is written only where the
        /// control exists, matching how its original value was read.
        /// </summary>
        private void RestoreOriginalSetting(DoublePair originalLA, bool originalFCIsOn)
        {
            Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = TypeConvertor.ToWindowsPoint(originalLA);
            if (Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable)
            {
                Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue = originalFCIsOn;
            }
        }

        /// <summary>
        /// Returns Ok without touching lens alignment when no noticeable wobble step is found;
        /// otherwise the main loop runs with the step stored in noticeableWDChange or
        /// noticeableHVChange.
        /// </summary>
        private AutoFunctionResult FindIdealLensAlignment(DoublePair originalLA, double originalWD, double originalHV)
        {
            if (!useHVWobbling)
            {
                if (BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams.ElectronBeam) <= 3 * 1000 &&
                    Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable)
                {
                    Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue = false; // this is strange; we do not want it at low kV, but at high kV we need it so that zero is correct WD.
                }

                if (!FindNoticeableWDChange(originalWD))
                {
                    Progress = 1;
                    return AutoFunctionResult.Ok;
                }
            }
            else
            {
                if (!FindNoticeableHVChange(originalHV))
                {
                    Progress = 1;
                    return AutoFunctionResult.Ok;
                }
            }

            return MainSearchingCycles(originalLA, originalWD, originalHV);
        }

        private bool FindNoticeableWDChange(double originalWD)
        {
            // The starting WD step is the WD sensitivity divided by 1920 and multiplied by
            // MinWDStep; a sensitivity of 0.00384 and MinWDStep of 2 give 0.000004.
            double wdStep = Microscope.Beams.ElectronBeam.WorkingDistance.Sensitivity.Value / 1920 * settings.MinWDStep;
            var workingDistanceLogicalLimit = Microscope.Beams.ElectronBeam.WorkingDistance.LogicalLimits;
            var workingDistanceLimits = new AutoFunctionLibrarySem.Infrastructure.Structures.Limits<double>(workingDistanceLogicalLimit.Min, workingDistanceLogicalLimit.Max);
            var wdFinder = new NoticeableImageShiftFinder("WD", LocalSettings.MaxStepCountForWDStepSearch, LocalSettings.TargetWDHVStepSearchImageShift,
                1, LocalSettings.WDHVStepSearchAllowedShiftDeviation, 0.99,
                x => { Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(x); Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS); },
                GetImage, GetShiftOfImages, Formatting.DistanceToString, originalWD, wdStep, workingDistanceLimits);

            // The finder sets WD without degauss and waits 50 ms after each change; the step it
            // settles on lands in noticeableWDChange, and its bool says whether one was found.
            return wdFinder.FindNoticeableImageShift(out noticeableWDChange);
        }

        private bool FindNoticeableHVChange(double originalHV)
        {
            double hvWobblingReferenceHV = 30000; // this replaces setting originally, now we assume it is good value to be hard-coded 

            //we need to be more careful about the definition of the step here, since proper value is very sensitive to the FH and KV setting
            double relativisticVoltageTerm(double volts) => Math.Sqrt(volts * (1 + 9.785E-7 * volts));
            // Ratio of the relativistically corrected voltage term at the current HV to that at
            // 30000; it is 1 at 30000 and 0 at 0.
            double normalizedKv = relativisticVoltageTerm(originalHV) / relativisticVoltageTerm(hvWobblingReferenceHV);

            double standardFHAsKey = 3.7E6;
            // The product is clamped to [2, 50] before scaling by MinHVStep; at 30000 with a
            // field-width value of 1E-5 it is 1 × 1E-5 × 3.7E6 = 37, giving 37 × MinHVStep, while
            // a field-width value of 1E-7 gives 0.37, which is raised to 2.
            double hvWobblingReferenceStep = Math.Max(2, Math.Min(50, normalizedKv * Microscope.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue.Value * standardFHAsKey)) * settings.MinHVStep;

            var hvLogicalLimit = Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.LogicalLimits;
            var hvLimits = new AutoFunctionLibrarySem.Infrastructure.Structures.Limits<double>(hvLogicalLimit.Min, hvLogicalLimit.Max);
            var hvFinder = new NoticeableImageShiftFinder("HV", settings.MaxStepCountForHVStepSearch, LocalSettings.TargetWDHVStepSearchImageShift,
                1, LocalSettings.WDHVStepSearchAllowedShiftDeviation, 0.999966,
                x => { Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(x)); Thread.Sleep(settings.HVSetStabilizationTimeMS); },
                GetImage, GetShiftOfImages, Formatting.VoltageToString, originalHV, hvWobblingReferenceStep, hvLimits);

            // The step the finder settles on is stored in noticeableHVChange, which GetWDHVShifts
            // later uses as the wobble half-amplitude.
            return hvFinder.FindNoticeableImageShift(out noticeableHVChange);
        }

        private AutoFunctionResult MainSearchingCycles(DoublePair originalLA, double originalWD, double originalHV)
        {
            double stepQuolficientForIterations = 1 / Math.Sqrt(2); // or any value from interval e.g. (0.7, 0.999) looks sensible (zero is not allowed, 1 can lead to iterations oscillation)

            var originalValueLimits = Alignments.ElectronOpticsAlignment.LensAlignment.LogicalLimits;

            AutoFunctionLibrarySem.Infrastructure.Structures.Limits<DoublePair> changeSpanLimits;
            DoublePair minimalChangeLimit;
            // The allowed span is the lens alignment's logical limits copied into DoublePairs.
            changeSpanLimits = new AutoFunctionLibrarySem.Infrastructure.Structures.Limits<DoublePair>(new DoublePair(originalValueLimits.Min.X, originalValueLimits.Min.Y), new DoublePair(originalValueLimits.Max.X, originalValueLimits.Max.Y));
            if (!useHVWobbling)
            {
                // The smallest change per axis is the upper limit divided by 100 in WD mode, or by
                // the MinLAStepLimitsFractionHV setting in HV mode.
                minimalChangeLimit = new DoublePair(changeSpanLimits.Max.X / LocalSettings.MinLAStepLimitsFractionWD, changeSpanLimits.Max.Y / LocalSettings.MinLAStepLimitsFractionWD);
            }
            else
            {
                minimalChangeLimit = new DoublePair(changeSpanLimits.Max.X / settings.MinLAStepLimitsFractionHV, changeSpanLimits.Max.Y / settings.MinLAStepLimitsFractionHV);
            }

            var doublePairChangePredictor = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(minimalChangeLimit, stepQuolficientForIterations, true);
            // Baseline measurement labelled "0"; if its length is already at most MaxError the
            // loop body never runs.
            DoublePair previousShift = GetWDHVShifts(originalWD, originalHV, "0");
            DoublePair previousShiftRequestedChange = new DoublePair(previousShift);
            DoublePair currentLA = new DoublePair(originalLA);
            DoublePair minimumPosition = new DoublePair(originalLA);
            // A copy, so it is never the same reference as previousShift until an iteration
            // improves on the baseline.
            DoublePair minimumShift = new DoublePair(previousShift);
            int iterationCounter = 0;
            // The counter is incremented only when the shift test passes, so it stays 0 for an
            // already aligned start; after 8 iterations without convergence the failing check
            // leaves it at 9.
            while (previousShift.Length() > LocalSettings.MaxError && iterationCounter++ < LocalSettings.MaxStepCount)
            {
                AbortIfRequested();
                // The predictor sizes the change from the current shift, using what it learned
                // from earlier steps through RememberRealShiftData.
                DoublePair changeSize = doublePairChangePredictor.GetDoublePairChangeSize(previousShift);
                // PositiveImageShiftToLAShiftDirection is here because when we have direction from the beam, we have inverse from LA due to the fact that lens is pulling the beam back to center.
                DoublePair directionVector = AutoFunctionLibrarySem.AutoFunctions.Helpers.DoublePairValueHelper.GetDirectionVectorFromShiftVector(previousShift, stepQuolficientForIterations, LocalSettings.PositiveImageShiftToLAShiftDirection);
                DoublePair requestedAbsolutChange = new DoublePair(changeSize.X * directionVector.X, changeSize.Y * directionVector.Y);

                // The requested change is trimmed against the logical limits, with factor 0.9999,
                // before it is logged and applied.
                AutoFunctionLibrarySem.AutoFunctions.Helpers.DoublePairValueHelper.CorrectDoublePairChangeByLimits(currentLA, requestedAbsolutChange, changeSpanLimits, 0.9999);
                Logger.Log("Iteration: {0}, image shift length: {1:F2}px, vector: {2}, LA change to be done: {3}", iterationCounter, previousShift.Length(), previousShift, requestedAbsolutChange);

                // A zero change is only warned about; the loop still remeasures and continues.
                if (Utils.DoublesAreCloseEnough(0, requestedAbsolutChange.X) && Utils.DoublesAreCloseEnough(0, requestedAbsolutChange.Y))
                {
                    Logger.Log(Severity.Warning, "LA change to be done is 0, which is strange, maybe proper value is out of range?");
                }

                AutoFunctionLibrarySem.AutoFunctions.Helpers.DoublePairValueHelper.UpdateCurrentDoublePairValueAndCorrectChangeWhenClipped("LA", currentLA, requestedAbsolutChange,
                    x => Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = new PointSem2(x.X, x.Y),
                    LocalSettings.OpticsClipRepeatCount, LocalSettings.OpticsClipRepeatPctChange);

                // Keeps the pre-move shift so the predictor can relate the requested change to the
                // shifts before and after it.
                previousShiftRequestedChange = new DoublePair(previousShift);
                previousShift = GetWDHVShifts(originalWD, originalHV, iterationCounter.ToString());
                doublePairChangePredictor.RememberRealShiftData(requestedAbsolutChange, previousShiftRequestedChange, previousShift);
                // Strict comparison keeps the earlier position on equal lengths; minimumShift
                // takes previousShift's reference, which the ReferenceEquals test below relies on.
                if (previousShift.Length() < minimumShift.Length())
                {
                    minimumPosition = new DoublePair(currentLA);
                    minimumShift = previousShift;
                }
                // After 4 iterations Progress is 4 / 8 = 0.5.
                Progress = (double)iterationCounter / LocalSettings.MaxStepCount;
            }

            // minimumShift is the last measured shift only when the last applied LA was the best
            // one; iterationCounter 0 means LA was never moved.
            if (!ReferenceEquals(minimumShift, previousShift) && iterationCounter != 0)
            {
                // If no iteration beat the baseline, minimumPosition is still the original lens
                // alignment, so that value is reapplied.
                Logger.Log("Last iteration did not produce the best result, returning to the best one");
                currentLA = minimumPosition;
                previousShift = minimumShift;
                Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = new PointSem2(currentLA.X, currentLA.Y);
            }

            Logger.Log("Final image shift length: {0:F2}px, vector: {1}", previousShift.Length(), previousShift);

            // return WD to original
            if (!useHVWobbling)
            {
                // The wobbled value is returned to its reference here, and the finally block in
                // StartInternal sets it once more.
                Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(originalWD);
            }
            else
            {
                Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(originalHV));
            }

            Progress = 1;
            // Otherwise the result is Unreliable, with lens alignment left at the best or last
            // position.
            if (previousShift.Length() < LocalSettings.MaxError)
                return AutoFunctionResult.Ok;
            Logger.Log(Severity.Warning, "We ware not able to converge under the given limit {0} within {1} iterations", LocalSettings.MaxError, LocalSettings.MaxStepCount);
            return AutoFunctionResult.Unreliable;
        }

        /// <summary>
        /// Abort checks before and after acquisition let a pending abort interrupt a wobble
        /// measurement; restarting the scan makes the frame reflect the newly set WD or HV.
        /// </summary>
        private AdornedImage GetImage(bool getNewFrame)
        {
            AbortIfRequested();
            if (getNewFrame)
                Microscope.Beams.ElectronBeam.Scanning.RestartScan();

            var image = AcquisitionHelper.GetImagePart(BeamType.Electron, acquisitionRectangle, DisplayIndex, settings.FrameCount, 10,
                8, GetImageValidation.CheckNotCompletelyFilled);

            AbortIfRequested();
            return image;
        }

        /// <summary>
        /// Chooses the wobbled quantity; afterwards WD mode leaves WD at reference plus step, while
        /// HV mode sets HV to reference minus step.
        /// </summary>
        private DoublePair GetWDHVShifts(double referenceWD, double referenceHV, string debugDescription)
        {
            if (!useHVWobbling)
            {
                return GetWDHVShifts(referenceWD, noticeableWDChange, debugDescription,
                    x =>
                    {
                        Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(x);
                        Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS);
                    });
            }

            var result = GetWDHVShifts(referenceHV, noticeableHVChange, debugDescription,
                x =>
                {
                    Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(x));
                    Thread.Sleep(settings.HVSetStabilizationTimeMS);
                });
            Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(referenceHV - noticeableHVChange));
            return result;
        }

        /// <summary>
        /// Images are taken at reference minus step and then at reference plus step, and the shift
        /// is measured from the first to the second; a reference of 0.004 with step 0.00001 images
        /// at 0.00399 and 0.00401.
        /// </summary>
        private DoublePair GetWDHVShifts(double referenceValue, double valueStep, string debugDescription,
            Action<double> setValueAction)
        {
            setValueAction(referenceValue - valueStep);
            var adornedImage1 = GetImage(true);
            setValueAction(referenceValue + valueStep);
            var adornedImage2 = GetImage(true);
            Logger.LogObject(adornedImage1.Image);
            Logger.LogObject(adornedImage2.Image);
            return GetShiftOfImages(adornedImage1, adornedImage2);
        }

        /// <summary>
        /// Registers the two images with the Direct strategy and keeps only the shift vector of the
        /// result.
        /// </summary>
        private DoublePair GetShiftOfImages(AdornedImage img1, AdornedImage img2)
        {
            var result = AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Utilities.Registration.Register(img1, img2, 6, 4, AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope.Utilities.Registration.Strategy.Direct);

            return new DoublePair(result.Shift.x, result.Shift.y);
        }
    }
}

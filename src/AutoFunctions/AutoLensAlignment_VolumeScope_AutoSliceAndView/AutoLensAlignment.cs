/*
 * Aligns the electron beam's lens alignment by wobbling either working distance or high voltage
 * and driving the resulting image shift toward zero. StartInternal picks the wobble mode and saves
 * the lens alignment, focus centering, wobbled value and scan settings. It then switches to a
 * square reduced-area scan and puts the saved acquisition state back in its finally block.
 * FindIdealLensAlignment first has a NoticeableImageShiftFinder pick a wobble amplitude, which is
 * kept in a field. MainSearchingCycles then measures the shift between frames taken at the
 * reference value minus and plus that amplitude, and steps the lens alignment until the shift is
 * under one pixel or eight iterations have run.
 */
using System;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using System.Drawing;
using System.Linq;
using System.Windows;
using AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView.Settings;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using System.Threading;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView
{
    using Logger = AutoFunctionLibrarySem.Infrastructure.Logging.Logger;

    internal class AutoLensAlignment: AutoFunction<AutoLensAlignmentSettings>
    {
        /// <summary>
        /// Pixel rectangle of the square reduced area; StartInternal sets it before any GetImage
        /// call, and every acquisition passes it on.
        /// </summary>
        private Rectangle acquisitionRectangle;
        /// <summary>
        /// Wobble amplitudes written by the step search through its out parameter and then used for
        /// every shift measurement of the run; each one is only set and read in its own mode.
        /// </summary>
        private double noticeableHVChange;
        private double noticeableWDChange;
        /// <summary>
        /// True when high voltage is wobbled and false when working distance is; StartInternal sets
        /// it at the start of each run, and every mode-dependent branch reads it.
        /// </summary>
        private bool useHVWobbling;


        public AutoLensAlignment()
        {            
            ResetSettings();
        }

        /// <summary>
        /// Fixed tuning values, kept apart from the user settings in settings; MainSearchingCycles
        /// compares MaxError against the shift length in pixels and uses MaxStepCount to bound its
        /// loop.
        /// </summary>
        private class LocalSettings
        {     
            public const int WDSetStabilizationTimeMS = 50;

            public const double TargetWDHVStepSearchImageShift = 10.0;
            public const int MaxStepCountForWDStepSearch = 5;
            public const double WDHVStepSearchAllowedShiftDeviation = 0.45;

            public static readonly DoublePair PositiveImageShiftToLAShiftDirection = new DoublePair(1, -1);
            public const double MinLAStepLimitsFractionWD = 100;

            public const int MaxStepCount = 8;
            public const double MaxError = 1.0;
            public const double OpticsClipRepeatPctChange = 0.63;
            public const int OpticsClipRepeatCount = 3;            
        }


        /// <summary>
        /// Puts back the lens alignment captured at the start and, where the platform offers it,
        /// the focus centering flag; StartInternal calls this on abort and on any other exception,
        /// before returning or rethrowing.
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
        /// Runs the mode's step search, then the main loop. In WD mode at a landing energy or HV of
        /// at most 3000 V, focus centering is switched off first if it is available. A false result
        /// from the step search ends the run as Ok without touching the lens alignment.
        /// </summary>
        private AutoFunctionResult FindIdealLensAlignment(DoublePair originalLA, double originalWD, double originalHV)
        {
            if (!useHVWobbling)
            {
                if (BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams.ElectronBeam) <= 3000.0
                    && Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable)
                {
                    Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue = false;
                }
                if (!FindNoticeableWDChange(originalWD))
                {
                    Progress = 1.0;
                    // we had the original settings at the beginning again, so we don't need to do
                    // anything
                    return AutoFunctionResult.Ok;
                }
            }
            else
            {
                if (!FindNoticeableHVChange(originalHV))
                {
                    Progress = 1.0;
                    // we had the original settings at the beginning again, so we don't need to do
                    // anything
                    return AutoFunctionResult.Ok;
                }
            }

            return MainSearchingCycles(originalLA, originalWD, originalHV);
        }

        private bool FindNoticeableWDChange(double originalWD)
        {
            // The initial WD step scales the WD control's sensitivity by MinWDStep / 1920; for
            // example, a MinWDStep of 10 gives a step of sensitivity / 192.
            double wdStep = (double)(Microscope.Beams.ElectronBeam.WorkingDistance.Sensitivity / 1920.0 * Settings.MinWDStep);
            Fei.Applications.SAL.Limits<Length> wdLimits = Microscope.Beams.ElectronBeam.WorkingDistance.LogicalLimits;
            Infrastructure.Structures.Limits<double> wdLimitsClass = new Infrastructure.Structures.Limits<double>((double)wdLimits.Min, (double)wdLimits.Max);

            // The finder receives the WD setter, which sleeps 50 ms after each change, along with
            // the frame grabber, the registration function, a formatter, the original WD, the
            // starting step and the WD logical limits; the amplitude it finds goes into
            // noticeableWDChange.
            NoticeableImageShiftFinder noticeableWDChangeFinder = new NoticeableImageShiftFinder("WD", LocalSettings.MaxStepCountForWDStepSearch, LocalSettings.TargetWDHVStepSearchImageShift, 1.0, LocalSettings.WDHVStepSearchAllowedShiftDeviation, 0.990, (x) =>
                    {
                        Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(x);
                        // Gives the WD change time to settle before the next frame.
                        Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS);
                    }, GetImage, GetShiftOfImages, Formatting.DistanceToString, originalWD, wdStep, wdLimitsClass);
            return noticeableWDChangeFinder.FindNoticeableImageShift(out noticeableWDChange);
        }

        private bool FindNoticeableHVChange(double originalHV)
        {
            double referenceHV = 30000.0;
            Func<double, double> prepareElectonEnergy = (hv) => { return Math.Sqrt((hv * (1 + 9.785e-7 * hv))); };
            double targetFOV = prepareElectonEnergy(originalHV) / prepareElectonEnergy(referenceHV);
            // The step multiplies the ratio of sqrt(hv(1 + 9.785e-7 hv)) at the current HV to the
            // same term at 30000 V by the field width and by 3700000, clamps the product to [2,
            // 50], and multiplies by MinHVStep. At 30000 V the ratio is 1, so a field-width value
            // of 1e-5 gives 37 × MinHVStep, while 2e-5 gives 74, which is clamped to 50 ×
            // MinHVStep.
            double hvStep = Math.Max(2, Math.Min(50, targetFOV * Microscope.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue.Value * 3700000.0)) * settings.MinHVStep;

            Fei.Applications.SAL.Limits<Voltage> hvLimits = Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.LogicalLimits;
            Infrastructure.Structures.Limits<double> hvLimitsClass = new Infrastructure.Structures.Limits<double>((double)hvLimits.Min, (double)hvLimits.Max);

            NoticeableImageShiftFinder noticeableHVChangeFinder = new NoticeableImageShiftFinder("HV", settings.MaxStepCountForHVStepSearch, LocalSettings.TargetWDHVStepSearchImageShift, 1.0, LocalSettings.WDHVStepSearchAllowedShiftDeviation, 0.999966, (x) =>
            {
                // The asynchronous set is not awaited, so the HVSetStabilizationTimeMS sleep is
                // the only delay before the next frame is grabbed.
                Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(x));
                Thread.Sleep(settings.HVSetStabilizationTimeMS);
            }, GetImage, GetShiftOfImages, Formatting.VoltageToString, originalHV, hvStep, hvLimitsClass);
            return noticeableHVChangeFinder.FindNoticeableImageShift(out noticeableHVChange);
        }

        private AutoFunctionResult MainSearchingCycles(DoublePair originalLA, double originalWD, double originalHV)
        {
            // 1/√2, about 0.707, is handed to both the predictor and the direction helper.
            double stepRate = 1.0 / Math.Sqrt(2.0);
            Fei.Applications.SAL.Limits<System.Windows.Point> lensAlignmentLimits = Alignments.ElectronOpticsAlignment.LensAlignment.LogicalLimits;
            Infrastructure.Structures.Limits<DoublePair> laLimitsClass = new Infrastructure.Structures.Limits<DoublePair>(new DoublePair(lensAlignmentLimits.Min.X, lensAlignmentLimits.Min.Y), new DoublePair(lensAlignmentLimits.Max.X, lensAlignmentLimits.Max.Y));

            DoublePair minStepSize;
            if(!useHVWobbling)
            {
                // The smallest LA step is the upper LA limit divided by a fraction: 100 in WD
                // mode, or MinLAStepLimitsFractionHV in HV mode. An upper limit of 2.0 gives a
                // WD-mode minimum step of 0.02 per axis.
                minStepSize = new DoublePair(laLimitsClass.Max.X / LocalSettings.MinLAStepLimitsFractionWD, laLimitsClass.Max.Y / LocalSettings.MinLAStepLimitsFractionWD);
            }
            else
            {
                minStepSize = new DoublePair(laLimitsClass.Max.X / settings.MinLAStepLimitsFractionHV, laLimitsClass.Max.Y / settings.MinLAStepLimitsFractionHV);
            }
            // Every iteration gives the predictor the applied LA change and the shifts before and
            // after it, so later step sizes follow the observed response.
            var predictor = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(minStepSize, stepRate, true);

            //get initial image shift
            DoublePair imageShiftLengthAfterChange = GetWDHVShifts(originalWD, originalHV, "0");

            // set up internal values
            DoublePair imageShiftLengthBeforeChange = new DoublePair(imageShiftLengthAfterChange);
            // currentLA follows the value last sent to the optics; bestLA and bestImgShiftLen hold
            // the smallest shift seen so far, starting from the unchanged alignment.
            DoublePair currentLA = new DoublePair(originalLA);

            DoublePair bestLA = new DoublePair(originalLA);
            DoublePair bestImgShiftLen = new DoublePair(imageShiftLengthAfterChange);

            int repetition = 0;
            // Because && short-circuits, repetition only increments while the shift still exceeds
            // 1 px. An initial shift already within tolerance therefore leaves repetition at 0 and
            // skips the return-to-best step below; otherwise at most 8 iterations run.
            while (imageShiftLengthAfterChange.Length() > LocalSettings.MaxError && repetition++ < LocalSettings.MaxStepCount)
            {
                AbortIfRequested();

                // choose what to change LA by
                DoublePair changeToBeDone = predictor.GetDoublePairChangeSize(imageShiftLengthAfterChange);
                DoublePair laChangeDirection = DoublePairValueHelper.GetDirectionVectorFromShiftVector(imageShiftLengthAfterChange, stepRate, LocalSettings.PositiveImageShiftToLAShiftDirection);
                // Per-axis product of the predicted step size and the direction the helper derives
                // from the measured shift vector, the step rate and the (1, -1) pair.
                DoublePair lensAlignmentChange = new DoublePair(changeToBeDone.X * laChangeDirection.X, changeToBeDone.Y * laChangeDirection.Y);

                // take more defined values from limits if necessary
                DoublePairValueHelper.CorrectDoublePairChangeByLimits(currentLA, lensAlignmentChange, laLimitsClass, 0.9999);

                Logger.Log("Iteration: {0}, image shift length: {1:F2}px, vector: {2}, LA change to be done: {3}",
                    repetition, imageShiftLengthAfterChange.Length(), imageShiftLengthAfterChange, lensAlignmentChange);

                //laChangeDirection sometime becomes 0, so lensAlignmentChange result in 0, which cause endless loop
                DoublePair zeroDoublePair = new DoublePair(0.0, 0.0);
                // This only logs a warning: the iteration still runs and counts toward
                // MaxStepCount, so a zero change cannot keep the loop going forever.
                if (Utils.DoublesAreCloseEnough(zeroDoublePair.X, lensAlignmentChange.X) &&
                    Utils.DoublesAreCloseEnough((zeroDoublePair.Y), lensAlignmentChange.Y))
                {
                    Logger.Log(Infrastructure.Logging.Severity.Warning, "LA change to be done is 0, which is strange, maybe proper value is out of range?");
                }

                // Applies the change through the LA setter and updates currentLA, passing the
                // retry count and fraction the helper uses when the value gets clipped at the
                // limits.
                DoublePairValueHelper.UpdateCurrentDoublePairValueAndCorrectChangeWhenClipped("LA", currentLA, lensAlignmentChange, (x) => Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = new System.Windows.Point(x.X, x.Y), LocalSettings.OpticsClipRepeatCount, LocalSettings.OpticsClipRepeatPctChange);

                // remember position before change
                imageShiftLengthBeforeChange = new DoublePair(imageShiftLengthAfterChange);
                // Re-measures at the new alignment with the same wobble amplitude; the iteration
                // number only labels the measurement.
                imageShiftLengthAfterChange = GetWDHVShifts(originalWD, originalHV, repetition.ToString());

                // calculate real shift
                predictor.RememberRealShiftData(lensAlignmentChange, imageShiftLengthBeforeChange, imageShiftLengthAfterChange);

                if (imageShiftLengthAfterChange.Length() < bestImgShiftLen.Length())
                {
                    bestLA = new DoublePair(currentLA);
                    // This assigns the same reference, not a copy, so ReferenceEquals after the
                    // loop is true exactly when the last measurement was also the best one.
                    bestImgShiftLen = imageShiftLengthAfterChange;
                }                
                // Progress is the share of the iteration budget used so far, for example 0.375
                // after the third of eight iterations.
                Progress = repetition / (double)LocalSettings.MaxStepCount;
            }

            // Only runs when at least one iteration ran and the best shift is not the one the loop
            // ended on.
            if(!ReferenceEquals(bestImgShiftLen, imageShiftLengthAfterChange) && repetition != 0)
            {
                Logger.Log("Last iteration did not produce the best result, returning to the best one");
                //the best lens alignment is NOT the last one, return back
                //okay even though we return back to the best lens alignment
                // the possible changed working distance and high voltage means 
                // an image shift optimized at this lens alignment
                // might not stay near the image center after our final wobbling
                // this is okay though because typically the final wobbling changes working distance or
                // high voltage by only 1nm or 3V respectively
                currentLA = bestLA;
                imageShiftLengthAfterChange = bestImgShiftLen;
                Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = new System.Windows.Point(currentLA.X, currentLA.Y);
            }
            Logger.Log("Final image shift length: {0:F2}px, vector: {1}", imageShiftLengthAfterChange.Length(), imageShiftLengthAfterChange);

            if (!useHVWobbling)
            {
                // The measurements leave WD or HV offset from the original, so the wobbled value
                // is reset before the result is reported.
                Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(originalWD);
            }
            else
            {
                Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(originalHV));
            }
            Progress = 1.0;
            // Loop exit and success use different tests: a final shift of exactly 1.0 px ends the
            // loop but returns Unreliable, and so does a shift still above 1.0 after eight
            // iterations.
            if (imageShiftLengthAfterChange.Length() < LocalSettings.MaxError)
            {
                return AutoFunctionResult.Ok;
            }
            Logger.Log(Infrastructure.Logging.Severity.Warning, "We ware not able to converge under the given limit {0} within {1} iterations", LocalSettings.MaxError, LocalSettings.MaxStepCount);
            return AutoFunctionResult.Unreliable;
        }

        private AdornedImage GetImage(bool getNewFrame)
        {
            AbortIfRequested();
            // Restarting the scan keeps lines scanned before the WD or HV change out of the new
            // frame.
            if (getNewFrame) Microscope.Beams.ElectronBeam.Scanning.RestartScan();

            // Grabs the acquisitionRectangle part of the electron image with settings.FrameCount
            // frames and frame-level validation, with abort checks before and after.
            AdornedImage adornedImage = AcquisitionHelper.GetImagePart(BeamType.ElectronBeam, acquisitionRectangle, DisplayIndex, settings.FrameCount, 10.0, 8, GetImageValidation.Frame);

            AbortIfRequested();

            return adornedImage;
        }

        private DoublePair GetWDHVShifts(double referenceWD, double referenceHV, string debugDescription)
        {
            // Both branches hand the generic measurement below their mode's setter and
            // stabilization sleep; the HV branch then sets the HV to the reference minus the
            // amplitude before returning.
            if (!useHVWobbling)
            {
                return GetWDHVShifts(referenceWD, noticeableWDChange, debugDescription, x =>
                                                                                    {
                                                                                        Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(x);
                                                                                        Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS);
                                                                                    });
            }
            else
            {
                DoublePair doublePair = GetWDHVShifts(referenceHV, noticeableHVChange, debugDescription, x =>
                {
                    Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(x));
                    Thread.Sleep(settings.HVSetStabilizationTimeMS);
                });
                Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(referenceHV - noticeableHVChange));
                return doublePair;
            }
        }

        /// <summary>
        /// Measures the wobble-induced shift: a frame at reference − step, a frame at reference +
        /// step, both logged, then registered against each other. A reference of 5.0 with a step of
        /// 0.002 takes frames at 4.998 and 5.002, and the setter is left at 5.002.
        /// </summary>
        private DoublePair GetWDHVShifts(double referenceValue, double valueStep, string debugDescription, Action<double> setValueAction)
        {
            setValueAction(referenceValue - valueStep);
            AdornedImage firstImage = GetImage(true);

            setValueAction(referenceValue + valueStep);
            AdornedImage secondImage = GetImage(true);

            Logger.LogObject(firstImage.Image);
            Logger.LogObject(secondImage.Image);

            return GetShiftOfImages(firstImage, secondImage);
        }

        private DoublePair GetShiftOfImages(AdornedImage img1, AdornedImage img2)
        {
            // The result is the translation that registration finds between the two frames, as an
            // (x, y) pair that callers log in pixels.
            Registration.RegistrationInfo regInfo = Registration.Register(img1, img2, 6, 4, Registration.Strategy.Direct);
            return new DoublePair(regInfo.Shift.x, regInfo.Shift.y);
        }

        public override void ResetSettings()
        {
            // Loads settings from a resource named after the settings class namespace plus
            // .AutoLensAlignment.xml; the constructor calls this, so each new instance starts from
            // those values.
            Settings = new AutoLensAlignmentSettings(typeof(AutoLensAlignmentSettings).Namespace + ".AutoLensAlignment.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());

            // HV wobbling is used when it is requested outright, or in Automatic mode when the
            // landing energy or HV is at most 3000 V. For example, Automatic at 2000 V wobbles HV,
            // while at 5000 V it wobbles WD.
            if(settings.WobblingType == Interfaces.Settings.AutoLensAlignmentWobblingType.HV ||
                (settings.WobblingType == Interfaces.Settings.AutoLensAlignmentWobblingType.Automatic &&
                BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams.ElectronBeam) <= 3000.0))
            {
                useHVWobbling = true;
            }
            else
            {
                useHVWobbling = false;
            }
            
            //1. ACQUISITION PARAMETERS - save originals and set new
            int lineIntegrationOriginal = Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;

            // Counts as off when focus centering is not available.
            bool focusCenteringIsOn = Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable && Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue;
            DoublePair lensAlignment = TypeConvertor.ToDoublePair(Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue);

            Length workingDistance;
            double hightVoltage;
            // Only the wobbled value is read here; the other is set to zero and is only read by
            // the other mode's branches.
            if (!useHVWobbling)
            {
                workingDistance = Microscope.Beams.ElectronBeam.WorkingDistance.TargetValue;
                hightVoltage = 0.0;
            }
            else
            {
                workingDistance = new Length(0.0);
                hightVoltage = (double)Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.TargetValue;
            }

            // Both scan setting sets are captured before the try, so the finally block can restore
            // them however the run ends.
            ScanSettings originalReducedAreaScanSettings = ElectronImageDataSource(DisplayIndex).ReadReducedAreaScanSettings();
            ScanSettings originalCurrentScanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings();

            try
            {
                // 1. set up scan settings
                var reducedAreaScanSettings = (ScanSettings)originalReducedAreaScanSettings.Clone();
                reducedAreaScanSettings.DwellTime = new Time(settings.DwellTime);
                reducedAreaScanSettings.NumberOfFrames = settings.FrameCount;

                // force average filter to be used when multiple frames are integrated
                if (reducedAreaScanSettings.NumberOfFrames != 1)
                {
                    reducedAreaScanSettings.Filter = FilterType.Average;
                }
                else
                {
                    // default filter, as we don't benefit from average
                    reducedAreaScanSettings.Filter = FilterType.Instant;
                }
                reducedAreaScanSettings.LineIntegration = settings.LineIntegration;
                reducedAreaScanSettings.ColorDepth = settings.Resolution.BitDepth;
                reducedAreaScanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);

                ReducedAreaLocation reducedAreaLocation = new ReducedAreaLocation(settings.ReducedAreaLocation);
                ReducedAreaLimitter.CheckAndFixSquareReducedArea(settings.Resolution, reducedAreaLocation, "AutoLensAlignment_VolumeScope_AutoSliceAndView");
                reducedAreaScanSettings.ReducedArea = TypeConvertor.ToWindowsRect(reducedAreaLocation);

                acquisitionRectangle = TypeConvertor.GetReducedAreaLocationInPixels(reducedAreaLocation, settings.Resolution);

                // The pixel rectangle is checked again after the fixer runs. A non-square result
                // throws, and the general catch responds by restoring the lens alignment and
                // rethrowing, while the finally block still runs.
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                {
                    throw new ArgumentException("AutoLensAlignment_VolumeScope_AutoSliceAndView - Acquisition area has to be square," +
                        $" now it is {acquisitionRectangle.Width}x{acquisitionRectangle.Height}");

                }

                // 2. Do the work - apply new scan settings and look for the ideal lens alignment
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(reducedAreaScanSettings);
                // Acquisition runs for the whole search; every GetImage call restarts the scan and
                // reads from it.
                ElectronImageDataSource(DisplayIndex).StartAcquiring();
                return FindIdealLensAlignment(lensAlignment, (double)workingDistance, hightVoltage);
            }
            catch (AbortException)
            {
                RestoreOriginalSetting(lensAlignment, focusCenteringIsOn);
                return AutoFunctionResult.Abort;
            }
            catch(Exception)
            {
                RestoreOriginalSetting(lensAlignment, focusCenteringIsOn);
                throw;                
            }
            finally
            {
                // Runs on success, abort and error alike. It stops acquisition, returns WD or HV
                // to the captured value, and then restores the reduced-area settings, the current
                // scan settings and the line integration in that order.
                ElectronImageDataSource(DisplayIndex).StopAcquiring();

                // move working distance and HV back to previous values
                if (!useHVWobbling)
                {
                    //no need to wait for degauss
                    Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = workingDistance;
                }
                else
                {
                    //don't wait to reduce GUI delay, default wait much much longer
                    Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(hightVoltage));
                    Thread.Sleep(settings.HVSetStabilizationTimeMS);
                }
                
                //3. Set originals
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ElectronImageDataSource(DisplayIndex), originalReducedAreaScanSettings);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(originalCurrentScanSettings);
                Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = lineIntegrationOriginal;
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            // Reports the lens alignment target value as the parameter this function changes.
            return string.Format(
                "Lens Alignment = {0}"
                , Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue
                );
        }
    }
}

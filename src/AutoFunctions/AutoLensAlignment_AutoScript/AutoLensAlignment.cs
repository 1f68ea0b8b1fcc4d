/*
 * Aligns the electron lens by wobbling either the working distance (WD) or the high voltage (HV)
 * around its starting value. It moves the lens alignment (LA) until the image shift between the
 * two wobbled frames is no longer than one pixel. StartInternal chooses the wobble mode and
 * records the scan, line integration, focus centering, LA and WD/HV state. It then applies a
 * square reduced-area scan and calls FindIdealLensAlignment. That method first finds a wobble step
 * that gives a noticeable shift, then runs MainSearchingCycles, which applies predicted LA changes
 * and keeps the best one. The fields acquisitionRectangle, useHVWobbling and the two noticeable
 * changes are set in that order and read by the later steps.
 */
using System;
using System.Drawing;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript.Utilities;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoLensAlignment_AutoScript
{
    class AutoLensAlignment : AutoFunction<AutoLensAlignmentSettings>
    {
        /// <summary>
        /// Fixed tuning constants for the search; StartInternal logs an instance of this class at
        /// the start of each run.
        /// </summary>
        private class LocalSettings
        {
            /// <summary>
            /// Pause after each WD change so the image taken next reflects the new value.
            /// </summary>
            public const int WDSetStabilizationTimeMS = 50;
            /// <summary>
            /// Target image shift passed to NoticeableImageShiftFinder by both the WD and the HV
            /// step search.
            /// </summary>
            public const double TargetWDHVStepSearchImageShift = 10.0;
            public const int MaxStepCountForWDStepSearch = 5;
            public const double WDHVStepSearchAllowedShiftDeviation = 0.45;
            /// <summary>
            /// Divisor of the upper LA limit that gives the first LA step in WD mode; an upper
            /// limit of (20, 20) gives a step of (0.2, 0.2).
            /// </summary>
            public const double MinLAStepLimitsFractionWD = 100.0;
            /// <summary>
            /// MaxStepCount caps the main loop; a final shift shorter than MaxError (pixels, as
            /// logged) counts as Ok.
            /// </summary>
            public const int MaxStepCount = 8;
            public const double MaxError = 1.0;
            /// <summary>
            /// Passed to the clip correction when an applied LA value is clipped at its limits: up
            /// to 3 retries, each using the 0.63 change factor.
            /// </summary>
            public const int OpticsClipRepeatCount = 3;
            public const double OpticsClipRepeatPctChange = 0.63;
            /// <summary>
            /// Maps the image-shift sign to the LA direction: X keeps its sign and Y is inverted.
            /// </summary>
            public static DoublePair PositiveImageShiftToLAShiftDirection = new DoublePair(1.0, -1.0);
        }

        /// <summary>
        /// Measures the shift between the first and the second wobbled image; it defaults to
        /// registration and can be replaced after construction.
        /// </summary>
        public Func<AdornedImage, AdornedImage, DoublePair> GetShiftOfImages { get; set; }

        /// <summary>
        /// Pixel rectangle of the reduced area, set in StartInternal and cropped by GetImage.
        /// </summary>
        private Rectangle acquisitionRectangle;
        private bool useHVWobbling;
        /// <summary>
        /// Half amplitude of the wobble found by the step search: GetWDHVShifts images at the
        /// reference value minus this amount and at the reference value plus it.
        /// </summary>
        private double noticeableWDChange;
        private double noticeableHVChange;

        public AutoLensAlignment()
        {
            GetShiftOfImages = GetShiftOfImagesDefault;
            ResetSettings();
        }

        public override void ResetSettings()
        {
            // The settings name is built from the settings namespace plus
            // ".AutoLensAlignment.xml", so every reset reloads the same defaults.
            Settings = new AutoLensAlignmentSettings(typeof(AutoLensAlignmentSettings).Namespace + ".AutoLensAlignment.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());

            // In Automatic mode, HV wobbling is used at 3 kV or below and WD wobbling above it;
            // for example, 2 kV selects HV and 5 kV selects WD. Any other mode falls back to WD.
            if (settings.WobblingType == AutoLensAlignmentWobblingType.HV)
            {
                useHVWobbling = true;
            }
            else if (settings.WobblingType == AutoLensAlignmentWobblingType.WD)
            {
                useHVWobbling = false;
            }
            else if (settings.WobblingType == AutoLensAlignmentWobblingType.Automatic)
            {
                if (BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams.ElectronBeam) <= 3e3) // 3 kV
                    useHVWobbling = true;
                else
                    useHVWobbling = false;
            }
            else
            {
                useHVWobbling = false;
            }

            ImageDataSourceState originalDataSourceState = ElectronImageDataSource(DisplayIndex).GetState();
            int originalLineIntegration = Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            // Treated as off when it is not available; the restore step writes it back only if it
            // is available.
            bool originalFocusCenteringIsOn = Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable && Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue;
            DoublePair originalLensAlignment = TypeConvertor.ToDoublePair(Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue);
            Length originalWD;
            double originalHV;
            // Only the wobbled quantity is recorded; the other value is left at 0 and is not read
            // in that mode.
            if (!useHVWobbling)
            {
                originalWD = Microscope.Beams.ElectronBeam.WorkingDistance.TargetValue;
                originalHV = 0;
            }
            else
            {
                originalWD = new Length(0);
                originalHV = 0;
                // Without the conditioning HT value, originalHV stays 0 and the HV search wobbles
                // around 0.
                if (Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.IsAvailable)
                {
                    originalHV = (double)Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.TargetValue;
                }
                else
                {
                    originalHV = 0;
                }
            }
            // Both the reduced-area settings and the current scan settings are captured, because
            // the finally block restores each of them separately.
            ScanSettings originalAcquisitionSettings = ElectronImageDataSource(DisplayIndex).ReadReducedAreaScanSettings();
            ScanSettings originalScanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings(); //we have to read this separately or we might mess something
            try
            {
                // The clone lets originalAcquisitionSettings stay unchanged for the restore.
                ScanSettings newScanSettings = (ScanSettings)originalAcquisitionSettings.Clone();
                newScanSettings.DwellTime = new Time(settings.DwellTime);
                newScanSettings.NumberOfFrames = settings.FrameCount;
                // Multiple frames are integrated; a single frame uses no filter.
                if (newScanSettings.NumberOfFrames != 1)
                {
                    newScanSettings.Filter = FilterType.Integrate;
                }
                else
                {
                    newScanSettings.Filter = FilterType.None;
                }
                newScanSettings.LineIntegration = settings.LineIntegration;
                newScanSettings.ColorDepth = settings.Resolution.BitDepth;
                newScanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);

                //make sure we're square! in the future when SAL supports rectangular aquisition, change this to support rectangle
                ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(settings.Resolution, settings.ReducedAreaLocation, "AutoLensAlignment", 100);

                var newReducedAreaLocation = new ReducedAreaLocation(settings.ReducedAreaLocation);
                newScanSettings.ReducedArea = TypeConvertor.ToWindowsRect(newReducedAreaLocation);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(newScanSettings);

                acquisitionRectangle = TypeConvertor.GetReducedAreaLocationInPixels(newReducedAreaLocation, settings.Resolution);
                // A non-square pixel rectangle is rejected before any image is taken; the throw
                // reaches the general handler, which restores LA and focus centering.
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                {
                    throw new ArgumentException(string.Format("AutoLensAlignment - Acquisition area has to be square, now it is {0}x{1}", acquisitionRectangle.Width, acquisitionRectangle.Height));
                }

                ElectronImageDataSource(DisplayIndex).StartAcquiring();  // Need to start ElectronImageDataSource as AcquireFrame() below also starts it otherwise

                // In HV mode originalWD is a zero length and is ignored.
                return FindIdealLensAlignment(originalLensAlignment, (double)originalWD, originalHV);
            }
            catch (AbortException)
            {
                RestoreOriginalSetting(originalLensAlignment, originalFocusCenteringIsOn);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                RestoreOriginalSetting(originalLensAlignment, originalFocusCenteringIsOn);
                throw;
            }
            finally
            {
                //recover the original state
                if (originalDataSourceState == ImageDataSourceState.Acquiring)
                {
                    ElectronImageDataSource(DisplayIndex).StartAcquiring();
                }
                else
                {
                    ElectronImageDataSource(DisplayIndex).StopAcquiring();
                }
                if (!useHVWobbling)
                {
                    Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = originalWD;
                }
                else
                {
                    Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(originalHV));
                    // HV is set asynchronously, so the sleep gives it time to settle before the
                    // scan settings change.
                    System.Threading.Thread.Sleep(settings.HVSetStabilizationTimeMS);
                }
                // Restores reduced-area settings first, then current scan settings, then line
                // integration, which the new scan settings had replaced.
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ElectronImageDataSource(DisplayIndex), originalAcquisitionSettings);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(originalScanSettings);
                Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = originalLineIntegration;
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            return string.Format("Lens Alignment = {0}", Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue);
        }

        private void RestoreOriginalSetting(DoublePair originalLA, bool originalFCIsOn)
        {
            Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = TypeConvertor.ToWindowsPoint(originalLA);
            if (Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable)
            {
                Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue = originalFCIsOn;
            }
        }

        /// <summary>
        /// In WD mode at 3 kV or below, focus centering is turned off when it is available. If no
        /// noticeable step is found, the method reports Ok with full progress and leaves LA
        /// unchanged.
        /// </summary>
        private AutoFunctionResult FindIdealLensAlignment(DoublePair originalLA, double originalWD, double originalHV)
        {
            if (!useHVWobbling)
            {
                if (BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams.ElectronBeam) <= 3e3 && // 3 kV
                    Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.IsAvailable)
                {
                    Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue = false;
                }

                if (!FindNoticeableWDChange(originalWD))
                {
                    Progress = 1.0; //sueeded, abort
                    return AutoFunctionResult.Ok;
                }
            }
            else
            {
                if (!FindNoticeableHVChange(originalHV))
                {
                    Progress = 1.0; //sueeded, abort
                    return AutoFunctionResult.Ok;
                }
            }

            return MainSearchingCycles(originalLA, originalWD, originalHV);
        }

        private bool FindNoticeableWDChange(double originalWD)
        {
            // Minimum WD step is the WD sensitivity divided by 1920 and multiplied by MinWDStep;
            // for example, a MinWDStep of 2 gives twice sensitivity/1920.
            double minStep = (double)(Microscope.Beams.ElectronBeam.WorkingDistance.Sensitivity / 1920 * settings.MinWDStep);
            Fei.Applications.SAL.Limits<Length> wdLimits = Microscope.Beams.ElectronBeam.WorkingDistance.LogicalLimits;
            var wdRealLimits = new AutoFunctionLibrarySem.Infrastructure.Structures.Limits<double>((double)wdLimits.Min, (double)wdLimits.Max);
            // The setter writes WD without degaussing and waits 50 ms; the step that is found is
            // stored in noticeableWDChange.
            var finder = new NoticeableImageShiftFinder(
                "WD", LocalSettings.MaxStepCountForWDStepSearch, LocalSettings.TargetWDHVStepSearchImageShift, 1.0, LocalSettings.WDHVStepSearchAllowedShiftDeviation,
                0.99,
                (double x) => { Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(x); System.Threading.Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS); },
                GetImage, GetShiftOfImages, Formatting.DistanceToString, originalWD, minStep, wdRealLimits);

            // Returns false when no usable step was found, which makes the caller finish without
            // changing LA.
            return finder.FindNoticeableImageShift(out noticeableWDChange);
        }

        private bool FindNoticeableHVChange(double originalHV)
        {
            double maxHV = 30000; // 30kV
            double hv = originalHV;
            // The first HV step scales with the ratio of sqrt(x(1+9.785E-7·x)) at the current HV
            // to its value at 30 kV, multiplied by the field width and 3.7E6. The result is
            // clamped to 2–50 and then multiplied by MinHVStep. For example, at 30 kV the ratio is
            // 1; a width value of 1e-5 gives 37, and a width value of 1e-4 gives 370, which is
            // clamped to 50.
            Func<double, double> ielrRelFOVGetter = x => Math.Sqrt(x * (1 + 9.785E-7 * x));
            double rel = ielrRelFOVGetter(hv) / ielrRelFOVGetter(maxHV); //calculate virtual FOV change to maxHV;
            double approxPixelsInFOV = 3.7E6;
            double voltageChange = Math.Max(2, Math.Min(50, rel * Microscope.Beams.ElectronBeam.HorizontalFieldWidth.TargetValue.Value * approxPixelsInFOV)) * settings.MinHVStep; //osetrit absolutni zmeny aby zmena nebyla moc velka nebo uplne jinak
            Fei.Applications.SAL.Limits<Voltage> hvLimits = Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.LogicalLimits;
            var hvRealLimits = new AutoFunctionLibrarySem.Infrastructure.Structures.Limits<double>((double)hvLimits.Min, (double)hvLimits.Max);
            var finder = new NoticeableImageShiftFinder(
                "HV", settings.MaxStepCountForHVStepSearch, LocalSettings.TargetWDHVStepSearchImageShift, 1.0, LocalSettings.WDHVStepSearchAllowedShiftDeviation,
                0.999966,
                (double x) => { Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(x)); System.Threading.Thread.Sleep(settings.HVSetStabilizationTimeMS); },
                GetImage, GetShiftOfImages, Formatting.VoltageToString, originalHV, voltageChange, hvRealLimits);

            return finder.FindNoticeableImageShift(out noticeableHVChange);
        }

        /// <summary>
        /// Iteratively corrects LA from the measured wobble shift: a predictor gives the size of
        /// each change, the shift vector gives its direction, and the best LA seen is restored if
        /// the last step was worse.
        /// </summary>
        private AutoFunctionResult MainSearchingCycles(DoublePair originalLA, double originalWD, double originalHV)
        {
            // 1/√2 ≈ 0.707, shared by the change predictor and the direction helper.
            double wobbleLadder = 1.0 / Math.Sqrt(2);
            Fei.Applications.SAL.Limits<System.Windows.Point> lensAlignmentLimits = Alignments.ElectronOpticsAlignment.LensAlignment.LogicalLimits;
            var laRealLimits = new AutoFunctionLibrarySem.Infrastructure.Structures.Limits<DoublePair>(new DoublePair(lensAlignmentLimits.Min.X, lensAlignmentLimits.Min.Y),
                                                      new DoublePair(lensAlignmentLimits.Max.X, lensAlignmentLimits.Max.Y));
            // First LA step is the upper LA limit divided by the HV settings fraction in HV mode,
            // or by 100 in WD mode.
            DoublePair step = useHVWobbling ? new DoublePair(laRealLimits.Max.X / settings.MinLAStepLimitsFractionHV, laRealLimits.Max.Y / settings.MinLAStepLimitsFractionHV) : new DoublePair(laRealLimits.Max.X / LocalSettings.MinLAStepLimitsFractionWD, laRealLimits.Max.Y / LocalSettings.MinLAStepLimitsFractionWD);
            var laChange = new DoublePairValueChangeSizeFromImageShiftLinearPredictor(step, wobbleLadder, true);

            // Baseline shift at the original LA, logged with the tag "0".
            DoublePair wdHVShift = GetWDHVShifts(originalWD, originalHV, "0");
            DoublePair lastWDHVShift = new DoublePair(wdHVShift);
            DoublePair currentLA = new DoublePair(originalLA);
            DoublePair bestLAResult = new DoublePair(originalLA);
            DoublePair bestWDHVShift = new DoublePair(wdHVShift);

            int iterationCount = 0;
            // Short-circuit evaluation leaves iterationCount at 0 when the baseline shift is
            // already within MaxError; when the cap is hit, it ends at 9.
            while (wdHVShift.Length() > LocalSettings.MaxError && iterationCount++ < LocalSettings.MaxStepCount)
            {
                AbortIfRequested();

                // The predictor supplies the size of the change and the shift supplies its sign,
                // so their element-wise product is the LA change.
                DoublePair lastLAChange = laChange.GetDoublePairChangeSize(wdHVShift);
                DoublePair laChangeDerivedFromWDHVShift = DoublePairValueHelper.GetDirectionVectorFromShiftVector(wdHVShift, wobbleLadder, LocalSettings.PositiveImageShiftToLAShiftDirection);
                DoublePair aligementChangeToDo = new DoublePair(lastLAChange.X * laChangeDerivedFromWDHVShift.X, lastLAChange.Y * laChangeDerivedFromWDHVShift.Y);
                // The change is checked against the LA limits, passing 0.9999 as the margin
                // factor.
                DoublePairValueHelper.CorrectDoublePairChangeByLimits(currentLA, aligementChangeToDo, laRealLimits, 0.9999);

                Logger.Log("Iteration: {0}, image shift length: {1:F2}px, vector: {2}, LA change to be done: {3}", iterationCount, wdHVShift.Length(), wdHVShift, aligementChangeToDo);
                if (Utils.DoublesAreCloseEnough(0, aligementChangeToDo.X) && Utils.DoublesAreCloseEnough(0, aligementChangeToDo.Y))
                {
                    Logger.Log(Severity.Warning, "LA change to be done is 0, which is strange, maybe proper value is out of range?");
                }
                DoublePairValueHelper.UpdateCurrentDoublePairValueAndCorrectChangeWhenClipped("LA", currentLA, aligementChangeToDo, (DoublePair x) => Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = new System.Windows.Point(x.X, x.Y), LocalSettings.OpticsClipRepeatCount, LocalSettings.OpticsClipRepeatPctChange); // there might be 3 correction steps if LA became clipped to limits

                // The shift before the change is kept so that the predictor can relate the applied
                // change to the shift before and after it.
                lastWDHVShift = new DoublePair(wdHVShift);
                wdHVShift = GetWDHVShifts(originalWD, originalHV, iterationCount.ToString());

                laChange.RememberRealShiftData(aligementChangeToDo, lastWDHVShift, wdHVShift);

                // Only a strictly smaller shift replaces the best; the best then shares its
                // reference with wdHVShift, so ReferenceEquals below tells whether the last
                // measurement was the best.
                if (wdHVShift.Length() < bestWDHVShift.Length())
                {
                    bestLAResult = new DoublePair(currentLA);
                    bestWDHVShift = wdHVShift;
                }

                // Progress reaches 1 only on the eighth pass.
                Progress = (double)iterationCount / LocalSettings.MaxStepCount;
            }

            // The iterationCount check matters: the initial best is a copy, not the same
            // reference, so without it LA would be rewritten even when no iteration ran.
            if (!ReferenceEquals(bestWDHVShift, wdHVShift) && iterationCount != 0)
            {
                Logger.Log("Last iteration did not produce the best result, returning to the best one");
                currentLA = bestLAResult;
                wdHVShift = bestWDHVShift;
                Alignments.ElectronOpticsAlignment.LensAlignment.TargetValue = new System.Windows.Point(currentLA.X, currentLA.Y);
            }

            Logger.Log("Final image shift length: {0:F2}px, vector: {1}", wdHVShift.Length(), wdHVShift);

            // Returns WD or HV to its original value; in HV mode the last measurement left HV at
            // reference minus the step.
            if (!useHVWobbling)
            {
                Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(originalWD);
            }
            else
            {
                Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(originalHV));
            }

            Progress = 1.0;
            // The comparison is strict, so a final shift of exactly 1.0 px ends the loop but is
            // still reported as Unreliable.
            if (wdHVShift.Length() < LocalSettings.MaxError)
            {
                return AutoFunctionResult.Ok;
            }
            else
            {
                Logger.Log(Severity.Warning, "We ware not able to converge under the given limit {0} within {1} iterations", LocalSettings.MaxError, LocalSettings.MaxStepCount);
                return AutoFunctionResult.Unreliable;
            }
        }

        /// <summary>
        /// Checks for abort before and after the acquisition, so an abort requested during scanning
        /// takes effect at once; with getNewFrame set, the scan restarts first so the frame
        /// reflects the new optics value.
        /// </summary>
        private AdornedImage GetImage(bool getNewFrame)
        {
            AbortIfRequested();
            if (getNewFrame) Microscope.Beams.ElectronBeam.Scanning.RestartScan();
            var adornedImage = AcquisitionHelper.GetImagePart(BeamType.Electron, acquisitionRectangle, DisplayIndex, settings.FrameCount, 10.0, 8, GetImageValidation.ErrorScanfield);
            AbortIfRequested();
            return adornedImage;
        }

        /// <summary>
        /// Uses the stored noticeable step of the current mode; in HV mode, HV is afterwards set to
        /// reference minus the step, asynchronously and without waiting.
        /// </summary>
        private DoublePair GetWDHVShifts(double referenceWD, double referenceHV, string debugDescription)
        {
            if (!useHVWobbling)
            {
                return GetWDHVShifts(referenceWD, noticeableWDChange, debugDescription, (double x) => { Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(x); System.Threading.Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS); });
            }
            else
            {
                var res = GetWDHVShifts(referenceHV, noticeableHVChange, debugDescription, (double x) => { Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(x)); System.Threading.Thread.Sleep(settings.HVSetStabilizationTimeMS); });
                Alignments.ElectronOpticsAlignment.DirectHTValueForConditioning.SetTargetValueAsync(new Voltage(referenceHV - noticeableHVChange));
                return res;
            }
        }

        /// <summary>
        /// Takes one image at reference minus the step and one at reference plus it; for example,
        /// 0.005 with a step of 0.0001 gives 0.0049 and then 0.0051. The shift of the second image
        /// relative to the first is returned.
        /// </summary>
        private DoublePair GetWDHVShifts(double referenceValue, double valueStep, string debugDescription, Action<double> setValueAction)
        {
            setValueAction(referenceValue - valueStep);
            var adImg1 = GetImage(true);
            setValueAction(referenceValue + valueStep);
            var adImg2 = GetImage(true);
            Logger.LogObject(adImg1.Image);
            Logger.LogObject(adImg2.Image);
            return GetShiftOfImages(adImg1, adImg2);
        }

        private DoublePair GetShiftOfImagesDefault(AdornedImage img1, AdornedImage img2)
        {
            // Only the shift of the registration result is used.
            var r = Utilities.Registration.Register(img1, img2, 2.0 * 3, 2.0 * 2, Utilities.Registration.Strategy.Direct);
            return new DoublePair(r.Shift.x, r.Shift.y);
        }
    }
}

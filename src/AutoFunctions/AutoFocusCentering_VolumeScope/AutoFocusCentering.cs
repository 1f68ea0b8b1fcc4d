/*
 * Runs one focus-centering alignment of the electron beam on a small square scan area, then puts
 * the scan setup and working distance back. StartInternal saves the scan state, applies a
 * reduced-area scan from the settings and starts acquiring. FindNoticeableWDChange then finds a
 * working-distance step large enough to move the image. MainSearchingCycles repeatedly images at
 * the working distance minus and plus that step, registers the two images, and moves focus
 * centering to shrink the shift between them. GetImage and GetShiftOfImages provide the images and
 * shifts; acquisitionRectangle and noticeableWDChange carry state between the steps, so
 * StartInternal must set them first.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using Point = System.Windows.Point;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope
{
    internal class AutoFocusCentering : AutoFunction<AutoFocusCenteringSettings>
    {
        /// <summary>
        /// Pixel area that GetImage reads; StartInternal sets it before any image is taken.
        /// </summary>
        private Rectangle acquisitionRectangle;
        /// <summary>
        /// Half-width of the working-distance swing that GetWDShifts uses; FindNoticeableWDChange
        /// fills it through its out argument.
        /// </summary>
        private double noticeableWDChange;

        public AutoFocusCentering()
        {
            ResetSettings();
        }

        public override void ResetSettings()
        {
            // The settings file name is built from the settings type's namespace, so moving that
            // type changes which file is read.
            Settings = new AutoFocusCenteringSettings(typeof(AutoFocusCenteringSettings).Namespace + @".AutoFocusCentering.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            var currentEnergyOrHV = BeamStateHelper.GetCurrentLandingEnergyOrHV(Microscope.Beams.ElectronBeam);
            // True when the landing energy or high voltage is above 3000 in the units the helper
            // returns.
            bool fEorHVdefault = currentEnergyOrHV > 3000;

            // Skipping returns before any state is saved or changed, so nothing needs restoring.
            if (settings.SkipWhenLensModulatorIsDefaultForLensAlignment && fEorHVdefault)
            {
                return AutoFunctionResult.Ok;
            }

            // These values are captured so the finally block and RestoreOriginalSettings can put
            // the microscope back.
            var originalLineIntegration = Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            var originalFCIsOn = Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue;
            var originalFC = TypeConvertor.ToDoublePair(Alignments.ElectronOpticsAlignment.FocusCentering.TargetValue);
            var originalWD = Microscope.Beams.ElectronBeam.WorkingDistance.TargetValue;

            var originalScanSettings = ElectronImageDataSource(DisplayIndex).ReadReducedAreaScanSettings();
            var originalCurrentReadoutScanSettings = ElectronImageDataSource(DisplayIndex).ReadCurrentScanSettings();

            try
            {
                var sEMScanSettings = (ScanSettings)originalScanSettings.Clone();
                sEMScanSettings.DwellTime = new Time(settings.DwellTime);
                sEMScanSettings.NumberOfFrames = settings.FrameCount;
                // One frame needs no filter; more frames use a rolling average over them.
                if (sEMScanSettings.NumberOfFrames != 1)
                    sEMScanSettings.Filter = FilterType.RollingAverage;
                else
                    sEMScanSettings.Filter = FilterType.None;
                sEMScanSettings.LineIntegration = settings.LineIntegration;
                sEMScanSettings.ColorDepth = settings.Resolution.BitDepth;
                sEMScanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(settings.Resolution, settings.ReducedAreaLocation, GetType().Name);
                var reducedAreaLocation = new ReducedAreaLocation(settings.ReducedAreaLocation);
                sEMScanSettings.ReducedArea = TypeConvertor.ToWindowsRect(reducedAreaLocation);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(sEMScanSettings);

                // The pixel rectangle must be square; a non-square area throws here, and the catch
                // and finally blocks still restore the state.
                acquisitionRectangle = TypeConvertor.GetReducedAreaLocationInPixels(reducedAreaLocation, settings.Resolution);
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                    throw new ArgumentException($"{nameof(AutoFocusCentering)} - Acquisition area has to be square, now it is {acquisitionRectangle.Width}x{acquisitionRectangle.Height}");

                var imageDataSource = ElectronImageDataSource(DisplayIndex);
                imageDataSource.StartAcquiring();

                var result = FindIdealFocusCentering(originalFC, (double)originalWD);
                Progress = 1d;
                return result;
            }
            catch (AbortException)
            {
                // Only abort and failure paths restore focus centering; on success the value found
                // stays applied and focus centering stays switched on.
                RestoreOriginalSettings(originalFCIsOn, originalFC);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                RestoreOriginalSettings(originalFCIsOn, originalFC);
                throw;
            }
            finally
            {
                // Runs on every path, including success: stops acquisition and restores working
                // distance, both saved scan setups and line integration.
                ElectronImageDataSource(DisplayIndex).StopAcquiring();
                Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = originalWD;
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ElectronImageDataSource(DisplayIndex), originalScanSettings);
                ElectronImageDataSource(DisplayIndex).ApplyCurrentScanSettings(originalCurrentReadoutScanSettings);
                Microscope.Beams.ElectronBeam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = originalLineIntegration;
            }
        }

        /// <summary>
        /// Reports the focus centering value as it stands after the run.
        /// </summary>
        protected override string GetAffectedParameterNamesAndValues()
        {
            return String.Format("Focus Centering = {0}", Alignments.ElectronOpticsAlignment.FocusCentering.TargetValue);
        }

        private void RestoreOriginalSettings(bool originalFCIsOn, DoublePair originalFC)
        {
            Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue = originalFCIsOn;
            Alignments.ElectronOpticsAlignment.FocusCentering.TargetValue = TypeConvertor.ToWindowsPoint(originalFC);
        }

        /// <summary>
        /// Focus centering is switched on before searching; if no working-distance step moves the
        /// image enough, the run ends as Ok without changing the focus centering value.
        /// </summary>
        private AutoFunctionResult FindIdealFocusCentering(DoublePair originalFC, double originalWD)
        {
            Alignments.ElectronOpticsAlignment.FocusCenteringIsOn.TargetValue = true;
            if (!FindNoticeableWDChange(originalWD))
                return AutoFunctionResult.Ok;
            return MainSearchingCycles(originalFC, originalWD);
        }

        private bool FindNoticeableWDChange(double originalWD)
        {
            // Smallest working-distance step the finder may try, scaled from the hardware
            // sensitivity and the MinWDStep setting.
            var minWDStepForShiftSearch = (double)Microscope.Beams.ElectronBeam.WorkingDistance.Sensitivity / 1920 * settings.MinWDStep;
            var fullWDLimits = Microscope.Beams.ElectronBeam.WorkingDistance.LogicalLimits;
            var fullWDLimitsAsDouble = new Infrastructure.Structures.Limits<double>((double)fullWDLimits.Min, (double)fullWDLimits.Max); //for the sake of shortening the code below
            // The callback sets the working distance without degauss and waits
            // WDSetStabilizationTimeMS before the next image; the search starts at the original
            // working distance and stays within the logical limits.
            var noticeableImageShiftFinder = new NoticeableImageShiftFinder("WD", settings.MaxStepCountForWDStepSearch, settings.TargetWDStepSearchImageShift,
                settings.MaxError, settings.WDStepSearchAllowedShiftDeviation, 0.99,
                x =>
                {
                    Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(x);
                    Thread.Sleep(settings.WDSetStabilizationTimeMS);
                }, GetImage, GetShiftOfImages, Formatting.DistanceToString, originalWD,
                minWDStepForShiftSearch, fullWDLimitsAsDouble);
            return noticeableImageShiftFinder.FindNoticeableImageShift(out noticeableWDChange);
        }

        private AutoFunctionResult MainSearchingCycles(DoublePair originalFC, double originalWD)
        {
            // Example: a MaxError of 2 px gives about 1.414 px per axis.
            var originalMaxError = settings.MaxError / Math.Sqrt(2); //we use DoublePair which contains x and y, but measure 2d vector length, so we have to optimize each field by half the size
            var focCenLimits = Alignments.ElectronOpticsAlignment.FocusCentering.LogicalLimits;
            var fCLimits = new Infrastructure.Structures.Limits<DoublePair>(new DoublePair(focCenLimits.Min.X, focCenLimits.Min.Y), new DoublePair(focCenLimits.Max.X, focCenLimits.Max.Y));
            // The predictor turns an image shift into a step size, with a minimum step taken as
            // each focus-centering limit divided by MinFCStepLimitsFraction.
            var vectorSizeLinearPredictor =
                new DoublePairValueChangeSizeFromImageShiftLinearPredictor(new DoublePair(focCenLimits.Max.X / settings.MinFCStepLimitsFraction, focCenLimits.Max.Y / settings.MinFCStepLimitsFraction),
                    originalMaxError, true);

            // The first measurement is taken at the original focus centering and is also the first
            // best result.
            var noticeableWDStepImageShift = GetWDShifts(originalWD, noticeableWDChange, "0");
            var lastImageShift = new DoublePair(noticeableWDStepImageShift); // used for counting of remembered real shifts based on vector size and FC change
            var currentFocusCentering = new DoublePair(originalFC);
            var bestFocusCentering = new DoublePair(originalFC);
            var bestImageShift = new DoublePair(noticeableWDStepImageShift);

            var iterations = 0;
            // The loop stops once the shift length falls below MaxError or after MaxStepCount
            // passes; iterations is incremented in the check, so with MaxStepCount 3 the body runs
            // with iterations 1, 2 and 3 and Progress reaches 1. If the first shift is already
            // small enough, iterations stays 0.
            while (noticeableWDStepImageShift.Length() >= settings.MaxError && iterations++ < settings.MaxStepCount)
            {
                Progress = (double)iterations / settings.MaxStepCount;
                AbortIfRequested();

                // The predictor gives the step size and the shift vector gives its direction and
                // sign; the product is then shrunk so the result stays within the focus-centering
                // limits.
                var changeSize = vectorSizeLinearPredictor.GetDoublePairChangeSize(noticeableWDStepImageShift);
                var dirVector = DoublePairValueHelper.GetDirectionVectorFromShiftVector(noticeableWDStepImageShift, originalMaxError, settings.PositiveImageShiftToFCShiftDirection);
                var vectorToBeDone = new DoublePair(changeSize.X * dirVector.X, changeSize.Y * dirVector.Y);
                DoublePairValueHelper.CorrectDoublePairChangeByLimits(currentFocusCentering, vectorToBeDone, fCLimits, 0.9999);

                Logger.Log("Iteration: {0}, image shift length: {1:F2}px, vector: {2}, FC change to be done: {3}",
                    iterations, noticeableWDStepImageShift.Length(), noticeableWDStepImageShift, vectorToBeDone);
                // A zero step only logs a warning; the loop still measures again and continues.
                if (Utils.DoublesAreCloseEnough(0, vectorToBeDone.X) && Utils.DoublesAreCloseEnough(0, vectorToBeDone.Y))
                {
                    Logger.Log(Severity.Warning, "FC change to be done is 0, which is strange, maybe proper value is out of range?");
                }

                // Applies the step, retrying with a changed value when the hardware clips it, and
                // updates currentFocusCentering and the step to what was applied.
                DoublePairValueHelper.UpdateCurrentDoublePairValueAndCorrectChangeWhenClipped(
                    "FC", currentFocusCentering, vectorToBeDone,
                    x => { Alignments.ElectronOpticsAlignment.FocusCentering.TargetValue = new Point(x.X, x.Y); },
                    settings.OpticsClipRepeatCount, settings.OpticsClipRepeatPctChange
                );
                lastImageShift = new DoublePair(noticeableWDStepImageShift);
                // Measures the new shift, and the predictor learns from the step that was done and
                // the shifts before and after it.
                noticeableWDStepImageShift = GetWDShifts(originalWD, noticeableWDChange, iterations.ToString());
                vectorSizeLinearPredictor.RememberRealShiftData(vectorToBeDone, lastImageShift, noticeableWDStepImageShift);

                if (noticeableWDStepImageShift.Length() < bestImageShift.Length())
                {
                    // A copy is kept, because the update call changes currentFocusCentering in
                    // place; the check below compares the values.
                    bestFocusCentering = new DoublePair(currentFocusCentering);
                    bestImageShift = noticeableWDStepImageShift;
                }

            }

            // When the last step was not the best one, the best focus centering is applied again;
            // with zero iterations nothing moved, so this is skipped.
            if ((bestFocusCentering.X != currentFocusCentering.X || bestFocusCentering.Y != currentFocusCentering.Y) && settings.MaxStepCount != 0 && iterations != 0)
            {
                Logger.Log("Last iteration did not produce the best result, returning to the best one");
                currentFocusCentering = bestFocusCentering;
                noticeableWDStepImageShift = bestImageShift;
                Alignments.ElectronOpticsAlignment.FocusCentering.TargetValue = new Point(currentFocusCentering.X, currentFocusCentering.Y);
            }

            Logger.Log("Final image shift length: {0:F2}px, vector: {1}", noticeableWDStepImageShift.Length(), noticeableWDStepImageShift);
            // Working distance goes back to the original value here, and again in StartInternal's
            // finally block.
            Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(originalWD);

            // Ok only if the best shift length is under MaxError; otherwise the best value stays
            // applied and the result is Unreliable.
            if (noticeableWDStepImageShift.Length() < settings.MaxError)
            {
                return AutoFunctionResult.Ok;
            }
            else
            {
                Logger.Log(Severity.Warning, "We ware not able to converge under the given limit {0} within {1} iterations", settings.MaxError, settings.MaxStepCount);
                return AutoFunctionResult.Unreliable;
            }
        }


        /// <summary>
        /// Checks for abort before and after acquiring; restarting the scan makes the image come
        /// from frames taken after the last working-distance change.
        /// </summary>
        private AdornedImage GetImage(bool getNewFrame)
        {
            AbortIfRequested();
            if (getNewFrame)
                Microscope.Beams.ElectronBeam.Scanning.RestartScan();
            var img = AcquisitionHelper.GetImagePart(BeamType.Electron, acquisitionRectangle, DisplayIndex, settings.FrameCount, 10,
                8, GetImageValidation.RestartScan);
            AbortIfRequested();
            return img;
        }

        /// <summary>
        /// The shift between images at referenceWD minus and plus wDStep is the error the search
        /// drives toward zero; the working distance is left at referenceWD plus wDStep afterwards.
        /// </summary>
        private DoublePair GetWDShifts(double referenceWD, double wDStep, string debugDescription)
        {
            Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(referenceWD - wDStep);
            Thread.Sleep(settings.WDSetStabilizationTimeMS);
            var img1 = GetImage(true);
            Microscope.Beams.ElectronBeam.WorkingDistance.TargetValueNoDegauss = new Length(referenceWD + wDStep);
            Thread.Sleep(settings.WDSetStabilizationTimeMS);
            var img2 = GetImage(true);
            Logger.LogObject(img1.Image);
            Logger.LogObject(img2.Image);
            return GetShiftOfImages(img1, img2);
        }


        /// <summary>
        /// Registers img1 against img2 with the direct strategy and returns the x and y shift in
        /// pixels.
        /// </summary>
        private DoublePair GetShiftOfImages(AdornedImage img1, AdornedImage img2)
        {
            var result = Registration.Register(img1, img2, 6, 4, Registration.Strategy.Direct);
            return new DoublePair(result.Shift.x, result.Shift.y);
        }
    }

}

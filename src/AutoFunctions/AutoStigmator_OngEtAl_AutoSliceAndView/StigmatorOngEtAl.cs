using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

using static Fei.Applications.SAL.Imaging.GetImageValidation;
using CommonStructures = AutoFunctionLibrarySem.Infrastructure.Structures;
using Logger = AutoFunctionLibrarySem.Infrastructure.Logging.Logger;
using Rectangle = System.Drawing.Rectangle;
using StigmatorHelper = AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_AutoSliceAndView.Utilities;
using Types = AutoFunctionLibrarySem.Interfaces.Types;
using Util = AutoFunctionLibrarySem.Infrastructure.Utilities;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_AutoSliceAndView
{
    /// <summary>
    /// Algorithm for stigmator (astigmatism+defocus) adjustment based on the
    /// three-step correction method for eucentric focus astigmatism in the scanning electron microscope.
    /// </summary>
    internal class StigmatorOngEtAl : AutoFunction<Settings.AutoStigmatorSettings>
    {
        private Rectangle acquisitionRectangle;
        private int displayIndex;
        private double ScanRotationDEG = 0;

        //initialize to default
        public StigmatorOngEtAl()
        {
            ResetSettings();
        }

        protected IBeam Beam
        {
            get { return Microscope.Beams[settings.BeamType]; }
        }

        protected Length WorkingDistanceNoDegauss
        {
            set
            {
                if (settings.BeamType != BeamType.ION)
                {
                    ((INoDegaussTargetValue<Length>)Beam.WorkingDistance).TargetValueNoDegauss = value;
                }
                else
                {
                    Beam.WorkingDistance.TargetValue = value;
                }
            }
        }

        /// <summary>
        /// Loads default settings.
        /// </summary>
        public override void ResetSettings()
        {
            Settings = new Settings.AutoStigmatorSettings($"{typeof(Settings.AutoStigmatorSettings).Namespace}.AutoStigmator.xml");
        }

        /// <summary>
        /// It will run the algorithm meant to resolve premise of defocused images without astigmatism, that are stigmatically different.
        /// The necessery spatial frequency information is extracted using properly symmetrized and overlapped Fourier transforms of over- and under-focused
        /// versions of the same image.
        /// </summary>
        /// <returns><see cref="Types.AutoFunctionResult.Ok"/> when stigmator is set to its ideal value, <see cref="Types.AutoFunctionResult.Abort"/> when aborted.</returns>
        protected override Types.AutoFunctionResult StartInternal()
        {
            this.displayIndex = DisplayIndex;

            Logger.LogObject(new LocalSettings());

            // Every value that StartInternal changes is captured here, before the try block, so that the
            // finally block and the catch handlers can always put it back, even when the
            // acquisition setup itself throws.
            int origLineIntegration = Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            Length originalWd = Beam.WorkingDistance.TargetValue;
            var originalStig = Util.TypeConvertor.ToDoublePair((System.Windows.Point)Beam.Stigmator.TargetValue);
            var originalReducedAreaPx = ImageDataSource(settings.BeamType, displayIndex).ReadReducedAreaScanSettings();
            var originalScanSettings = ImageDataSource(settings.BeamType, displayIndex).ReadCurrentScanSettings();

            ScanRotationDEG = AcquisitionHelper.TryGetScanRotationDegrees(settings.BeamType, out _);

            try
            {
                // The acquisition settings are built on a clone of the reduced-area settings, so
                // the captured original object stays untouched and can still be reapplied in the
                // finally block.
                var acquisitionSettings = (ScanSettings)originalReducedAreaPx.Clone();

                acquisitionSettings.DwellTime = new Time(settings.DwellTime);

                acquisitionSettings.NumberOfFrames = settings.FrameCount;

                // With more than one frame the NFrames filter is used, and with a single frame the
                // Mean filter is used.
                if (acquisitionSettings.NumberOfFrames != 1)
                {
                    acquisitionSettings.Filter = Fei.Applications.SAL.Imaging.FilterType.NFrames;
                }
                else
                {
                    acquisitionSettings.Filter = Fei.Applications.SAL.Imaging.FilterType.Mean;
                }

                acquisitionSettings.LineIntegration = settings.LineIntegration;
                acquisitionSettings.ColorDepth = settings.Resolution.BitDepth;
                acquisitionSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                acquisitionSettings.ReducedArea = Util.TypeConvertor.ToWindowsRect(settings.ReducedAreaLocation);
                ImageDataSource(settings.BeamType, displayIndex).ApplyCurrentScanSettings(acquisitionSettings);
                // The pixel rectangle is derived from the same reduced-area location and
                // resolution that were just applied. The Fourier comparison needs a square area,
                // so a non-square rectangle throws before any acquisition starts, and the settings
                // are still restored.
                acquisitionRectangle = Util.TypeConvertor.GetReducedAreaLocationInPixels(settings.ReducedAreaLocation, settings.Resolution);
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                {
                    throw new ArgumentException(string.Format("StigmatorOngEtAl - Acquisition area has to be square, now it is {0}x{1}", acquisitionRectangle.Width, acquisitionRectangle.Height));
                }
                ImageDataSource(settings.BeamType, displayIndex).StartAcquiring();

                return FindIdealStigmator(originalStig, (double)originalWd);
            }
            catch (CommonStructures.AbortException)
            {
                // On abort, the working distance and stigmator go back to their values from before
                // the run, and Abort is returned instead of rethrowing. Scan settings are restored
                // separately in the finally block.
                RestoreOriginalSettings(originalWd, originalStig);
                return Types.AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                // Any other exception also restores the working distance and stigmator, then
                // rethrows to the caller.
                RestoreOriginalSettings(originalWd, originalStig);
                throw;
            }
            finally
            {
                // stop acquiring before restoring the mode - the mode cannot be changed while acquiring
                ImageDataSource(settings.BeamType, displayIndex).StopAcquiring();

                // set back the mode
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ImageDataSource(settings.BeamType, displayIndex), originalReducedAreaPx);

                // set back the original settings
                ImageDataSource(settings.BeamType, displayIndex).ApplyCurrentScanSettings(originalScanSettings);

                // Line integration is restored last, after the scan settings, so its captured
                // value is the one that remains in effect.
                Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = origLineIntegration;
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            return string.Format("beam {0}:", settings.BeamType)
                + string.Format(" Stigmator = {0}", Beam.Stigmator.TargetValue)
                + string.Format(", WD = {0}", Beam.WorkingDistance.ActualValue);
        }

        private void RestoreOriginalSettings(Length oldWD, CommonStructures.DoublePair oldStigmator)
        {
            // The setter for WorkingDistanceNoDegauss routes non-ion beams to the no-degauss target
            // value and ion beams to the plain target value.
            WorkingDistanceNoDegauss = oldWD;
            Beam.Stigmator.TargetValue = Util.TypeConvertor.ToCommonPoint<Voltage>(oldStigmator);
        }

        private Types.AutoFunctionResult FindIdealStigmator(CommonStructures.DoublePair originalStig, double originalWD)
        {
            // Both working distance steps scale the beam's WD sensitivity per screen pixel by a
            // constant. For example, a sensitivity of 1e-3 on a 1000 px screen times WDStep 330
            // gives 3.3e-4 for the defocus offset, and times 7 gives 7e-6 for the correction base.
            double wdStep = (double)(Beam.WorkingDistance.Sensitivity / Constants.MpcScreenWidthPx * LocalSettings.WDStep);
            double corrWDStep = (double)(Beam.WorkingDistance.Sensitivity / Constants.MpcScreenWidthPx * LocalSettings.BaseWDCorrectionStep);

            Logger.Log("Using WD step {0}, correction WD step {1}", Util.Formatting.DistanceToString(wdStep), Util.Formatting.DistanceToString(corrWDStep));

            CommonStructures.DoublePair stigSensitivity = new CommonStructures.DoublePair((double)Beam.Stigmator.Sensitivity.X,
                                                        (double)Beam.Stigmator.Sensitivity.Y);

            // The stigmator step is the per-pixel sensitivity times StigmationStep 14, computed
            // separately for X and Y.
            CommonStructures.DoublePair stigStep = new CommonStructures.DoublePair(stigSensitivity.X / Constants.MpcScreenWidthPx * LocalSettings.StigmationStep,
                                                        stigSensitivity.Y / Constants.MpcScreenWidthPx * LocalSettings.StigmationStep);

            Logger.Log("Using stig. step {0}", stigStep);

            // statistics object, also able to decide whether we are done or not
            var results = new StigmatorHelper.IterationResults(LocalSettings.AlignedThreshold,
                                                                        LocalSettings.AlignedNumOfAveragedResults,
                                                                        LocalSettings.AlignedAveragingThresholdForEach,
                                                                        LocalSettings.DoWDCorrection);

            // add the initial statistics
            results.AddResult(GetStigmationAndFocusInformation(1, originalWD, wdStep));

            int imageCounter = 0;
            double newWD = originalWD;

            // one instance represents the beginning and one the (possibly) new value of stigmator. 
            CommonStructures.DoublePair actualStigmator = new CommonStructures.DoublePair(originalStig);
            // lastStigDelta starts at zero, so on the first pass neither the grow branch nor the
            // halve branch fires. The first applied change is therefore exactly stigStep times Ax
            // or Ay.
            CommonStructures.DoublePair stigDelta = new CommonStructures.DoublePair(stigStep); // now "delta" is just off at this point, but let us make it equal to "step" which is its future value
            CommonStructures.DoublePair lastStigDelta = new CommonStructures.DoublePair();

            // The loop stops when the results report alignment or after MaxStigIterations passes.
            // The post-increment makes imageCounter run from 1 to 20.
            while (!results.WeAreAligned() && imageCounter++ < LocalSettings.MaxStigIterations)
            {
                AbortIfRequested();

                Logger.Log("Iteration: {0}, {1}", imageCounter, results.GetLastResultLogLine());

                if (results.ShouldCorrectWD())
                {
                    // The correction is proportional to R, so its sign follows R. A negative R
                    // moves the working distance lower and a positive R moves it higher. The
                    // working distance is only committed after the loop, because each measurement
                    // already takes baseWD as a parameter.
                    double corr = corrWDStep * results.LastResult.R * 10;

                    newWD += corr;
                    Logger.Log("Correcting working distance for {0} to {1}", Util.Formatting.DistanceToString(corr), Util.Formatting.DistanceToString(newWD));
                }

                CommonStructures.DoublePair newStigDelta = new CommonStructures.DoublePair(); // no change by default

                bool shouldChangeX, shouldChangeY;
                results.ShouldChangeStigmation(out shouldChangeX, out shouldChangeY);

                if (shouldChangeX)
                {
                    // This is a sign test between the previous move and the current measurement.
                    // The same sign means the previous move did not overshoot, so the step grows
                    // by one stigStep. Opposite signs mean it overshot, so the step is halved. A
                    // product of exactly zero leaves the step unchanged.
                    if (lastStigDelta.X * results.LastResult.Ax > 0)
                    {
                        stigDelta.X += stigStep.X;
                    }

                    if (lastStigDelta.X * results.LastResult.Ax < 0)
                    {
                        stigDelta.X /= 2;
                    }
                }
                else
                {
                    // An axis that needs no change but was moved last time still has its step
                    // halved, so a later correction on that axis starts smaller.
                    if (lastStigDelta.X != 0)
                    {
                        stigDelta.X /= 2;
                    }
                }

                if (shouldChangeY)
                {
                    if (lastStigDelta.Y * results.LastResult.Ay > 0)
                    {
                        stigDelta.Y += stigStep.Y;
                    }

                    if (lastStigDelta.Y * results.LastResult.Ay < 0)
                    {
                        stigDelta.Y /= 2;
                    }
                }
                else
                {
                    if (lastStigDelta.Y != 0)
                    {
                        stigDelta.Y /= 2;
                    }
                }

                if (shouldChangeX)
                {
                    // The applied change is the step size times the measured asymmetry, so a
                    // larger Ax or Ay moves the stigmator further.
                    newStigDelta.X = stigDelta.X * results.LastResult.Ax;
                }

                if (shouldChangeY)
                {
                    newStigDelta.Y = stigDelta.Y * results.LastResult.Ay;
                }

                Logger.Log("StigDelta is {0}", newStigDelta);

                actualStigmator.X += newStigDelta.X;
                actualStigmator.Y += newStigDelta.Y;

                lastStigDelta = new CommonStructures.DoublePair(newStigDelta);

                // The clamp edits actualStigmator in place, so the next iteration accumulates from
                // the clamped value rather than from the requested one.
                SetStigmatorWithRespectToLogLimits(actualStigmator);

                // by default, we want to acquire a new image after applying the result from previous calculation
                results.AddResult(GetStigmationAndFocusInformation(imageCounter, newWD, wdStep));
                Progress = imageCounter / (double)LocalSettings.MaxStigIterations;
            }

            Logger.Log("Final statistics: {0}", results.GetLastResultLogLine());

            // The corrected working distance is applied only here, after the loop. Each
            // measurement inside the loop already resets it to the base value it was given.
            WorkingDistanceNoDegauss = new Length(newWD);

            Progress = 1.0;
            return Types.AutoFunctionResult.Ok;
        }

        private Types.AutoFunctionResult DoSimpleDiagnosticMeasurement(double originalWD, double wDStep)
        {
            var data = GetStigmationAndFocusInformation(0, originalWD, wDStep);

            Logger.Log("Threshold: {0}", data.Threshold);
            Logger.Log("DeltaR12: {0:0.000000}, DeltaR34: {1:0.000000}, DeltaS12: {2:0.000000}, DeltaS34: {3:0.000000}", data.DeltaR12, data.DeltaR34, data.DeltaS12, data.DeltaS34);
            Logger.Log("Ax: {0:0.000000}, Ay: {1:0.000000}, R: {2:0.000000}", data.Ax, data.Ay, data.R);
            Logger.Log("When there are no astigmatism and defocus, both abs(Ax) and abs(Ay) should be < 1 and abs(R) should be < 0.1");
            Logger.Log("When axes and their polarity is set correctly, Ax < 0 indicates that to get correct x stigmation, stigmator x should be lowered");
            Logger.Log("When axes and their polarity is set correctly, Ax > 0 indicates that to get correct x stigmation, stigmator x should be increased");
            Logger.Log("Similar for Ay");
            Logger.Log("Value of R < 0 indicates that correct focus lies in the lower WD");
            Logger.Log("Value of R > 0 indicates that correct focus lies in the higher WD");

            return Types.AutoFunctionResult.Ok;
        }

        private Types.AutoFunctionResult DoScanRotDiagnosticMeasurement(double originalWD, double wDStep)
        {
            for (int i = 0; i < 360; i++)
            {
                AbortIfRequested();

                // The scan rotation is swept in 1-degree steps from 0 to 359, with one full
                // over-focus and under-focus measurement at each angle.
                double degs = 0.0 + i * 1.0;
                double radians = degs * Math.PI / 180.0;

                Beam.ScanRotation.TargetValue = new Angle(radians, AngleUnit.Radian);

                var data = GetStigmationAndFocusInformation(0, originalWD, wDStep);

                Logger.Log("ScanRot: {0}, Th: {1}, Ax: {2:0.000000}, Ay: {3:0.000000}, R: {4:0.000000}", degs, data.Threshold, data.Ax, data.Ay, data.R);
            }

            return Types.AutoFunctionResult.Ok;
        }

        private unsafe RawImage ThresholdImage(RawImage inputImage, byte threshold)
        {
            int width = inputImage.Descriptor.Width;
            int height = inputImage.Descriptor.Height;

            RawImage returnImage = new RawImage(inputImage.Descriptor, RawImage.Access.Write);

            using (RawImage.ReadAccessor<byte> src = inputImage.GetReadAccess<byte>())
            using (RawImage.WriteAccessor<byte> dst = returnImage.GetWriteAccess<byte>())
            {
                byte* sptr = (byte*)src.Ptr(0);
                byte* dptr = (byte*)dst.Ptr(0);
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        // Pixels strictly above the threshold become 255 and all others become 0.
                        // This assumes 8-bit rows packed with a stride equal to the width.
                        dptr[col] = sptr[col] > threshold ? (byte)255 : (byte)0;
                    }

                    sptr += width;
                    dptr += width;
                }
            }

            return returnImage;
        }

        private StigmatorHelper.FourierThresholdHelper.ThresholdData GetStigmationAndFocusInformation(int iteration, double baseWD, double wDStep)
        {
            // take the OF image
            WorkingDistanceNoDegauss = new Length(baseWD + wDStep);
            Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS);
            var OFadorned = GetImage(true);
            Logger.LogObject(OFadorned);
            var baseOFImage = OFadorned.Image;

            // take the UF image
            WorkingDistanceNoDegauss = new Length(baseWD - wDStep);
            Thread.Sleep(LocalSettings.WDSetStabilizationTimeMS);
            var UFadorned = GetImage(true);
            Logger.LogObject(UFadorned);
            var baseUFImage = UFadorned.Image;

            // restore WD
            WorkingDistanceNoDegauss = new Length(baseWD);

            RawImage fourierImageOF = StigmatorHelper.Fourier.ComputeLogPlus1ScaledFFTWithHannWindow(baseOFImage);
            Logger.LogObject(fourierImageOF);
            RawImage fourierImageUF = StigmatorHelper.Fourier.ComputeLogPlus1ScaledFFTWithHannWindow(baseUFImage);
            Logger.LogObject(fourierImageUF);

            RawImage fourierImageOFToUse = fourierImageOF;
            RawImage fourierImageUFToUse = fourierImageUF;

            // The threshold is searched first from InitialFourierThreshold up to 255. If nothing
            // is found, it is searched again from 1 up to the initial value. If both searches
            // fail, the method throws. The rotation is passed negated so that the measured axes
            // follow scan rotation.
            var bestData = StigmatorHelper.FourierThresholdHelper.GetFourierThreshold(LocalSettings.InitialFourierThreshold, 255, true, false, false, fourierImageOFToUse, fourierImageUFToUse, -ScanRotationDEG);
            if (bestData == null)
            {
                Logger.Log(Infrastructure.Logging.Severity.Warning, "Fourier threshold not found for the given initial threshold {0}, trying lower values, result may be unreliable.", LocalSettings.InitialFourierThreshold);
                bestData = StigmatorHelper.FourierThresholdHelper.GetFourierThreshold(1, LocalSettings.InitialFourierThreshold, true, false, false, fourierImageOFToUse, fourierImageUFToUse, -ScanRotationDEG);
                if (bestData == null)
                {
                    throw new InvalidOperationException("Unable to get the best threshold of Fourier transform images.");
                }
            }

            var data = bestData;

            Logger.Log("best astigmatic info:  threshold>={0}, Ax={1:0.000}, Ay={2:0.000}", data.Threshold, data.Ax, data.Ay);

            return data;
        }

        private unsafe void RemoveCommonPartOfImages(RawImage fourierImageOF, RawImage fourierImageUF, out RawImage fourierImageOFResult, out RawImage fourierImageUFResult)
        {
            int width = fourierImageOF.Descriptor.Width;
            int height = fourierImageOF.Descriptor.Height;

            fourierImageOFResult = new RawImage(width, height, RawImage.Encoding.Unsigned, 8, RawImage.Access.Write);
            fourierImageUFResult = new RawImage(width, height, RawImage.Encoding.Unsigned, 8, RawImage.Access.Write);

            using (RawImage.ReadAccessor<byte> ofi = fourierImageOF.GetReadAccess<byte>())
            using (RawImage.ReadAccessor<byte> ufi = fourierImageUF.GetReadAccess<byte>())
            using (RawImage.WriteAccessor<byte> ofiResult = fourierImageOFResult.GetWriteAccess<byte>())
            using (RawImage.WriteAccessor<byte> ufiResult = fourierImageUFResult.GetWriteAccess<byte>())
            {
                byte* ofiPtr = (byte*)ofi.Ptr(0);
                byte* ufiPtr = (byte*)ufi.Ptr(0);
                byte* ofiResultPtr = (byte*)ofiResult.Ptr(0);
                byte* ufiResultPtr = (byte*)ufiResult.Ptr(0);
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        // Subtracting the per-pixel minimum leaves only the part where each
                        // spectrum exceeds the other. At least one of the two outputs is 0 at
                        // every pixel, and neither can underflow.
                        byte common = Math.Min(ofiPtr[col], ufiPtr[col]);
                        ofiResultPtr[col] = (byte)(ofiPtr[col] - common);
                        ufiResultPtr[col] = (byte)(ufiPtr[col] - common);
                    }

                    ofiPtr += width;
                    ufiPtr += width;
                    ofiResultPtr += width;
                    ufiResultPtr += width;
                }
            }
        }

        private void SetStigmatorWithRespectToLogLimits(CommonStructures.DoublePair stig)
        {
            Fei.Applications.SAL.Limits<Point<Voltage>> limits = Beam.Stigmator.LogicalLimits;

            if (stig.X > (double)limits.Max.X)
            {
                // The 0.999 factor pulls the value just inside the limit for a positive limit. For
                // a negative limit it lands slightly on the zero side of that limit. A Min limit
                // of 0 gives 0.
                stig.X = (double)(limits.Max.X * 0.999);
                Logger.Log(Infrastructure.Logging.Severity.Warning, "algorithm requested to set stigmator value beyond limits, lowering X to limits.");
            }

            if (stig.Y > (double)limits.Max.Y)
            {
                stig.Y = (double)(limits.Max.Y * 0.999);
                Logger.Log(Infrastructure.Logging.Severity.Warning, "algorithm requested to set stigmator value beyond limits, lowering Y to limits.");
            }

            if (stig.X < (double)limits.Min.X)
            {
                stig.X = (double)(limits.Min.X * 0.999);
                Logger.Log(Infrastructure.Logging.Severity.Warning, "algorithm requested to set stigmator value beyond limits, raising X to limits.");
            }

            if (stig.Y < (double)limits.Min.Y)
            {
                stig.Y = (double)(limits.Min.Y * 0.999);
                Logger.Log(Infrastructure.Logging.Severity.Warning, "algorithm requested to set stigmator value beyond limits, raising Y to limits.");
            }

            // A rejected stigmator value is logged and not rethrown, so the iteration continues
            // with the previous hardware value.
            try
            {
                Beam.Stigmator.TargetValue = new Point<Voltage>(new Voltage(stig.X), new Voltage(stig.Y));
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Failed to set stigmator value {0}", stig);
            }
        }

        private AdornedImage GetImage(bool getNewFrame)
        {
            AbortIfRequested();

            if (getNewFrame)
            {
                // The scan is restarted so that the next image is taken after the new working
                // distance or stigmator value, not from a frame that was already in progress.
                Beam.Scanning.RestartScan();
            }

            var resultImage = AcquisitionHelper.GetImagePart(settings.BeamType, acquisitionRectangle, displayIndex, settings.FrameCount, 10, 8, Verified);
            AbortIfRequested();

            return resultImage;
        }

        private class LocalSettings
        {
            /// <summary>
            /// WD step for OF/UF measurement
            /// </summary>
            public const double WDStep = 330;

            /// <summary>
            /// Time in milliseconds to wait for WD set.
            /// There is a defect in ColBuffer that does not enable to wait for WD buffer apply finish.
            /// </summary>
            public const int WDSetStabilizationTimeMS = 50;

            /// <summary>
            /// Use the difference, but without degauss compensation (which is the good way to compute OF/UF effect)
            /// </summary>
            public const bool UseFourierDifferencesOnly = false;

            /// <summary>
            /// Initial threshold to look for symetric shapes in Fourier images. In percents. If the image is too sparse or non-symmetric, the images wouldn't probably match and you should try to decrease this parameter
            /// </summary>
            public const int InitialFourierThreshold = 90;

            /// <summary>
            /// If the axes identified by FFT are swapped (I would not expect that in the digital SEM), set this to true. The algorithm will compensate. Should you find that it is still not functioning properly, try setting it also to true.
            /// </summary>
            public const bool SwapAxes = true;

            /// <summary>
            /// If polarity of axes is swapped in one of the axes, set this to true
            /// </summary>
            public const bool SwapXPolarity = false;

            /// <summary>
            /// If polarity of axes is swapped in one of the axes, set this to true
            /// </summary>
            public const bool SwapYPolarity = false;

            /// <summary>
            /// For diagnostic operations only
            /// </summary>
            public const bool DoSimpleDiagnosticMeasurement = false;

            /// <summary>
            /// For diagnostic operations only
            /// </summary>
            public const bool DoScanRotDiagnosticMeasurement = false;

            /// <summary>
            /// Debug only - store the thresholded, ORed images
            /// </summary>
            public const bool StoreThresholdedImages = false;

            /// <summary>
            /// Stig step for the iteration
            /// </summary>
            public const double StigmationStep = 14;

            /// <summary>
            /// Maximum number of iterations
            /// </summary>
            public const int MaxStigIterations = 20;

            /// <summary>
            /// We are aligned when the sum of calcualted stig defocus deltas is smaller than this number
            /// </summary>
            public const double AlignedThreshold = 3;

            /// <summary>
            /// In case there were more then one calculation, it will average the results if their range is below this value
            /// </summary>
            public const double AlignedAveragingThresholdForEach = 6;

            /// <summary>
            /// Number of considered images represents number of iterations of checking when do we reach of alignment
            /// </summary>
            public const int AlignedNumOfAveragedResults = 3;

            /// <summary>
            /// If to try to correct the WD when it is out
            /// </summary>
            public const bool DoWDCorrection = true;

            /// <summary>
            /// WD Correction Step - this number will get multiplied based on result, so do not exceed 7 - it will break the WD = 10ms limit.
            /// </summary>
            public const double BaseWDCorrectionStep = 7;
        }
    }
}

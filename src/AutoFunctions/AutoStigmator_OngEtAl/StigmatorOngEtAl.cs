/*
 * Runs an automatic stigmation and focus correction on a square reduced scan area, using pairs of
 * over- and under-focus images and their Fourier spectra. StartInternal saves the working
 * distance, stigmator, scan settings and scan rotation, applies the acquisition settings from
 * settings, and starts acquiring. It then calls FindIdealStigmator, which loops measure → record
 * in a history → correct WD and stigmator, and judges the result by comparing image sharpness
 * before and after. The loop shares state through fields: acquisitionRectangle for every image
 * grab, correctionAngleDeg for the spectrum analysis, and iteration plus the two images for the
 * result record. Restoration depends on the exit path: the finally block always puts back scanning
 * and line integration, while WD and stigmator are reset only on Unreliable, abort or exception.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Drawing;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl
{
    class StigmatorOngEtAl : AutoFunction<AutoStigmatorSettings>
    {
        /// <summary>
        /// Process name looked up by FixSettingsForSimulation; if any process with this name is
        /// running, the simulator timings are used.
        /// </summary>
        const string ImageSimulatorProcessName = "vsImageSimulator";

        /// <summary>
        /// Filled by EvaluateResultComparingImageQuality and handed out by ResultData, so it holds
        /// values only after a run has reached the final evaluation.
        /// </summary>
        private readonly StigmatorOngEtAlResult resultData = new StigmatorOngEtAlResult();
        /// <summary>
        /// Tuning values for the algorithm. wdStabilizationTimeMs and maxStigIterations are mutable
        /// statics that FixSettingsForSimulation overwrites; all others are compile-time constants.
        /// </summary>
        private class LocalSettings
        {
            // ordinary wait for the wd change is only 50 ms
            public static int wdStabilizationTimeMs = 50;

            // max 25 iterations
            public static int maxStigIterations = 25;

            // if this is set to true, working distance is changed at every iteration
            public const bool DoWdCorrection = true;

            // veľkosť korekcie w.d.
            public const double WdOffsetPx = 330;  // kvôli SIM. obrázkom musí byť väčší ako cca.300

            // veľkosť základného kroku pre korekciu w.d
            public const double WdBasicCorrectionStepPx = 7;

            // veľkosť základného kroku pre korekciu stigmátoru
            public const double StigBasicCorrectionStepPx = 14;

            // threshold [0-255], ktorým sa najprv otestuje každý snímok
            public const int InitialFourierThreshold = 90;

            // [I: threshold multiplier]
            public const double IndividualAstigThreshold = 6;

            // [I: threshold multiplier]
            public const double AveragedAstigThreshold = 3;

            // [I: count] počet snímkov pre priemerovanie
            public const int NumOfResultsToAverage = 3;

            // ak je true, za interesujúce sa berie len to, čo je rozdiel v spektrách Fourieru oboch snímkov
            public const bool UseFourierDifferencesOnly = false;

            // ak je true, Ax resp. Ay sa zamenia, inak sa ponechajú
            public const bool SwapAxes = true;

            // ak je true obrátim smer korekcie stigmátoru v osi X, inak sa ponechá
            public const bool SwapXPolarity = false;

            // ak je true obrátim smer korekcie stigmátoru v osi Y
            public const bool SwapYPolarity = false;

            // menič, ktorý pomôže upraviť autorotation, ak je kvôli hardvéru zlá
            public const double SignForApplyingAutorotation = -1;

            // ak je true, tak to urobí JEDNO meranie so zariadením a vypíše sa to do logu a ukončí sa to
            public const bool DebugDoSimpleDiagnosticMeasurement = false;

            // ak je true, tak to urobí VIACERO meraní so zariadením kvôli vyhľadaniu autorotation a vypíše sa to do logu a ukončí sa to
            public const bool DebugDoScanRotDiagnosticMeasurement = false;

            // ak je true, tak vystupujú v logu obrázky, ktoré prešli thresholdingom 
            public const bool DebugStoreThresholdedImages = false;
        }

        /// <summary>
        /// Resolved on every access from settings.BeamType, so all calls in one run address the
        /// beam that is selected when they execute.
        /// </summary>
        protected IBeam Beam => Microscope.Beams[settings.BeamType];

        /// <summary>
        /// Pixel rectangle of the reduced area, set in StartInternal before any image is taken;
        /// GetImage crops every acquisition to it.
        /// </summary>
        private Rectangle acquisitionRectangle;

        /// <summary>
        /// Scan rotation read at start, written back in the finally block when the scan was
        /// rotated, and used to build correctionAngleDeg.
        /// </summary>
        private double originalScanrotationDeg = 0;

        /// <summary>
        /// Passed negated as the last argument to BestFftThresholdFinder, so the spectrum analysis
        /// compensates for a scan rotation that was left as it was.
        /// </summary>
        private double correctionAngleDeg = 0;    // Can be different from zero in case of keeping scanrotation given by user.

        /// <summary>
        /// Written by the loop in FindIdealStigmator and copied into resultData as the number of
        /// iterations performed.
        /// </summary>
        private int iteration = 0;

        /// <summary>
        /// Baseline image taken on the first iteration before any correction, compared against
        /// imageAtTheEnd for the final verdict.
        /// </summary>
        private AdornedImage imageAtTheBeginning;

        private AdornedImage imageAtTheEnd;

        /// <summary>
        /// Loads the default settings immediately, so a new instance can run without further
        /// configuration.
        /// </summary>
        public StigmatorOngEtAl()
        {
            ResetSettings();
        }

        public override void ResetSettings()
        {
            // The resource name is built from the settings type's namespace plus a fixed file
            // name, so moving AutoStigmatorSettings to another namespace changes the resource it
            // loads.
            Settings = new AutoStigmatorSettings($"{typeof(AutoStigmatorSettings).Namespace}.AutoStigmator.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());
            // remember linear integration, it will be restored at the end
            var oldLineIntegration = Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;

            // Targets captured here are the values RestoreOriginalSettings writes back on failure
            // or abort.
            Length oldWd = Beam.WorkingDistance.TargetValue;
            DoublePair oldStigmator = ((System.Windows.Point)Beam.Stigmator.TargetValue).ToDoublePair();

            // remember reduced area and scan speed - apply it at the end !!!
            var originalScanSettings = ImageDataSource(settings.BeamType, DisplayIndex).ReadReducedAreaScanSettings();
            var originalScanSettingsFullFov = ImageDataSource(settings.BeamType, DisplayIndex).ReadCurrentScanSettings();


            double autoRotationOffsetDeg;
            bool succeeded;
            // Both angles are read in degrees; the success flags are not consulted, so the
            // returned values are used as they are.
            originalScanrotationDeg = AcquisitionHelper.TryGetScanRotationDegrees(settings.BeamType, out succeeded);

            autoRotationOffsetDeg = AcquisitionHelper.TryGetAutoRotationOffsetDegrees(settings.BeamType, out succeeded);

            Logger.Log(Severity.Info, "Scanrotation = {0:0.00} [deg]", originalScanrotationDeg);
            Logger.Log(Severity.Info, "AutoRotation = {0:0.00} [deg]", autoRotationOffsetDeg);

            Logger.Log(Severity.Info, "KeepScanrotation = {0}", settings.KeepScanrotation);
            Logger.Log(Severity.Info, "SignForApplyingAutorotation = {0}", LocalSettings.SignForApplyingAutorotation);

            if (settings.KeepScanrotation)
            {
                // With the sign of -1 this is scan rotation minus autorotation; for example 10°
                // scan rotation and 3° autorotation give 10 + (-1)·3 = 7°, and the finder then
                // receives -7°.
                correctionAngleDeg = originalScanrotationDeg + LocalSettings.SignForApplyingAutorotation * autoRotationOffsetDeg;
                Logger.Log(Severity.Info, "CorrectionAngleDEG = {0:0.00} [deg]", correctionAngleDeg);
                Logger.Log(Severity.Info, "ScanRotation will not be changed!");
            }
            else
            {
                // Zero is correct here because the scan itself is rotated to
                // -autoRotationOffsetDeg below, so no further angle correction is needed in the
                // spectra.
                correctionAngleDeg = 0;
                Logger.Log(Severity.Info, "ScanRotation will be changed to value of Autorotation!");
            }

            try
            {
                // Works on a clone so originalScanSettings stays untouched for the restore in the
                // finally block.
                var scanSettings = (ScanSettings) originalScanSettings.Clone();
                scanSettings.DwellTime = new Time(settings.DwellTime);
                scanSettings.NumberOfFrames = settings.FrameCount;
                // Frame averaging is switched on for any frame count other than 1; a single frame
                // is taken unfiltered.
                scanSettings.Filter = scanSettings.NumberOfFrames != 1 ? FilterType.Frm_Avg : FilterType.None;
                scanSettings.LineIntegration = settings.LineIntegration;
                scanSettings.ColorDepth = settings.Resolution.BitDepth;
                scanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);

                /// setting cannot be smaller than 100px
                ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(settings.Resolution, settings.ReducedAreaLocation, "StigmatorOngEtAl", 100);

                // The reduced area is applied only after it has been checked and fixed, so the
                // scan and acquisitionRectangle both use the corrected area.
                scanSettings.ReducedArea = settings.ReducedAreaLocation.ToWindowsRect();

                ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(scanSettings);
                // Converted to pixels against settings.Resolution; GetImage crops every image to
                // this rectangle.
                acquisitionRectangle = settings.ReducedAreaLocation.GetReducedAreaLocationInPixels(settings.Resolution);

                // Only logs a warning and continues; the Fourier analysis is then run on a
                // non-square image.
                if (acquisitionRectangle.Width != acquisitionRectangle.Height)
                {
                    Logger.Log(Severity.Warning, "!!StigmatorOngEtAl - Acquisition area has to be square, now it is {0}x{1}\r\nPlease, modify the area.", acquisitionRectangle.Width, acquisitionRectangle.Height);
                }

                // rotate the scan if requested
                if (!settings.KeepScanrotation)
                {
                    // The scan rotation is set to the negative autorotation so that the image axes
                    // line up with the stigmator axes; correctionAngleDeg stays 0 for this case.
                    AcquisitionHelper.TrySetScanRotation(-autoRotationOffsetDeg, settings.BeamType);
                }

                // start scan
                ImageDataSource(settings.BeamType, DisplayIndex).StartAcquiring();
                Thread.Sleep(1000);  // allow the beam to stabilize

                // The working distance is handled as a plain double throughout the algorithm and
                // converted back to Length when set.
                var result = FindIdealStigmator(oldStigmator, (double)oldWd);
                // Only Unreliable rolls WD and stigmator back; Ok keeps the corrected values, and
                // the sleep below runs in both cases before returning.
                if (result == AutoFunctionResult.Unreliable)
                {
                    RestoreOriginalSettings(oldWd, oldStigmator);
                }
                Thread.Sleep(1000);
                return result;
            }
            catch (AbortException)
            {
                // An abort raised by any AbortIfRequested call lands here, so an abort in
                // mid-iteration also puts the original WD and stigmator back.
                RestoreOriginalSettings(oldWd, oldStigmator);
                return AutoFunctionResult.Abort;
            }
            catch (Exception exception)
            {
                // should not be here
                RestoreOriginalSettings(oldWd, oldStigmator);
                Logger.LogException(exception, "exiting with exception");  // zapíše sa to do logu
                // Rethrown after the restore so the caller still sees the failure; the finally
                // block runs as well.
                throw;
            }
            finally
            {
                // stop scanning
                ImageDataSource(settings.BeamType, DisplayIndex).StopAcquiring();

                // Scan rotation is written back only when this run changed it, which keeps a
                // user-chosen rotation untouched with KeepScanrotation.
                if (!settings.KeepScanrotation)
                {
                    AcquisitionHelper.TrySetScanRotation(originalScanrotationDeg, settings.BeamType);
                }

                // restore the reduced area and scan speed
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(
                    ImageDataSource(settings.BeamType, DisplayIndex), originalScanSettings);

                // restore the original settings
                ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(originalScanSettingsFullFov);
                // Line integration is restored last, after both scan-setting snapshots, so those
                // snapshots cannot overwrite the saved value.
                Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = oldLineIntegration;
            }
        }

        protected override String GetAffectedParameterNamesAndValues()
        {
            // Reports the stigmator target but the actual working distance, which is how the two
            // are read here.
            return String.Format("beam {0}:", settings.BeamType)
                + String.Format(" Stigmator = {0}", Beam.Stigmator.TargetValue)
                + String.Format(", WD = {0}", Beam.WorkingDistance.ActualValue);
        }

        protected override object ResultData()
        {
            return resultData;
        }

        private static void FixSettingsForSimulation()
        {
            // When no simulator process is found, the defaults of 25 iterations and 50 ms are
            // kept.
            if (Process.GetProcessesByName(ImageSimulatorProcessName).Length == 0)
            {
                // probably not a simulator - keep there the original ones
                return;
            }
            // These are static fields, so the reduced iteration count and the longer wait stay in
            // effect for later runs in the same process.
            LocalSettings.maxStigIterations = 10;     // number of stigmator correction based upon the measurement
            LocalSettings.wdStabilizationTimeMs = 2000;      // time that must pass until new WD value is active
        }

        /// Fourier-based Auto Stigmation (plus Auto Focus) algorithm
        /// WORKING VERSION with two distinct working distance settings
        private AutoFunctionResult FindIdealStigmator(DoublePair originalStig, double originalWd)
        {
            // Must run before wdStep and the loop, because both maxStigIterations and the wait
            // used by SetWorkingDistance are read from these statics.
            FixSettingsForSimulation();

            //---------------------- INITIAL SETTINGS OF THE ALGORITHM ------------------------------------

            double wdStep = (double)(Beam.WorkingDistance.Sensitivity / 1920d * LocalSettings.WdOffsetPx);
            // Both WD steps scale with the WD sensitivity S: the probing offset is S·330/1920 ≈
            // 0.172·S, and the correction unit is S·7/1920 ≈ 0.0036·S.
            double correctionWdStep = (double)(Beam.WorkingDistance.Sensitivity / 1920d * LocalSettings.WdBasicCorrectionStepPx);
            Logger.Log("Using WD step {0}, correction WD step {1}", wdStep.DistanceToString(), correctionWdStep.DistanceToString());

            DoublePair stigSens = new DoublePair((double)Beam.Stigmator.Sensitivity.X, (double)Beam.Stigmator.Sensitivity.Y);
            // The stigmator base step per axis is sensitivity·14/1920, so a sensitivity of 1920
            // units gives a step of 14 units on that axis.
            DoublePair stigCorrectionStep = new DoublePair(stigSens.X / 1920d * LocalSettings.StigBasicCorrectionStepPx,
                            stigSens.Y / 1920d * LocalSettings.StigBasicCorrectionStepPx);
            Logger.Log("Using stig. step {0}", stigCorrectionStep);

            // The history keeps the measured characteristics and decides termination, WD
            // correction and per-axis stigmator correction from them, with the averaged threshold,
            // averaging count and individual threshold given here.
            FftCharacteristicsHistory history = new FftCharacteristicsHistory(
                                    LocalSettings.AveragedAstigThreshold,
                                    LocalSettings.NumOfResultsToAverage,    // check 3 latest FFT characteristics
                                    LocalSettings.IndividualAstigThreshold,
                                    true);

            // --------------------- MAIN ALGORITHM  ------------------------------------------------------

            double curWd = originalWd;
            // Copies are made so the loop can change curStig and the adaptive step without
            // touching originalStig or the base step.
            DoublePair curStig = new DoublePair(originalStig);
            DoublePair prevStigStep = new DoublePair(stigCorrectionStep);
            // Starts at zero, so on the first corrected iteration neither the grow nor the halve
            // branch fires and the base step is used unchanged.
            DoublePair prevDeltaStig = new DoublePair();

            for (iteration = 0; ;)
            {
                // Incremented before the limit check; when the limit is exceeded it is decremented
                // again, so iteration ends as maxStigIterations and not one higher.
                iteration++;

                if (iteration > LocalSettings.maxStigIterations)
                {
                    iteration--;
                    break;
                }

                // Progress runs from 1/max up to 1.0, for example 0.04, 0.08 … with 25 iterations.
                Progress = (double)iteration / LocalSettings.maxStigIterations;

                if (iteration == 1)
                {
                    // Taken at the original WD and stigmator, before the first measurement moves
                    // the working distance.
                    imageAtTheBeginning = GetImage(true);
                    Logger.LogObject(imageAtTheBeginning, "xBegin");

                    var imageQualityEvaluation = EvaluateImageQuality(imageAtTheBeginning);

                    Logger.Log(Severity.Info, "Quality on Start:");
                    Logger.Log(Severity.Info, "{0}", imageQualityEvaluation.MakeInfo());
                }

                var characteristics = GetStigmationAndFocusInformation(iteration, curWd, wdStep);
                // The over- and under-focus images are taken at curWd ± wdStep, so each
                // working-distance correction is measured in the next iteration.
                history.Add(characteristics);

                // Termination is checked before any correction, so the measurement that ends the
                // loop applies nothing.
                if (history.ShouldTerminate())
                    break;

                AbortIfRequested();

                Logger.Log("Iteration: {0}, {1}", iteration, history.LastItemLogMessage);

                if (history.ShouldCorrectWd())
                {
                    // The correction is proportional to the focus measure R: for example R = 0.2
                    // moves WD by 2·correctionWdStep, and a negative R lowers it.
                    var correctionWd = correctionWdStep * history.LastCharacteristics.R * 10;
                    curWd += correctionWd;
                    Logger.Log("Correcting working distance for {0} to {1}", correctionWd.DistanceToString(), curWd.DistanceToString());
                }

                var stigDelta = new DoublePair();

                bool bCorrectX, bCorrectY;
                // Each axis gets its own decision, so one axis may keep being corrected while the
                // other is left alone.
                history.ShouldChangeStigmation(out bCorrectX, out bCorrectY);
                if (bCorrectX)
                {
                    // Same sign of the previous delta and the new Ax means the last move did not
                    // overshoot, so the step grows by one base step; for example 0.5 becomes 1.0.
                    if ((prevDeltaStig.X * history.LastCharacteristics.Ax) > 0)
                        prevStigStep.X += stigCorrectionStep.X;

                    // Opposite signs mean the last move overshot, so the step is halved, for
                    // example 1.0 to 0.5; a zero product changes nothing.
                    if ((prevDeltaStig.X * history.LastCharacteristics.Ax) < 0)
                        prevStigStep.X /= 2;
                }
                else
                {
                    // An axis that no longer needs correcting after a move has its step halved, so
                    // a later correction on it starts more gently.
                    if (prevDeltaStig.X != 0)
                        prevStigStep.X /= 2;
                }

                if (bCorrectY)
                {
                    if ((prevDeltaStig.Y * history.LastCharacteristics.Ay) > 0)
                        prevStigStep.Y += stigCorrectionStep.Y;

                    if ((prevDeltaStig.Y * history.LastCharacteristics.Ay) < 0)
                        prevStigStep.Y /= 2;
                }
                else
                {
                    if (prevDeltaStig.Y != 0)
                        prevStigStep.Y /= 2;
                }

                if (bCorrectX)
                {
                    // The delta is the adaptive step times Ax, so its size follows the measured
                    // astigmatism and its sign the direction; for example step 0.5 with Ax = -2
                    // gives -1.0.
                    stigDelta.X = prevStigStep.X * history.LastCharacteristics.Ax;
                }
                if (bCorrectY)
                {
                    stigDelta.Y = prevStigStep.Y * history.LastCharacteristics.Ay;
                }

                Logger.Log("StigDelta is {0}", stigDelta);
                curStig.X += stigDelta.X;
                curStig.Y += stigDelta.Y;
                // An axis that was not corrected stores 0 here, so on its next correction the step
                // is neither grown nor halved.
                prevDeltaStig = new DoublePair(stigDelta);

                // Limits are applied only to the value sent to the beam; failures there are logged
                // and the loop goes on with curStig as computed.
                SetStigmatorWithRespectToLogLimits(curStig);
            }

            Logger.Log("Final statistics: {0}", history.LastItemLogMessage);

            // Needed because each measurement returns the beam to the base WD it was called with,
            // so the last WD correction has not yet been applied.
            SetWorkingDistance(curWd);    // it does not return until final working distance is stabilized

            imageAtTheEnd = GetImage(true);
            Logger.LogObject(imageAtTheEnd, "xEnd");

            // The verdict depends only on the sharpness comparison, not on whether the loop ended
            // by the history or by the iteration limit.
            AutoFunctionResult result = EvaluateResultComparingImageQuality(imageAtTheBeginning, imageAtTheEnd);

            Progress = 1;
            return result;
        }

        private void SetWorkingDistance(double wd)
        {
            // For the electron beam the working distance is stable when this returns only after
            // wdStabilizationTimeMs, which both the probing images and the final set depend on.
            var wdQuantity = new Length(wd);
            // Beams other than the ion beam set the value without degauss and wait a fixed time;
            // the ion beam assigns TargetValue without an added wait here.
            if (settings.BeamType != BeamType.Ion)
            {
                Beam.WorkingDistance.TargetValueNoDegauss = wdQuantity;
                // we completely transit to the new working distance here.
                Thread.Sleep(LocalSettings.wdStabilizationTimeMs);
            }
            else
            {
                Beam.WorkingDistance.TargetValue = wdQuantity;
            }
        }

        private void RestoreOriginalSettings(Length oldWd, DoublePair oldStigmator)
        {
            Logger.Log("Restoring Original values of WD and Stigmator...");

            // The WD is restored before the stigmator, and the stigmator is set directly without
            // the limit clamping used during the loop.
            SetWorkingDistance((double)oldWd);
            Beam.Stigmator.TargetValue = oldStigmator.ToCommonPoint<Voltage>();
        }

        private AutoFunctionResult DoSimpleDiagnosticMeasurement(double originalWd, double wdOffset)
        {
            // A single measurement at the given WD ± offset; iteration 0 gives the log prefix
            // "00_" for its images.
            var characteristics = GetStigmationAndFocusInformation(0, originalWd, wdOffset);

            Logger.Log("Threshold: {0}", characteristics.Threshold);
            Logger.Log("DeltaR12: {0:0.000000}, DeltaR34: {1:0.000000}, DeltaS12: {2:0.000000}, DeltaS34: {3:0.000000}",
                characteristics.DeltaR12, characteristics.DeltaR34, characteristics.DeltaS12, characteristics.DeltaS34);
            Logger.Log("Ax: {0:0.000000}, Ay: {1:0.000000}, R: {2:0.000000}",
                        characteristics.Ax, characteristics.Ay, characteristics.R);

            Logger.Log("When there are no astigmatism and defocus, both abs(Ax) and abs(Ay) should be < 1 and abs(R) should be < 0.1");

            Logger.Log("When axes and their polarity is set correctly, Ax < 0 indicates that to get correct x stigmation, stigmator x should be lowered");
            Logger.Log("When axes and their polarity is set correctly, Ax > 0 indicates that to get correct x stigmation, stigmator x should be increased");
            Logger.Log("Similar for Ay");

            Logger.Log("Value of R < 0 indicates that correct focus lies in the lower WD");
            Logger.Log("Value of R > 0 indicates that correct focus lies in the higher WD");
            return AutoFunctionResult.Ok;
        }

        private AutoFunctionResult DoScanRotDiagnosticMeasurement(double originalWd, double wdOffset)
        {
            const double from = 0;
            const double step = 1;
            // Measures at 360 nominal angles from 0° to 359° in 1° steps; the scan rotation is
            // left at 359° when the loop ends.
            for (int iSRot = 0; iSRot < 360; iSRot++)
            {
                AbortIfRequested();
                double nominalAngleDeg = from + iSRot * step;
                // Converted to radians because the Angle is built with AngleUnit.Rad; for example
                // 90° becomes about 1.5708.
                double nominalAngleRad = nominalAngleDeg * Math.PI / 180;

                Beam.ScanRotation.TargetValue = new Angle(nominalAngleRad, AngleUnit.Rad);

                var characteristics = GetStigmationAndFocusInformation(0, originalWd, wdOffset);

                Logger.Log("ScanRot: {0}, Th: {1}, Ax: {2:0.000000}, Ay: {3:0.000000}, R: {4:0.000000}",
                    nominalAngleDeg, characteristics.Threshold,
                    characteristics.Ax, characteristics.Ay, characteristics.R);
            }

            return AutoFunctionResult.Ok;
        }

        /// <summary>
        /// Binarises an 8-bit image: with threshold 90, a pixel of 90 becomes 0 and a pixel of 91
        /// becomes 255.
        /// </summary>
        static unsafe RawImage ThresholdImage(RawImage srcImage, byte threshold)
        {
            int imgByteWidth = srcImage.Descriptor.Width;
            int imgHeight = srcImage.Descriptor.Height;

            RawImage outputImage = new RawImage(srcImage.Descriptor, RawImage.Access.Write);

            using (var inputAccessor = srcImage.GetReadAccess<byte>())
            using (var outputAccessor = outputImage.GetWriteAccess<byte>())
            {
                byte* inPtr = (byte*)inputAccessor.Ptr(0);
                byte* outPtr = (byte*)outputAccessor.Ptr(0);

                for (int y = 0; y < imgHeight; y++)
                {
                    for (int x = 0; x < imgByteWidth; x++)
                    {
                        outPtr[x] = (byte)(inPtr[x] > threshold ? 255 : 0);
                    }
                    // Rows are advanced by Width bytes, so the buffer is treated as one byte per
                    // pixel with no row padding.
                    inPtr += imgByteWidth;
                    outPtr += imgByteWidth;
                }
            }
            return outputImage;
        }

        private ThresholdedFftCharacteristics GetStigmationAndFocusInformation(int iteration, double baseWd, double wdOffset)
        {
            // The two-digit prefix, for example "03_" for iteration 3, groups the logged images of
            // one measurement.
            var logstep = $"{iteration:00}_";

            // Order matters: over-focus, under-focus, then back to baseWd, so the caller always
            // resumes at the base working distance; each SetWorkingDistance for the electron
            // beam blocks for wdStabilizationTimeMs before the next image.
            SetWorkingDistance(baseWd + wdOffset);
            AdornedImage imgOverFocus = GetImage(true); // vrátime obraz
            Logger.LogObject(imgOverFocus, logstep + "1of");
            RawImage img1 = imgOverFocus.Image;

            SetWorkingDistance(baseWd - wdOffset);
            AdornedImage imgUnderFocus = GetImage(true);  // vrátime obraz
            Logger.LogObject(imgUnderFocus, logstep + "1uf");
            RawImage img2 = imgUnderFocus.Image;

            SetWorkingDistance(baseWd);

            // Both spectra are taken as log(1+|F|) with a Hann window and scaled, so they can be
            // compared pixel for pixel at one threshold.
            var fftOverFocus = FourierHelper.FftLogPlus1ScaledWithHannWindow(img1);
            Logger.LogObject(fftOverFocus, logstep + "2of_fft");

            var fftUnderFocus = FourierHelper.FftLogPlus1ScaledWithHannWindow(img2);
            Logger.LogObject(fftUnderFocus, logstep + "2uf_fft");

            RawImage fftOverFocusResult = fftOverFocus;
            RawImage fftUnderFocusResult = fftUnderFocus;

            // The threshold is first searched between 90 and 255; the negated correctionAngleDeg
            // aligns the spectrum axes with the stigmator axes.
            var characteristics = BestFftThresholdFinder.GetCharacteristicsOfBestThreshold(
                                                                LocalSettings.InitialFourierThreshold,
                                                                255,                                    // nastavím 255
                                                                true,
                                                                false,
                                                                false,
                                                                fftOverFocusResult,
                                                                fftUnderFocusResult,
                                                                -correctionAngleDeg);

            if (characteristics == null)
            {
                Logger.Log(Severity.Warning, "Fourier threshold not found for the given initial threshold {0}, trying lower values, result may be unreliable.",
                                            LocalSettings.InitialFourierThreshold);

                // The fallback searches down from 1 to the initial threshold; if this also returns
                // null, the exception is caught in StartInternal, which restores the original WD
                // and stigmator.
                characteristics = BestFftThresholdFinder.GetCharacteristicsOfBestThreshold(
                                                    1,
                                                    LocalSettings.InitialFourierThreshold,
                                                    true,
                                                    false,
                                                    false,
                                                    fftOverFocusResult,
                                                    fftUnderFocusResult,
                                                    -correctionAngleDeg);
                if (characteristics == null)
                {
                    throw new InvalidOperationException("Unable to get the best threshold of Fourier transform images.");
                }
            }

            Logger.Log("best astigmatic info:  threshold>={0}, Ax={1:0.000}, Ay={2:0.000}",
                                characteristics.Threshold, characteristics.Ax, characteristics.Ay);

            return characteristics;
        }

        /// <summary>
        /// Removes what both spectra share: each pixel loses the smaller of the two values, for
        /// example 120 and 80 become 40 and 0, so only the differences stay.
        /// </summary>
        unsafe void RemoveCommonPartOfImages(
                    RawImage fftOverFocus,
                    RawImage fftUnderFocus,
                    out RawImage fftOverFocusResult,
                    out RawImage fftUnderFocusResult)
        {
            int width = fftOverFocus.Descriptor.Width;
            int height = fftOverFocus.Descriptor.Height;

            // The outputs are new 8-bit luminance images of the over-focus size, and the
            // under-focus input is read with the same width and height.
            fftOverFocusResult = new RawImage(width, height, RawImage.Encoding.L, 8, RawImage.Access.Write);
            fftUnderFocusResult = new RawImage(width, height, RawImage.Encoding.L, 8, RawImage.Access.Write);

            using (var inputAccessor1 = fftOverFocus.GetReadAccess<byte>())
            using (var inputAccessor2 = fftUnderFocus.GetReadAccess<byte>())
            using (var outputAccessor1 = fftOverFocusResult.GetWriteAccess<byte>())
            using (var outputAccessor2 = fftUnderFocusResult.GetWriteAccess<byte>())
            {
                byte* inPtr1 = (byte*)inputAccessor1.Ptr(0);
                byte* inPtr2 = (byte*)inputAccessor2.Ptr(0);
                byte* outPtr1 = (byte*)outputAccessor1.Ptr(0);
                byte* outPtr2 = (byte*)outputAccessor2.Ptr(0);

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        var common = Math.Min(inPtr1[x], inPtr2[x]);
                        outPtr1[x] = (byte)(inPtr1[x] - common);
                        outPtr2[x] = (byte)(inPtr2[x] - common);
                    }
                    inPtr1 += width;
                    inPtr2 += width;

                    outPtr1 += width;
                    outPtr2 += width;
                }
            }
        }

        private void SetStigmatorWithRespectToLogLimits(DoublePair stig)
        {
            var logLimits = Beam.Stigmator.LogicalLimits;
            // Values past a limit are set to 0.999 times that limit, for example a request of 12
            // with Max 10 gives 9.99 and a request of -12 with Min -10 gives -9.99.
            if (stig.X > (double)logLimits.Max.X)
            {
                stig.X = (double)(logLimits.Max.X * 0.999);
                Logger.Log(Severity.Warning, "algorithm requested to set stigmator value beyond limits, lowering X to limits.");
            }

            if (stig.Y > (double)logLimits.Max.Y)
            {
                stig.Y = (double)(logLimits.Max.Y * 0.999);
                Logger.Log(Severity.Warning, "algorithm requested to set stigmator value beyond limits, lowering Y to limits.");
            }

            if (stig.X < (double)logLimits.Min.X)
            {
                stig.X = (double)(logLimits.Min.X * 0.999);
                Logger.Log(Severity.Warning, "algorithm requested to set stigmator value beyond limits, raising X to limits.");
            }

            if (stig.Y < (double)logLimits.Min.Y)
            {
                stig.Y = (double)(logLimits.Min.Y * 0.999);
                Logger.Log(Severity.Warning, "algorithm requested to set stigmator value beyond limits, raising Y to limits.");
            }

            try
            {
                // A failed write is logged but not rethrown, so one rejected value does not stop
                // the loop.
                Beam.Stigmator.TargetValue = new Point<Voltage>(new Voltage(stig.X), new Voltage(stig.Y));
            }
            catch (Exception exception)
            {
                Logger.LogException(exception, "Failed to set stigmator value {0}", stig);
            }

        }

        AdornedImage GetImage(bool getNewFrame)
        {
            // Abort checks on both sides of the acquisition let a cancel requested during a long
            // grab take effect before the image is used.
            AbortIfRequested();

            if (getNewFrame)
            {
                // Restarting the scan makes the image come from a scan begun after the latest WD
                // or stigmator change, not from a frame started earlier.
                Beam.Scanning.RestartScan();
            }

            // create new job
            var result = AcquisitionHelper.GetImagePart(settings.BeamType, acquisitionRectangle, DisplayIndex, 
                settings.FrameCount, 10, 8, GetImageValidation.Check_Auto_And_Frame_Averaging);

            AbortIfRequested();

            return result;
        }

        AutoFunctionResult EvaluateResultComparingImageQuality(AdornedImage img1, AdornedImage img2)
        {
            Logger.Log(Severity.Info, "Evaluating Result");

            var img1Evaluation = EvaluateImageQuality(img1);
            var img2Evaluation = EvaluateImageQuality(img2);

            // The result record is filled before the verdict, so Ok and Unreliable runs both
            // report their sharpness and iteration count.
            resultData.Starting_sharpness = img1Evaluation.sharpnessData;
            resultData.Starting_sharpnessX = img1Evaluation.sharpnessX;
            resultData.Starting_sharpnessY = img1Evaluation.sharpnessY;

            resultData.Ending_sharpness = img2Evaluation.sharpnessData;
            resultData.Ending_sharpnessX = img2Evaluation.sharpnessX;
            resultData.Ending_sharpnessY = img2Evaluation.sharpnessY;
            resultData.NumberOfIterationPerformed = iteration;
            resultData.MaxNumberOfIterationPerformed = LocalSettings.maxStigIterations;

            Logger.Log(Severity.Info, "Quality on Start:");
            Logger.Log(Severity.Info, "{0}", img1Evaluation.MakeInfo());
            Logger.Log(Severity.Info, "Quality on End:");
            Logger.Log(Severity.Info, "{0}", img2Evaluation.MakeInfo());

            // Strictly greater is required: equal sharpness counts as Unreliable, which makes
            // StartInternal restore the original WD and stigmator.
            if (img2Evaluation.sharpnessData > img1Evaluation.sharpnessData)
            {
                Logger.Log(Severity.Info, "image from end has BETTER sharpness.");
                return AutoFunctionResult.Ok;
            }
            else
            {
                Logger.Log(Severity.Warning, "image from end has WORSE sharpness.");
                return AutoFunctionResult.Unreliable;
            }
        }

        /// <summary>
        /// Holds the three sharpness values; a new instance has all of them 0, which is what a null
        /// image or a failed evaluation returns.
        /// </summary>
        class ImageQualityRecord
        {
            public double sharpnessData;
            public double sharpnessX;
            public double sharpnessY;

            public string MakeInfo()
            {
                string eol = Environment.NewLine;

                string result = "";
                result += String.Format("sharpnessData: {0}", sharpnessData) + eol;
                result += String.Format("sharpnessX: {0}", sharpnessX) + eol;
                result += String.Format("sharpnessY: {0}", sharpnessY) + eol;

                return result;
            }
        }

        static ImageQualityRecord EvaluateImageQuality(AdornedImage image)
        {
            if (image == null)
            {
                // An all-zero record means a missing start image loses to any end image with
                // positive sharpness.
                return new ImageQualityRecord();
            }
            const int HalfWindowSizeInPixels = 1;
            const double SigmaS = 30;
            const double SigmaR = 1;

            const double OutOfFocusProportion = 0.3;   // out of focus images are less contrast
            const double InFocusProportion = 0.7;      // more out focus images may have some infocus misschoots

            ImageQualityRecord result = new ImageQualityRecord();

            try
            {
                // The image is smoothed with a bilateral filter first so that noise adds less to
                // the gradient-based sharpness.
                AdornedImage bilateralFiltered = Noising.Bilateral(image, null, HalfWindowSizeInPixels, SigmaS, SigmaR, OutOfFocusProportion, InFocusProportion);
                // The absolute values are stored, so the comparison in
                // EvaluateResultComparingImageQuality is never affected by the sign the criteria
                // return.
                result.sharpnessData = Math.Abs(ImageQuality.SharpnessCriteria(bilateralFiltered, ImageQuality.SharpnessCriteriaType.L1NormXY));
                result.sharpnessX = Math.Abs(ImageQuality.SharpnessCriteria(bilateralFiltered, ImageQuality.SharpnessCriteriaType.L1NormHorizontal));
                result.sharpnessY = Math.Abs(ImageQuality.SharpnessCriteria(bilateralFiltered, ImageQuality.SharpnessCriteriaType.L1NormVertical));
            }
            catch (Exception exception)
            {
                // The record is still returned; values not yet computed stay 0, which can turn the
                // final comparison into Unreliable.
                Logger.LogException(exception, "Failed evaluation of image quality.");
            }

            return result;
        }
    }
}

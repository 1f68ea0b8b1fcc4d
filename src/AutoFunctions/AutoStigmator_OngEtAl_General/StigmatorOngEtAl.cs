/*
 * Runs an iterative stigmator correction for one microscope beam. It works by comparing Fourier
 * spectra of images taken slightly over and under focus. StartInternal checks the settings and
 * backs up the working distance, stigmator, line integration and both scan settings. It then
 * applies the acquisition settings and, when requested, a custom scan rotation, and hands over to
 * FindIdealStigmator. That loop calls GetStigmationAndFocusInformation to get the Ax, Ay and R
 * characteristics of the thresholded spectra. It then moves the stigmator, and optionally the
 * working distance, by adaptively scaled steps. Sharpness before and after decides between Ok and
 * Unreliable, and the finally block in StartInternal restores the scan state on every exit.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Threading;
using System.Windows;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.LocalSettings;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure;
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
using Fei.ImageProcessing.RawImageImplementation;
using OpenCvSharp;
using Angle = Fei.Common.Quantities.Angle;
using Point = System.Windows.Point;

// ReSharper disable LocalizableElement

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General
{
    /// <summary>
    /// The per-run settings come from the base class and are replaced by ResetSettings. The
    /// column-specific localSettings supplied to the constructor are kept for the object's
    /// lifetime.
    /// </summary>
    internal class StigmatorOngEtAl : AutoFunction<AutoStigmatorSettings>
    {
        private static class DebugSettings
        {
            // Quick and light function for easier debugging of my settings, does nothing extra.
            public const bool DoSimpleDiagnosticMeasurement = false;

            // Quick and light function for problem diagnosis for which you need much more data.
            public const bool DoScanRotDiagnosticMeasurement = false;

            public const bool LogStigmationStepsToCsv = false;

            /// <summary>
            /// The path is built under the common application data folder from fixed folder names
            /// and the library namespace name.
            /// </summary>
            public static readonly string csvDebugFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Brimerel Scientific Microscope",
                nameof(AutoFunctionLibrarySem),
                "AutoStigmator_OngEtAl_General_stigCorrections.xls");
        }

        /// <summary>
        /// Produced by DetectElectronColumnType from the final lens name. Only ElStar changes
        /// behaviour here: it enables the fallback calculation of the autorotation offset.
        /// </summary>
        internal enum ElectronColumn
        {
            Default = 0,
            NiCol = 1,
            ElStar = 2,
        }

        /// <summary>
        /// Supplies the axis swap flag, the X and Y polarity flags and the sign applied to the
        /// autorotation offset. These are passed unchanged into every Fourier threshold search.
        /// </summary>
        private readonly AutoStigmatorLocalSettings localSettings;

        /// <summary>
        /// Pixel rectangle of the reduced area, assigned in StartInternal before any image is
        /// taken. Live acquisition cuts this part out of the frame, so it keeps its default value
        /// until a run has started.
        /// </summary>
        private Rectangle acquisitionRectangle;

        public StigmatorOngEtAl(AutoStigmatorLocalSettings columnSettings)
        {
            this.localSettings = columnSettings;

            // ResetSettings is sealed, so this constructor call cannot reach an override in a
            // derived class that is not yet initialised.
            ResetSettings();
        }

        /// <summary>
        /// Filled only by EvaluateResult. If FindIdealStigmator returns early with Error, the
        /// fields keep whatever they held before.
        /// </summary>
        private readonly StigmatorOngEtAlResult resultData = new StigmatorOngEtAlResult();

        /// <summary>
        /// Original scanrotation.
        /// </summary>
        private double originalScanrotationDeg;

        /// <summary>
        /// CorrectionAngle.
        /// </summary>
        private double correctionAngleDeg;

        /// <summary>
        /// Holds the number of loop passes actually started. The decrement in the loop keeps it at
        /// most MaxStigIterations, and it is copied into the result data.
        /// </summary>
        private int iteration;

        /// <summary>
        /// The images taken before and after the loop are kept in fields. They are used only for
        /// the sharpness comparison and optional logging.
        /// </summary>
        private AdornedImage imageAtTheBeginning;
        private AdornedImage imageAtTheEnd;

        /// <summary>
        /// Looked up again on every access from the current settings' BeamType, so a settings swap
        /// during a run would redirect it.
        /// </summary>
        protected IBeam Beam => Microscope.Beams[this.settings.BeamType];

        public sealed override void ResetSettings() { this.Settings = new AutoStigmatorSettings(); }

        /// <summary>
        /// Run of the algorithm.
        /// </summary>
        /// <returns>TRUE if SUCCESS, else FALSE.</returns>
        protected override AutoFunctionResult StartInternal()
        {
            // Live acquisition cannot deliver a big snapshot frame, so this combination is
            // rejected before any hardware state is touched.
            if (AcquisitionHelper.IsBigSnapshot(this.settings.Resolution) && this.settings.AcquisitionMode == AcquisitionMode.Live)
            {
                throw new AflException(
                    $"A big snapshot resolution ({this.settings.Resolution.Width}x{this.settings.Resolution.Height})" +
                    " cannot be combined with Live acquisition mode.");
            }

            // The thresholding and spectrum subtraction below work on 8-bit grey values with 255
            // as maximum. Other depths are refused before any backup is taken.
            if (this.settings.Resolution.BitDepth != 8)
            {
                throw new AflException($"{nameof(AutoStigmator_OngEtAl_General)} cannot work with {this.settings.Resolution.BitDepth}bit images.");
            }

            // All backups are read before any change. The finally block of the try below restores
            // the scan settings and line integration from them, and TryRestoreOriginalSettings
            // restores the WD and stigmator.
            int lineIntegrationBackup = this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            Length oldWd = this.Beam.WorkingDistance.TargetValue;
            DoublePair oldStigmator = TypeConvertor.ToDoublePair(this.Beam.Stigmator.TargetValue);

            // Two scan settings are saved: the reduced-area ones, which are cloned and modified,
            // and the current ones. The finally block restores them in that order.
            ScanSettings scanSettingsBackup = this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ReadReducedAreaScanSettings();
            ScanSettings scanSettingsOrig = this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ReadCurrentScanSettings();

            // The validity flag is discarded, so an unreadable scan rotation is simply used as
            // returned.
            this.originalScanrotationDeg = AcquisitionHelper.TryGetScanRotationDegrees(
                this.settings.BeamType,
                out _);

            double autorotationOffsetDeg = TryGetAutoRotationOffsetDegrees(this.settings.BeamType);

            Logger.Log(Severity.Info, $"Scanrotation = {this.originalScanrotationDeg:0.00} [deg]");
            Logger.Log(Severity.Info, $"Autorotation offset = {autorotationOffsetDeg:0.00} [deg]");
            Logger.Log(Severity.Info, $"KeepScanrotation = {this.settings.KeepScanrotation}");
            Logger.Log(Severity.Info, $"SignForApplyingAutorotation = {this.localSettings.SignForApplyingAutorotation}");

            if (this.settings.KeepScanrotation)
            {
                // Example: a scan rotation of 10°, an offset of 5° and a sign of -1 give 10 +
                // 5·(-1) = 5°. This angle is later passed negated, as -5°, to every Fourier
                // threshold search.
                this.correctionAngleDeg = this.originalScanrotationDeg + (autorotationOffsetDeg * this.localSettings.SignForApplyingAutorotation);
                Logger.Log(Severity.Info, $"Correction angle = {this.correctionAngleDeg:0.00} [deg].");
                Logger.Log(Severity.Info, $"ScanRotation will not be changed.");
            }
            else
            {
                // With KeepScanrotation off, the scan rotation is set to minus the autorotation
                // offset in the try block below. The spectra are then already aligned and need no extra
                // angle.
                this.correctionAngleDeg = 0;
                Logger.Log(Severity.Info, $"ScanRotation will be changed to value of Autorotation offset!");
            }

            // Everything that changes the instrument runs inside this try, so the finally block
            // can undo the scan changes whatever happens.
            try
            {
                // Changing acquisition mode according to settings
                ScanSettings scanSettingsNew = (ScanSettings)scanSettingsBackup.Clone();
                // The dwell time, frame count, filter, line integration, depth and resolution are
                // all taken from the settings. Only the reduced-area scan settings are changed.
                scanSettingsNew.DwellTime = new Time(this.settings.DwellTime);
                scanSettingsNew.NumberOfFrames = this.settings.FrameCount;
                // Averaging is switched on whenever more than one frame is requested. A single
                // frame uses no filter.
                if (scanSettingsNew.NumberOfFrames != 1)
                {
                    scanSettingsNew.Filter = FilterType.Averaging;
                }
                else
                {
                    scanSettingsNew.Filter = FilterType.None;
                }

                scanSettingsNew.LineIntegration = this.settings.LineIntegration;
                scanSettingsNew.ColorDepth = this.settings.Resolution.BitDepth;
                scanSettingsNew.ScanResolution = new ScanResolution(this.settings.Resolution.Width, this.settings.Resolution.Height);
                // Runs before ReducedAreaLocation is read on the next lines, so anything it
                // changes is what goes into the scan settings and the pixel rectangle.
                ReducedAreaLimitter.CheckAndFixSquareReducedAreaAndMinimalSize(
                    this.settings.Resolution,
                    this.settings.ReducedAreaLocation,
                    nameof(StigmatorOngEtAl),
                    100);
                scanSettingsNew.ReducedArea = this.settings.ReducedAreaLocation.ToWindowsRect();
                this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ApplyCurrentScanSettings(scanSettingsNew);

                this.acquisitionRectangle = this.settings.ReducedAreaLocation.GetReducedAreaLocationInPixels(this.settings.Resolution);
                // A non-square area is only logged as a warning and the run continues with it.
                if (this.acquisitionRectangle.Width != this.acquisitionRectangle.Height)
                {
                    Logger.Log(
                        Severity.Warning,
                        $"{nameof(StigmatorOngEtAl)} - Acquisition area has to be square, " +
                        $"now it is {this.acquisitionRectangle.Width}x{this.acquisitionRectangle.Height}" +
                        Environment.NewLine +
                        "Please, modify the area.");
                }

                // Apply custom scan rotation
                if (!this.settings.KeepScanrotation)
                {
                    // Setting the rotation to minus the offset is what lets correctionAngleDeg
                    // stay 0 in this branch. The original rotation is put back in the finally
                    // block.
                    AcquisitionHelper.TrySetScanRotation(
                        -autorotationOffsetDeg,
                        this.settings.BeamType);
                }

                // Acquire a long frame in advance here, so that it's already in the buffer when calling GetImagePart later, 
                // at least with getNewFrame = false.
                if (this.settings.AcquisitionMode == AcquisitionMode.Live)
                {
                    // Live mode keeps the scan running for the whole run. The finally block stops
                    // it on every exit path.
                    this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).StartAcquiring();
                }

                // A fixed one-second wait before the first acquisition; a second wait follows the
                // search.
                Thread.Sleep(1000);

                AutoFunctionResult autoFunctionResult =
                    this.FindIdealStigmator(oldStigmator, (double)oldWd);

                // Unreliable means the final image was not sharper, so the original WD and
                // stigmator are put back. If that restore fails, the result becomes Error. An Ok
                // result keeps the new values.
                if (autoFunctionResult == AutoFunctionResult.Unreliable)
                {
                    if (!this.TryRestoreOriginalSettings(oldWd, oldStigmator))
                    {
                        autoFunctionResult = AutoFunctionResult.Error;
                    }
                }

                Thread.Sleep(1000);

                return autoFunctionResult;
            }
            catch (AbortException)
            {
                // An abort still restores the WD and stigmator. The run reports Abort only if both
                // restores succeeded, otherwise Error.
                return this.TryRestoreOriginalSettings(oldWd, oldStigmator) ? AutoFunctionResult.Abort : AutoFunctionResult.Error;
            }
            catch (Exception exc)
            {
                // On any other failure the restore is attempted but its outcome is ignored,
                // because the result is Error either way.
                this.TryRestoreOriginalSettings(oldWd, oldStigmator);
                Logger.LogException(exc, "Exiting with exception");
                return AutoFunctionResult.Error;
            }
            finally
            {
                // These steps run after the return value has been chosen, on success, abort and
                // error alike.
                if (this.settings.AcquisitionMode == AcquisitionMode.Live)
                {
                    this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).StopAcquiring();
                }

                // Before Settings class was introduced, there had been no option to do the WD correction - it corresponded to this.Settings.DoWdCorrection == false 
                if (!this.Settings.DoWdCorrection)
                {
                    // Without WD correction the working distance is only moved for sampling, so it
                    // is set back to the value read at the start.
                    this.TrySetWorkingDistance((double)oldWd);
                }

                if (!this.settings.KeepScanrotation)
                {
                    // Undoes the custom rotation applied in the try block. With KeepScanrotation
                    // set, the rotation was never changed.
                    AcquisitionHelper.TrySetScanRotation(this.originalScanrotationDeg, this.settings.BeamType);
                }

                // The reduced-area settings are written first and the full current settings
                // second, which mirrors the order in which they were read.
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(
                    this.ImageDataSource(this.settings.BeamType, this.DisplayIndex),
                    scanSettingsBackup);
                this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ApplyCurrentScanSettings(scanSettingsOrig);

                // Line integration is restored directly on the beam as well, since the applied
                // scan settings also carried the configured value.
                this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = lineIntegrationBackup;
            }
        }

        /// <summary>
        /// Reports the stigmator target value but the WD actual value.
        /// </summary>
        protected override string GetAffectedParameterNamesAndValues() =>
            $"beam {this.settings.BeamType}:" +
            $" Stigmator = {this.Beam.Stigmator.TargetValue}" +
            $", WD = {this.Beam.WorkingDistance.ActualValue}";

        protected override object ResultData() => this.resultData;

        private AutoFunctionResult FindIdealStigmator(
            DoublePair originalStig,
            double originalWd)
        {
            // Called before any setting below is read, so step sizes and thresholds come from the
            // adjusted settings.
            this.Settings.FixSettingsForSimulation();

            // Example: a WD sensitivity of 1.92 mm gives 1.92e-3 / 1920 = 1e-6 m. With WdOffsetPx
            // = 5 that makes deltWd = 5e-6 m, and each measurement samples at WD ± 5 µm.
            double deltWd = (this.Beam.WorkingDistance.Sensitivity / 1920).GetValue(LengthUnit.Meter) * this.Settings.WdOffsetPx;

            // Irrelevant for cases This.Settings.DoWdCorrection = false
            double wdCorrectionStep = (this.Beam.WorkingDistance.Sensitivity / 1920).GetValue(LengthUnit.Meter) * this.Settings.WdBasicCorrectionStepPx;

            Logger.Log("Using WD sampling step " + Formatting.DistanceToString(deltWd) + ", WD correction step " + Formatting.DistanceToString(wdCorrectionStep) + ".");

            // Stigmator sensitivity is read per axis in volts. Each axis gets its own base step:
            // sensitivity / 1920 × StigBasicCorrectionStepPx.
            DoublePair stigSensitivity = new DoublePair(
                this.Beam.Stigmator.Sensitivity.X.GetValue(VoltageUnit.Volt),
                this.Beam.Stigmator.Sensitivity.Y.GetValue(VoltageUnit.Volt));
            DoublePair stigCorrectionStep = new DoublePair(
                (stigSensitivity.X / 1920) * this.Settings.StigBasicCorrectionStepPx,
                (stigSensitivity.Y / 1920) * this.Settings.StigBasicCorrectionStepPx);
            Logger.Log($"Using stig. correction step {stigCorrectionStep}.");

            // The history keeps the most recent characteristics and answers the termination,
            // WD-correction and per-axis stigmation questions from the averaged and individual
            // thresholds given here.
            var resultsHistory = new FftCharacteristicsHistory(
                this.Settings.NumOfResultsToAverage,
                this.Settings.AveragedAstigThreshold,
                this.Settings.IndividualAstigThreshold,
                this.Settings.IndividualDeFocusThreshold);

            // currentWd and currentStig track the values the loop believes are set. Neither is
            // written to the instrument here.
            double currentWd = originalWd;
            DoublePair currentStig = new DoublePair(originalStig);

            // stigCorrectionNext holds the adaptive step size per axis. It starts at the base step
            // and is grown or shrunk each pass.
            DoublePair stigCorrectionNext = new DoublePair(stigCorrectionStep);

            // The last correction actually applied. It starts at zero, so on the first pass the
            // sign tests below do not change the step.
            DoublePair latestStigCorrection = new DoublePair();

            // get latest image - check whether all is right
            this.imageAtTheBeginning = this.GetImage(true);
            if (this.Settings.LogImages)
            {
                LogImage(this.imageAtTheBeginning, "xBegin");
            }

            ImageQualityRecord qualityBefore;
            try
            {
                // A failure here returns Error before any stigmator or WD change has been made by
                // the loop.
                qualityBefore = EvaluateImageQuality(this.imageAtTheBeginning);
                Logger.Log(Severity.Info, "Quality at the Start: " + qualityBefore.MakeInfo());
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Evaluation of image quality failed.");
                return AutoFunctionResult.Error;
            }

            this.iteration = 0;

            while (true)
            {
                this.iteration++;

                // Example: with MaxStigIterations = 10 the counter reaches 11, is put back to 10,
                // and the loop ends after ten passes.
                if (this.iteration > this.Settings.MaxStigIterations)
                {
                    this.iteration--;
                    break;
                }

                // Progress runs from 1/MaxStigIterations up to 1. Reaching 1 at the end of the method happens
                // only on completion.
                this.Progress = (double)this.iteration / this.Settings.MaxStigIterations;

                // Each measurement moves the WD to the over- and under-focus samples and back to
                // currentWd. A WD correction made in the previous pass therefore takes effect
                // here.
                ThresholdedFftCharacteristics stigmationAndFocusInformation = this.GetStigmationAndFocusInformation(
                    currentWd, deltWd, this.iteration);
                resultsHistory.Add(stigmationAndFocusInformation);

                // Termination is tested right after the measurement is added, so the last
                // measurement never produces a further correction.
                if (resultsHistory.ShouldTerminate(this.Settings.DoWdCorrection))
                {
                    break;
                }

                this.AbortIfRequested();

                Logger.Log($"Iteration {this.iteration}: " + resultsHistory.LastItemLogMessage);

                // Test whether we should correRct Working Distance
                if (this.Settings.DoWdCorrection && resultsHistory.ShouldCorrectWd())
                {
                    // Example: a correction step of 1e-6 m and R = 0.2 give 1e-6 × 0.2 × 10 = 2e-6
                    // m. The sign of R sets the direction, and only currentWd changes here.
                    double wdCorrection = wdCorrectionStep * resultsHistory.LastCharacteristics.R * 10.0;
                    currentWd += wdCorrection;
                    Logger.Log("Correcting WD for (" + Formatting.DistanceToString(wdCorrection) + ") --> (" + Formatting.DistanceToString(currentWd) + ").");
                }

                // Stigmator Correction
                DoublePair stigCorrection = new DoublePair();
                bool shouldChangeX, shouldChangeY;

                // The history decides per axis whether a change is warranted. Axes it rejects get
                // no correction this pass.
                resultsHistory.ShouldChangeStigmation(out shouldChangeX, out shouldChangeY);

                // x
                if (shouldChangeX)
                {
                    // If the last applied correction and the new Ax have the same sign, the error
                    // persists in the same direction and the step grows by 1.3. Opposite signs
                    // mean an overshoot and the step is halved. A zero product leaves it
                    // unchanged.
                    if (latestStigCorrection.X * resultsHistory.LastCharacteristics.Ax > 0)
                    {
                        stigCorrectionNext.X *= 1.3;
                    }

                    if (latestStigCorrection.X * resultsHistory.LastCharacteristics.Ax < 0)
                    {
                        stigCorrectionNext.X *= 0.5;
                    }
                }
                else if (latestStigCorrection.X != 0)
                {
                    // An axis that was corrected last pass but now needs no change has its step
                    // halved, so a later correction starts smaller.
                    stigCorrectionNext.X *= 0.5;
                }

                // y
                if (shouldChangeY)
                {
                    // The Y axis follows the same rule as X, using Ay. Example: step 0.01, last
                    // correction +0.002 and Ay = +0.5 give step 0.013 and correction 0.0065.
                    if (latestStigCorrection.Y * resultsHistory.LastCharacteristics.Ay > 0)
                    {
                        stigCorrectionNext.Y *= 1.3;
                    }

                    if (latestStigCorrection.Y * resultsHistory.LastCharacteristics.Ay < 0)
                    {
                        stigCorrectionNext.Y *= 0.5;
                    }
                }
                else if (latestStigCorrection.Y != 0)
                {
                    stigCorrectionNext.Y *= 0.5;
                }

                // The correction is the step times the measured astigmatism. Its size scales with
                // Ax, and its sign follows Ax.
                if (shouldChangeX)
                {
                    stigCorrection.X = stigCorrectionNext.X * resultsHistory.LastCharacteristics.Ax;
                }

                if (shouldChangeY)
                {
                    stigCorrection.Y = stigCorrectionNext.Y * resultsHistory.LastCharacteristics.Ay;
                }

                // Compute Next Value
                DoublePair targetStig = currentStig + stigCorrection;
                // The logged target is the value before clamping to the stigmator limits.
                Logger.Log("Correcting STIG for (" + stigCorrection.ToString("0.00000") + ") --> (" + targetStig.ToString("0.00000") + ").");

                // The stored state advances only when the instrument accepted the value. After a
                // failure the last correction is zeroed, so the next pass does not rescale the
                // step.
                if (this.TrySetStigmatorWithRespectToLimits(targetStig))
                {
                    latestStigCorrection = new DoublePair(stigCorrection);
                    currentStig = targetStig;
                }
                else
                {
                    // currentStig stays at its previous value, so the next pass corrects from the
                    // last stigmator value that was set successfully.
                    latestStigCorrection = new DoublePair();
                }
            }

            // The final log line describes the last measurement added to the history.
            Logger.Log("Final statistics: " + resultsHistory.LastItemLogMessage);

            // Each measurement already returns to currentWd, but this sets the final corrected
            // value explicitly. A failure returns Error without restoring the stigmator here.
            if (this.Settings.DoWdCorrection)
            {
                // Set back WD to the latest value
                if (!this.TrySetWorkingDistance(currentWd))
                {
                    return AutoFunctionResult.Error;
                }
            }

            // Print Out A1 and A2 sharpness at the beginning and the end
            this.imageAtTheEnd = this.GetImage(true);
            if (this.Settings.LogImages)
            {
                LogImage(this.imageAtTheEnd, "xEnd");
            }

            ImageQualityRecord qualityAfter;
            try
            {
                qualityAfter = EvaluateImageQuality(this.imageAtTheEnd);
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Evaluation of image quality failed.");
                return AutoFunctionResult.Error;
            }

            // EvaluateResult also fills resultData with both quality records and the iteration
            // counts.
            AutoFunctionResult result = this.EvaluateResult(qualityBefore, qualityAfter);

            // Progress is set to 1 only on this path. Error returns leave it at the last
            // iteration's fraction.
            this.Progress = 1;

            return result;
        }

        private bool TrySetWorkingDistance(double wd)
        {
            Length wdAsLength = new Length(wd);

            // Electron beams move WD without degaussing and then wait WdStabilizationTimeMs. Other
            // beams set the target directly with no wait. Exceptions are logged and turned into
            // false.
            if (this.settings.BeamType == BeamType.Electron)
            {
                try
                {
                    this.Beam.WorkingDistance.TargetValueNoDegauss = wdAsLength;
                    Thread.Sleep(this.Settings.WdStabilizationTimeMs);
                    return true;
                }
                catch (Exception exc)
                {
                    Logger.LogException(exc, $"Failed to set working distance without degauss to {wdAsLength}.");
                }
            }
            else
            {
                try
                {
                    this.Beam.WorkingDistance.TargetValue = wdAsLength;
                    return true;
                }
                catch (Exception exc)
                {
                    Logger.LogException(exc, $"Failed to set working distance to {wdAsLength}.");
                }
            }

            return false;
        }

        /// <summary>
        /// Restores working distance and stigmator auto-focus to to its original values.
        /// </summary>
        /// <param name="oldWd">Old WD.</param>
        /// <param name="oldStigmator">Old stigmator.</param>
        /// <returns>True if both old WD and stigmator values were successfully restored, false otherwise.</returns>
        private bool TryRestoreOriginalSettings(Length oldWd, DoublePair oldStigmator)
        {
            // Both values are attempted regardless of each other, so a failed WD restore does not
            // prevent the stigmator restore.
            Logger.Log($"Restoring Original values of WD and Stigmator...");

            bool successWd = this.TrySetWorkingDistance((double)oldWd);
            bool successStigmator = true;
            try
            {
                this.Beam.Stigmator.TargetValue = oldStigmator.ToCommonPoint<Voltage>();
            }
            catch (Exception exc)
            {
                successStigmator = false;
                Logger.LogException(exc, $"Failed to restore original stigmator values: {oldStigmator}.");
            }

            return successWd && successStigmator;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.Diagnostics.Debug.WriteLine(System.String)", Justification = "Done intentionally for GUI.")]
        private static double TryGetAutoRotationOffsetDegrees(BeamType beamType)
        {
            // The platform value is used as returned unless it is invalid and the column is
            // ElStar. The fallback's own validity flag is not checked further, and its invalid
            // result is 0.
            double result = AcquisitionHelper.TryGetAutoRotationOffsetDegrees(
                beamType,
                out bool valid);

            ElectronColumn columnType = DetectElectronColumnType();
            if (!valid && columnType == ElectronColumn.ElStar)
            {
                // A fix to obtain AutoRotationOffset for column ElStar, which does not contain the AutoRotationOffset function.
                // This value is computed as AutoScanRotation + Alpha_Autorotation_Offset(Rotator Over Scan) + Alpha_Autorotation
                // The values Alpha_Autorotation_Offset and Alpha_Autorotation are constantly present in the Elstar optics
                result = TryGetAutoRotationOffsetForElstarDegrees_FallBack(beamType, out valid);
            }

            return result;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.Diagnostics.Debug.WriteLine(System.String)", Justification = "Done intentionally for GUI.")]
        private static double TryGetAutoRotationOffsetForElstarDegrees_FallBack(BeamType beamType, out bool valid)
        {
            // The cast yields null for beams that are not electron beams, which falls through to
            // an invalid result of 0.
            IElectronBeam theBeam = SalAccess.Get.Beams[beamType] as IElectronBeam;
            if (theBeam != null)
            {
                IAutoScanRotation autoScanRotation = theBeam.AutoScanRotation;
                IElectronBeamLensModeControl lensModeControl = theBeam.LensModeControl;
                if (autoScanRotation != null && autoScanRotation.IsAvailable && lensModeControl != null && lensModeControl.IsAvailable)
                {
                    Angle rotatorAlpha;
                    ElectronBeamLensMode lensMode = lensModeControl.LensMode;
                    // The two low-demag lens modes use one rotator constant and every other mode
                    // uses the second. The sum with the auto scan rotation target is returned in
                    // degrees.
                    if (lensMode == ElectronBeamLensMode.MagneticLowDemag || lensMode == ElectronBeamLensMode.CoarseLowDemag)
                    {
                        rotatorAlpha = new Angle(-0.392700, AngleUnit.Radian); // Alpha_Autorotation_Offset(Rotator Over Scan) for LowDemag Mode
                    }
                    else
                    {
                        rotatorAlpha = new Angle(-0.322900, AngleUnit.Radian); // Alpha_Autorotation_Offset(Rotator Over Scan) for other Modes
                    }

                    Angle autoRotationOffset = rotatorAlpha + autoScanRotation.TargetValue;

                    valid = true;
                    return autoRotationOffset.GetValue(AngleUnit.Degree);
                }

                Logger.Log(
                    Severity.Warning,
                    "Elstar: Either autoRotation or lensModeControl is null, cannot determine AutoRotationOffset.");
            }

            valid = false;
            return 0;
        }

        /// <summary>
        /// A single measurement at the unchanged base WD, labelled iteration 0. It logs the raw
        /// Fourier differences and how to read the signs of Ax, Ay and R.
        /// </summary>
        private AutoFunctionResult DoSimpleDiagnosticMeasurement(double originalWd, double wdOffset)
        {
            var sh = this.GetStigmationAndFocusInformation(originalWd, wdOffset, 0);
            Logger.Log("Threshold: " + sh.Threshold);
            Logger.Log($"DeltaR12: {sh.DeltaR12:0.000000}, DeltaR34: {sh.DeltaR34:0.000000}, DeltaS12: {sh.DeltaS12:0.000000}, DeltaS34: {sh.DeltaS34:0.000000}");
            Logger.Log($"Ax: {sh.Ax:0.000000}, Ay: {sh.Ay:0.000000}, R: {sh.R:0.000000}");
            Logger.Log($"When there are no astigmatism and defocus, both abs(Ax) and abs(Ay) should be < 1 and abs(R) should be < 0.1");
            Logger.Log($"When axes and their polarity is set correctly, Ax < 0 indicates that to get correct x stigmation, stigmator x should be lowered");
            Logger.Log($"When axes and their polarity is set correctly, Ax > 0 indicates that to get correct x stigmation, stigmator x should be increased");
            Logger.Log($"Similar for Ay");
            Logger.Log($"Value of R < 0 indicates that correct focus lies in the lower WD");
            Logger.Log($"Value of R > 0 indicates that correct focus lies in the higher WD");
            return AutoFunctionResult.Ok;
        }

        private AutoFunctionResult DoScanRotDiagnosticMeasurement(double originalWd, double wdOffset)
        {
            // Steps the scan rotation through 0° to 359° in 1° steps, converting each to radians.
            // It measures and logs threshold, Ax, Ay and R for each. The abort check runs before
            // every step.
            for (int i = 0; i < 360; ++i)
            {
                this.AbortIfRequested();
                double valDeg = 0 + i * 1.0;
                double valRad = valDeg * Math.PI / 180.0;
                this.Beam.ScanRotation.TargetValue = new Angle(valRad, AngleUnit.Radian);
                ThresholdedFftCharacteristics sh = this.GetStigmationAndFocusInformation(originalWd, wdOffset, 0);
                Logger.Log(string.Format("ScanRot: {0}, Th: {1}, Ax: {2:0.000000}, Ay: {3:0.000000}, R: {4:0.000000}", valDeg, sh.Threshold, sh.Ax, sh.Ay, sh.R));
            }

            return AutoFunctionResult.Ok;
        }

        /// <summary>
        /// Threshold's image.
        /// </summary>
        /// <param name="srcImage">Source image to be threshold.</param>
        /// <param name="threshold">Threshold value.</param>
        /// <returns>Thresholded image.</returns>
        private static RawImage ThresholdImage(RawImage srcImage, byte threshold)
        {
            // OpenCV thresholding below assumes 8-bit grey levels with 255 as maximum.
            int bits = srcImage.Descriptor.Bits;
            if (bits != 8)
            {
                throw new AflException($"The method '{nameof(ThresholdImage)}' cannot work with {bits}bit images.");
            }

            // Binary thresholding is done in place on the Mat. Pixels above the threshold become
            // 255 and the rest 0; for example, with threshold 100 a value of 100 becomes 0 and 101
            // becomes 255.
            using (var mat = RawImageConverter.ToMat(srcImage))
            {
                // mean 8-bit grayscale
                Cv2.Threshold(mat, mat, threshold, 255, ThresholdTypes.Binary);

                return RawImageConverter.ToRawImage(mat);
            }
        }

        private ThresholdedFftCharacteristics GetStigmationAndFocusInformation(
            double baseWd,
            double wdOffset,
            int iterationNumberForLogging)
        {
            // The iteration number is zero-padded to two digits, so iteration 3 gives the log name
            // prefix "03_".
            string logName = $"{iterationNumberForLogging:00}_";

            // smart-move the over and under defocused samples to make sure that they fall into the logical limits of WD
            Fei.Applications.SAL.Limits<Length> limits = this.Beam.WorkingDistance.LogicalLimits;
            double wdOverFocus = baseWd + wdOffset;
            double wdUnderFocus = baseWd - wdOffset;
            // The samples are kept symmetric around baseWd and inside the WD logical limits. The
            // returned flag is not used here.
            this.CorrectWdSamplesAccordingToLimitsIfNeeded(
                baseWd, 
                ref wdUnderFocus, 
                ref wdOverFocus, 
                limits.Min.GetValue(LengthUnit.Meter), 
                limits.Max.GetValue(LengthUnit.Meter));

            // get images
            if (!this.TrySetWorkingDistance(wdOverFocus))
            {
                throw new Exception($"Unable to obtain over-focused sample for WD {FormatingHelper.DistanceFormat(wdOverFocus)}.");
            }

            // The using blocks release each image and its raw data when the method returns or
            // throws, including after the early return inside.
            using (var imageOverFocus = this.GetImage(true))
            using (RawImage rawOverFocus = imageOverFocus.Image)
            {
                if (!this.TrySetWorkingDistance(wdUnderFocus))
                {
                    throw new Exception($"Unable to obtain under-focused sample for WD {FormatingHelper.DistanceFormat(wdUnderFocus)}.");
                }

                using (var imageUnderFocus = this.GetImage(true))
                using (RawImage rawUnderFocus = imageUnderFocus.Image)
                {
                    // Images are logged before the WD is moved back to baseWd.
                    if (this.Settings.LogImages)
                    {
                        LogImage(imageOverFocus, logName + "1of");
                        LogImage(imageUnderFocus, logName + "1uf");
                    }

                    // restore the original focus
                    this.TrySetWorkingDistance(baseWd);

                    // if enabled, log FFT images for debugging and understanding of the process
                    if (!this.Settings.UseFastPerformanceMode && this.Settings.LogImages)
                    {
                        // The extra in-focus frame is acquired only when logging is on and fast
                        // performance mode is off, because it costs one more acquisition.
                        using (AdornedImage imageInFocus = this.GetImage(true))
                        {
                            LogImage(imageInFocus, logName + "0f");
                        }
                    }

                    // get images using Fourier transformation
                    RawImage rawOverFocusFourier = null;
                    // Declared outside the try so that the finally block can dispose them. If the
                    // transform throws, they stay null and the null-conditional calls skip them.
                    RawImage rawUnderFocusFourier = null;
                    try
                    {
                        // Both images go through one call that produces log-scaled spectra with a
                        // Hann window applied.
                        FourierHelper.MultiFftLogPlus1ScaledWithHannWindow(rawOverFocus, rawUnderFocus, out rawOverFocusFourier, out rawUnderFocusFourier);

                        if (this.Settings.LogImages)
                        {
                            LogImage(rawOverFocusFourier, logName + "2of_fft");
                            LogImage(rawUnderFocusFourier, logName + "2uf_fft");
                        }

                        RawImage rawOverFocusFourierDifference = null;
                        RawImage rawUnderFocusFourierDifference = null;
                        try
                        {
                            RawImage rawOverFocusFourierConsidered, rawUnderFocusFourierConsidered;
                            // In difference mode only the per-pixel excess of each spectrum over
                            // the other is analysed. Otherwise the full spectra are used.
                            if (this.Settings.UseFourierDifferencesOnly)
                            {
                                // Remove common part of images, leaving out only the changes between those images
                                RemoveCommonPartOfImages(
                                    rawOverFocusFourier,
                                    rawUnderFocusFourier,
                                    out rawOverFocusFourierDifference,
                                    out rawUnderFocusFourierDifference);
                                if (this.Settings.LogImages)
                                {
                                    LogImage(rawOverFocusFourierDifference, logName + "2of_fft_diff");
                                    LogImage(rawUnderFocusFourierDifference, logName + "2uf_fft_diff");
                                }

                                rawOverFocusFourierConsidered = rawOverFocusFourierDifference;
                                rawUnderFocusFourierConsidered = rawUnderFocusFourierDifference;
                            }
                            else
                            {
                                rawOverFocusFourierConsidered = rawOverFocusFourier;
                                rawUnderFocusFourierConsidered = rawUnderFocusFourier;
                            }

                            // Finds the best threshold and return the according characteristics of FFT images
                            var bestFft = BestFftThresholdFinder.GetCharacteristicsOfBestThreshold(
                                (byte)this.Settings.InitialFourierThreshold,
                                255,
                                this.localSettings.SwapAxes,
                                this.localSettings.SwapXPolarity,
                                this.localSettings.SwapYPolarity,
                                rawOverFocusFourierConsidered,
                                rawUnderFocusFourierConsidered,
                                -this.correctionAngleDeg);

                            // The first search covers InitialFourierThreshold to 255. Only if it
                            // finds nothing is the range 1 to InitialFourierThreshold searched,
                            // with the same axis flags and negated correction angle.
                            if (bestFft == null)
                            {
                                Logger.Log(
                                    Severity.Warning,
                                    $"Fourier threshold not found for the given initial threshold {this.Settings.InitialFourierThreshold}, "
                                    + "trying lower values, result may be unreliable.");

                                bestFft = BestFftThresholdFinder.GetCharacteristicsOfBestThreshold(
                                    1,
                                    (byte)this.Settings.InitialFourierThreshold,
                                    this.localSettings.SwapAxes,
                                    this.localSettings.SwapXPolarity,
                                    this.localSettings.SwapYPolarity,
                                    rawOverFocusFourierConsidered,
                                    rawUnderFocusFourierConsidered,
                                    -this.correctionAngleDeg);
                            }

                            // If neither range gives a result, the measurement fails and the
                            // exception ends the run as an error.
                            if (bestFft == null)
                            {
                                throw new InvalidOperationException("Unable to get the best threshold of Fourier transform images.");
                            }

                            Logger.Log($"Best astigmatic info found: Threshold >= {bestFft.Threshold}, Ax = {bestFft.Ax:0.000}, Ay = {bestFft.Ay:0.000}");

                            if (this.Settings.LogImages)
                            {
                                // The thresholded images are built only for logging, and each is
                                // disposed right after it is logged.
                                using (RawImage rawOverFocusThresholded = ThresholdImage(rawOverFocusFourierConsidered, bestFft.Threshold))
                                {
                                    LogImage(rawOverFocusThresholded, logName + "3of_thr");
                                }

                                using (RawImage rawUnderFocusThresholded = ThresholdImage(rawUnderFocusFourierConsidered, bestFft.Threshold))
                                {
                                    LogImage(rawUnderFocusThresholded, logName + "3uf_thr");
                                }
                            }

                            // The returned characteristics are a separate object. The finally
                            // blocks still dispose the spectra and difference images after this
                            // return.
                            return bestFft;
                        }
                        finally
                        {
                            // Outside difference mode the considered images are the spectra
                            // themselves. The outer finally disposes them, so they are not
                            // released here a second time.
                            if (this.Settings.UseFourierDifferencesOnly)
                            {
                                // Dispose only if we have obtain them by this.Settings.UseFourierDifferencesOnly
                                rawOverFocusFourierDifference?.Dispose();
                                rawUnderFocusFourierDifference?.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        rawOverFocusFourier?.Dispose();
                        rawUnderFocusFourier?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Corrects given parameters in case that their values do not fall into given logical limits, while keeping the distance between baseWd - wdUnderFocus and wdOverfocus - baseWd the same.
        /// </summary>
        /// <param name="baseWd">Reference base value.</param>
        /// <param name="wdUnderFocus">Original under-focus sample.</param>
        /// <param name="wdOverFocus">Original over-focus sample.</param>
        /// <param name="min">Minimum.</param>
        /// <param name="max">Maximum.</param>
        /// <returns>True if the samples WDs were corrected, false otherwise.</returns>
        private bool CorrectWdSamplesAccordingToLimitsIfNeeded(double baseWd, ref double wdUnderFocus, ref double wdOverFocus, double min, double max)
        {
            // Example: baseWd 5.0, offset 0.5, min 4.8, max 6.0. Under-focus 4.5 is raised to 4.8
            // and over-focus stays 5.5. The smaller distance 0.2 is applied to both sides, giving
            // 4.8 and 5.2.
            bool valuesCorrected = false;
            double wdUnderFocusOriginal = wdUnderFocus;
            double wdOverFocusOriginal = wdOverFocus;
            if (wdOverFocus > max)
            {
                wdOverFocus = max;
                valuesCorrected = true;
            }

            if (wdUnderFocus < min)
            {
                wdUnderFocus = min;
                valuesCorrected = true;
            }

            if (valuesCorrected)
            {
                // Distances are recomputed from the clamped values. Using the smaller of the two
                // keeps the pair symmetric and inside both limits.
                double wdOverFocusDiff = wdOverFocus - baseWd;
                double wdUnderFocusDiff = baseWd - wdUnderFocus;

                double fittingCorrectedDifference = Math.Min(wdOverFocusDiff, wdUnderFocusDiff);

                wdOverFocus = baseWd + fittingCorrectedDifference;
                wdUnderFocus = baseWd - fittingCorrectedDifference;

                Logger.Log(
                    Severity.Warning,
                    $"WDs for under- and over-focused samples ({FormatingHelper.DistanceFormat(wdUnderFocusOriginal)}, {FormatingHelper.DistanceFormat(wdOverFocusOriginal)}) didn't fall within the" +
                    $" logical limits of WD ({FormatingHelper.DistanceFormat(min)}, {FormatingHelper.DistanceFormat(max)})." +
                    $" They were corrected as follows: ({FormatingHelper.DistanceFormat(wdUnderFocus)}, {FormatingHelper.DistanceFormat(wdOverFocus)}).");
            }

            return valuesCorrected;
        }

        internal static void RemoveCommonPartOfImages(
            RawImage fftOverFocus, 
            RawImage fftUnderFocus,
            out RawImage fftOverFocusResult,
            out RawImage fftUnderFocusResult)
        {
            // Each spectrum keeps only what it has above the per-pixel minimum of the two.
            // Example: 120 and 80 give a minimum of 80, leaving 40 and 0. At every pixel at least
            // one result is zero.
            using (Mat matFftOverFocus = RawImageConverter.ToMat(fftOverFocus))
            using (Mat matFftUnderFocus = RawImageConverter.ToMat(fftUnderFocus))
            using (Mat minimums = new Mat())
            {
                // mean 8-bit grayscale (255 maximum for both)

                // 8bit grayscale pixels - this way it does a per-pixel comparison, producing min value per each pixel location
                Cv2.Min(matFftOverFocus, matFftUnderFocus, minimums);

                // 8bit grayscale, mean - pixel-zise subtraction of 8bit grayscale images, all subtracted values lower than respective limit (0 and 255) are clampped to the limit
                Cv2.Subtract(matFftOverFocus, minimums, matFftOverFocus);
                Cv2.Subtract(matFftUnderFocus, minimums, matFftUnderFocus);

                // The results are converted from the modified Mats before those Mats are disposed
                // at the end of the using block.
                fftOverFocusResult = RawImageConverter.ToRawImage(matFftOverFocus);
                fftUnderFocusResult = RawImageConverter.ToRawImage(matFftUnderFocus);
            }
        }

        private bool TrySetStigmatorWithRespectToLimits(DoublePair value)
        {
            // clip to stig max/min
            Fei.Applications.SAL.Limits<Point<Voltage>> stigLimits = this.Beam.Stigmator.LogicalLimits;
            // Out-of-range values are pulled to 0.999 times the limit rather than to the limit
            // itself. For example, a 10 V maximum gives 9.99 V and a -10 V minimum gives -9.99 V.
            if (value.X > stigLimits.Max.X.GetValue(VoltageUnit.Volt))
            {
                Logger.Log(Severity.Warning, $"Algorithm requested to set stigmator X value {value.X} beyond the limit {stigLimits.Max.X}, lowering it to {stigLimits.Max.X * 0.999}.");
                value.X = (stigLimits.Max.X * 0.999).GetValue(VoltageUnit.Volt);
            }

            if (value.Y > stigLimits.Max.Y.GetValue(VoltageUnit.Volt))
            {
                Logger.Log(Severity.Warning, $"Algorithm requested to set stigmator Y value {value.Y} beyond the limit {stigLimits.Max.Y}, lowering Y to {stigLimits.Max.Y * 0.999}.");
                value.Y = (stigLimits.Max.Y * 0.999).GetValue(VoltageUnit.Volt);
            }

            if (value.X < stigLimits.Min.X.GetValue(VoltageUnit.Volt))
            {
                Logger.Log(Severity.Warning, $"Algorithm requested to set stigmator X value {value.X} beyond the limit {stigLimits.Min.X}, raising X to {stigLimits.Min.X * 0.999}.");
                value.X = (stigLimits.Min.X * 0.999).GetValue(VoltageUnit.Volt);
            }

            if (value.Y < stigLimits.Min.Y.GetValue(VoltageUnit.Volt))
            {
                Logger.Log(Severity.Warning, $"Algorithm requested to set stigmator Y value {value.Y} beyond the limit {stigLimits.Min.Y}, raising Y to {stigLimits.Min.Y * 0.999}.");
                value.Y = (stigLimits.Min.Y * 0.999).GetValue(VoltageUnit.Volt);
            }

            try
            {
                // Only the clamped value reaches the instrument. A rejected value is logged and
                // reported as false, so the caller keeps its previous stigmator state.
                this.Beam.Stigmator.TargetValue = new Point<Voltage>(
                    new Voltage(value.X),
                    new Voltage(value.Y));
            }
            catch (Exception exc)
            {
                Logger.LogException(exc, $"Failed to set stigmator value {value}.");
                return false;
            }

            return true;
        }

        private AdornedImage GetImage(bool getNewFrame)
        {
            // Abort is checked both before and after acquiring. A request raised during a slow
            // acquisition is therefore seen before the image is used.
            this.AbortIfRequested();
            AdornedImage result;
            switch (this.settings.AcquisitionMode)
            {
                case AcquisitionMode.Live:
                    result = this.GetImageByLiveAcquisition(getNewFrame);
                    break;
                case AcquisitionMode.Grab:
                    result = this.GetImageByGrab();
                    break;
                default:
                    // Only Live and Grab are handled; any other mode value throws.
                    throw new ArgumentOutOfRangeException();
            }

            this.AbortIfRequested();
            return result;
        }

        private AdornedImage GetImageByLiveAcquisition(bool getNewFrame)
        {
            if (getNewFrame)
            {
                // Restarting the scan forces a fresh frame instead of one already buffered. Every
                // call in this class passes true.
                this.Beam.Scanning.RestartScan();
            }

            // Cuts acquisitionRectangle out of the live frame, waiting for a complete single
            // frame.
            return AcquisitionHelper.GetImagePart(
                this.settings.BeamType,
                this.acquisitionRectangle,
                this.DisplayIndex,
                this.settings.FrameCount,
                10.0,
                this.settings.Resolution.BitDepth,
                GetImageValidation.WaitForCompleteSingleFrame);
        }
        
        private AdornedImage GetImageByGrab()
        {
            // Grab mode acquires with its own resolution, reduced area, dwell time, frames and
            // line integration taken straight from the settings. It does not use
            // acquisitionRectangle.
            return AcquisitionHelper.GrabImagePart(
                this.settings.BeamType,
                this.DisplayIndex,
                new ScanResolution(
                    this.settings.Resolution.Width,
                    this.settings.Resolution.Height),
                this.settings.ReducedAreaLocation.ToWindowsRect(),
                new Time(this.settings.DwellTime),
                this.settings.FrameCount,
                this.settings.LineIntegration,
                this.settings.Resolution.BitDepth,
                DciStrategy.AllAtOnce);
        }

        /// <summary>
        /// Evaluate the image quality before and after.
        /// </summary>
        /// <param name="qualityBefore">Image quality before.</param>
        /// <param name="qualityAfter">Image quality after.</param>
        /// <returns>Autofunction result.</returns>
        private AutoFunctionResult EvaluateResult(ImageQualityRecord qualityBefore, ImageQualityRecord qualityAfter)
        {
            // Both quality records and the iteration counts are stored before the verdict, so
            // result data is filled whichever way the verdict goes.
            this.resultData.Starting_sharpness = qualityBefore.sharpnessData;
            this.resultData.Starting_sharpnessX = qualityBefore.sharpnessX;
            this.resultData.Starting_sharpnessY = qualityBefore.sharpnessY;
            this.resultData.Ending_sharpness = qualityAfter.sharpnessData;
            this.resultData.Ending_sharpnessX = qualityAfter.sharpnessX;
            this.resultData.Ending_sharpnessY = qualityAfter.sharpnessY;
            this.resultData.NumberOfIterationPerformed = this.iteration;
            this.resultData.MaxNumberOfIterationPerformed = this.Settings.MaxStigIterations;

            Logger.Log(Severity.Info, "Quality at the Start: " + qualityBefore.MakeInfo());
            Logger.Log(Severity.Info, "Quality at the End: " + qualityAfter.MakeInfo());

            // Only a strictly positive gain in overall sharpness counts as success. An equal or
            // lower value returns Unreliable, which makes StartInternal restore the original WD
            // and stigmator.
            double sharpnessImprovement = qualityAfter.sharpnessData - qualityBefore.sharpnessData;
            string result;
            Severity logSeverity;
            AutoFunctionResult returnResult;
            if (sharpnessImprovement > 0)
            {
                result = "BETTER";
                logSeverity = Severity.Info;
                returnResult = AutoFunctionResult.Ok;
            }
            else
            {
                result = "WORSE";
                logSeverity = Severity.Warning;
                returnResult = AutoFunctionResult.Unreliable;
            }

            Logger.Log(logSeverity, $"{nameof(AutoStigmator_OngEtAl_General)} finished: the final image has {result} sharpness by {sharpnessImprovement}.");
            return returnResult;
        }

        private static ImageQualityRecord EvaluateImageQuality(AdornedImage image)
        {
            // A null image yields a record whose sharpness values are all 0.
            if (image == null)
            {
                return new ImageQualityRecord();
            }

            var quality = new ImageQualityRecord();
            try
            {
                // Evaluate Sharpness Properties
                AdornedImage denoised = Noising.Bilateral(image, null, 1, 30.0, 1, 0.3, 0.7);
                // Each criterion is divided by the pixel count and made positive, so images of
                // different sizes compare. Example: a criterion of 5000 on a 100×100 image gives
                // 0.5.
                int numOfPixels = denoised.Image.Size.Width * denoised.Image.Size.Height;
                quality.sharpnessData = Math.Abs(ImageQuality.SharpnessCriteria(denoised, ImageQuality.SharpnessCriteriaType.L1NormXY) / numOfPixels);
                quality.sharpnessX = Math.Abs(ImageQuality.SharpnessCriteria(denoised, ImageQuality.SharpnessCriteriaType.L1NormHorizontal) / numOfPixels);
                quality.sharpnessY = Math.Abs(ImageQuality.SharpnessCriteria(denoised, ImageQuality.SharpnessCriteriaType.L1NormVertical) / numOfPixels);
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Failed evaluation of image quality.");
                // The exception is logged and rethrown, so the callers' catch blocks turn it into
                // an Error result.
                throw;
            }

            return quality;
        }

        /// <summary>
        /// Holds the overall, horizontal and vertical sharpness of one image, each normalised per
        /// pixel.
        /// </summary>
        private class ImageQualityRecord
        {
            public double sharpnessData;
            public double sharpnessX;
            public double sharpnessY;

            public string MakeInfo()
            {
                return "sharpnessData: " + this.sharpnessData + Environment.NewLine +
                       "sharpnessX: " + this.sharpnessX + Environment.NewLine +
                       "sharpnessY: " + this.sharpnessY + Environment.NewLine;
            }
        }

        private static void LogImage(AdornedImage image, string name)
        {
            string tagName = GetImageTagForLogging(name);
            Logger.LogObject(image, tagName);
        }

        private static void LogImage(RawImage image, string name)
        {
            string tagName = GetImageTagForLogging(name);
            Logger.LogObject(image, tagName);
        }

        private static string GetImageTagForLogging(string name)
        {
            // Tags start with the current Unix time in seconds. Images logged in the same second
            // share the prefix and are told apart by the name part.
            long unixTime = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            return $"{unixTime}_{name}";
        }

        /// <summary>
        /// Detects the type of electron column.
        /// </summary>
        /// <param name="microscope">Optional reference to microscope. Using static instance if not set.</param>
        /// <returns>Column type detected.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.Diagnostics.Debug.WriteLine(System.String)", Justification = "Done intentionally for GUI.")]
        [SuppressMessage("Globalization", "CA1307:Specify StringComparison", Justification = "Applied to .NET 4.6.1")]
        internal static ElectronColumn DetectElectronColumnType(IMicroscope microscope = null)
        {
            // Stays Default when no microscope is available, the lens name is null or it matches
            // neither known name. The comparison ignores case because the name is lower-cased
            // first.
            var e = ElectronColumn.Default;
            string optics = (microscope ?? SalAccess.Get)?.InstrumentServices.InstrumentInfo.ElectronFinalLens;

            if (optics != null)
            {
                if (optics.ToLower().Equals("nicole"))
                {
                    e = ElectronColumn.NiCol;
                }

                if (optics.ToLower().Equals("elstar"))
                {
                    e = ElectronColumn.ElStar;
                }
            }

            Logger.Log(Severity.Info, nameof(AutoStigmator_OngEtAl_General) + " - read optics: '" + optics + "', chosen optics: '" + e + "'.");
            
            return e;
        }
    }
}

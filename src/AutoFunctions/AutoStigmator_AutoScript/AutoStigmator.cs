/*
 * Runs an automatic stigmator (astigmatism) correction on the electron or ion beam, following the
 * method in the class remarks. Execute selects the beam and image source, backs up the stigmator
 * and working distance, and switches the beam to square reduced-area scanning. FindIdealStigmator
 * then loops: each round GetStigmationAndFocusInformation grabs one over-focus and one under-focus
 * frame, Fourier-transforms them and gets Ax, Ay and R, and the stigmator X/Y values are nudged
 * with an adaptive step. The loop ends when the results report alignment or the iteration cap is
 * hit. The fields hold beam, image source, crop rectangle and backup state, and only Execute fills
 * them, so it must run first. If anything fails, the stigmator and working distance are restored,
 * and the scan settings are restored in every case.
 */
using System;
using System.Drawing;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using Angle = Fei.Common.Quantities.Angle;
using Length = Fei.Common.Quantities.Length;
using Time = Fei.Common.Quantities.Time;
using Voltage = Fei.Common.Quantities.Voltage;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript
{
    /// <summary>
    /// The Auto Stigmator.
    /// </summary>
    /// <remarks>
    /// Fourier transform is performed on an image at two different stigmatic settings.
    /// If there is a strong astigmatism in the direction of X or Y, there will be a
    /// significant difference in the spectra. Furthermore, the brightness of the spectrum
    /// in the corners is a measure of how far we are from focus.
    /// </remarks>
    internal partial class AutoStigmator : AutoFunction<Settings.AutoStigmatorSettings>
    {
        /// <summary>
        /// Starts with the same default settings object that ResetSettings builds again later.
        /// </summary>
        public AutoStigmator()
        {
            Settings = new AutoStigmator_AutoScript.Settings.AutoStigmatorSettings();
        }

        /// <summary>
        /// Refuses to run without settings or with a beam type other than Electron or Ion. It then
        /// runs the whole correction on the current display index. It reports Ok whenever Execute
        /// returns, and any failure reaches the caller as an exception.
        /// </summary>
        protected override Interfaces.Types.AutoFunctionResult StartInternal()
        {
            if (settings == null)
            {
                throw new Infrastructure.Structures.AflException("The auto function can not run without settings.");
            }

            if (settings.BeamType != BeamType.Electron && settings.BeamType != BeamType.Ion)
            {
                throw new Infrastructure.Structures.AflException("The auto function can operate on electron or ion beam only.");
            }

            Execute(DisplayIndex);
            return Interfaces.Types.AutoFunctionResult.Ok;
        }

        /// <summary>
        /// Looks the beam up again from settings.BeamType rather than the cached field, so it also
        /// works before Execute has run. It reports the stigmator target and the actual working
        /// distance.
        /// </summary>
        protected override string GetAffectedParameterNamesAndValues()
        {
            var beam = GetBeam(settings.BeamType);
            return $"beam {settings.BeamType}:"
                   + $" Stigmator = {beam.Stigmator.TargetValue}"
                   + $", WD = {beam.WorkingDistance.ActualValue}";
        }

        public override void ResetSettings()
        {
            Settings = new AutoStigmator_AutoScript.Settings.AutoStigmatorSettings();
        }

        #region Implementation

        /// <summary>
        /// Shared state that Execute fills before anything else runs. The scanning, imaging,
        /// stigmator and working-distance helpers below all read these fields.
        /// </summary>
        private IBeam beam;
        private BeamType beamType;
        private IImageDataSource dataSource;
        private Rectangle acquisitionRectangle;
        private Utilities.SystemStateManipulator systemStateManipulator;

        /// <summary>
        /// Maps the beam type to the microscope's beam object and throws for any other value.
        /// </summary>
        private IBeam GetBeam(BeamType beamType)
        {
            switch (beamType)
            {
                case BeamType.Electron:
                    return Microscope.Beams.ElectronBeam;
                case BeamType.Ion:
                    return Microscope.Beams.IonBeam;
                default:
                    throw new Infrastructure.Structures.AflException("Unable to provide beam control object for the given beam type of '" + beamType.ToString() + "'.");
            }
        }

        /// <summary>
        /// Drives one full run. It checks the beam is on, backs up the stigmator and working
        /// distance, prepares scanning, then searches for the best stigmator. The search result is
        /// returned, which is a Success result unless an exception is thrown.
        /// </summary>
        public Utilities.IAutoFunctionResult Execute(int displayIndex)
        {
            beamType = settings.BeamType;
            beam = GetBeam(beamType);
            dataSource = Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, displayIndex);

            string startabilityProblemDescription;
            // The startability check runs before any backup or change, so a beam that is off
            // leaves the system untouched.
            if (!DetermineStartability(out startabilityProblemDescription))
            {
                throw new Infrastructure.Structures.AflException($"The auto function could not start. {startabilityProblemDescription}");
            }

            SetProgress(0.0);

            //Backup of the state of the system to be able to react on the exceptional situations
            systemStateManipulator = new Utilities.SystemStateManipulator(beam, dataSource);

            // locations of settings that we will try to modify
            systemStateManipulator.BackupStigmator();
            systemStateManipulator.BackupWorkingDistance();

            // store the original locations for returning back in case of error
            Point<Voltage> originalStig = beam.Stigmator.TargetValue;
            double originalWD = beam.WorkingDistance.TargetValue;

            try
            {
                PrepareScanning();
                var autoStigmatorResults = FindIdealStigmator(originalStig, originalWD);
                return autoStigmatorResults;
            }
            catch (Exception)
            {
                // try to fix setting to original
                systemStateManipulator.Restore(
                    Utilities.SystemStateElementId.Stigmator,
                    Utilities.SystemStateElementId.WorkingDistance);
                // A bare rethrow keeps the original exception and stack. The finally block still
                // runs after it and restores the scan settings.
                throw;
            }
            finally
            {
                //Restore the original state of the system to be able to react on the exceptional situations
                systemStateManipulator.Restore(
                    Utilities.SystemStateElementId.ScanMode,
                    Utilities.SystemStateElementId.AcquisitionState,
                    Utilities.SystemStateElementId.ScanRotation,
                    Utilities.SystemStateElementId.ScanningFilter,
                    Utilities.SystemStateElementId.ReducedArea);
            }
        }

        /// <summary>
        /// Only checks that the beam is on; on success the description is set to null.
        /// </summary>
        private bool DetermineStartability(out string startabilityProblemDescription)
        {
            if (!beam.BeamIsOn.TargetValue)
            {
                startabilityProblemDescription = "Target beam is not turned on.";
                return false;
            }
            
            startabilityProblemDescription = null;
            return true;
        }

        /// <summary>
        /// Must run before any image is grabbed. It sets acquisitionRectangle, which GetImage crops
        /// to, and starts acquisition last. Each scan setting is backed up through the manipulator
        /// just before it is changed, so the finally block in Execute can undo it.
        /// </summary>
        private void PrepareScanning()
        {
            dataSource.SetActiveInQuad();
            systemStateManipulator.BackupScanRotation();
            double stigmatorRotationCorrection = ReadStigmatorRotationOffset();
            LogTrace("StigmatorRotationCorrection {0}", stigmatorRotationCorrection);
            // The rotation offset is read in radians, and scan rotation is set to it. When no
            // offset is available the rotation becomes 0.
            beam.ScanRotation.TargetValue = new Angle(stigmatorRotationCorrection);
            systemStateManipulator.BackupScanMode();
            systemStateManipulator.BackupAcquisitionState();
            systemStateManipulator.BackupReducedArea();

            // reduced area full frame mode
            beam.Scanning.ScanMode.Mode = ScanMode.ReducedArea;
            // The reduced area is coerced to a square before it is applied, so the frames passed
            // to the Fourier analysis are square.
            var reducedAreaLocation = CoerceReducedAreaLocation(settings.ReducedAreaLocation, settings.Resolution);
            var rect =
                Infrastructure.Utilities.TypeConvertor.ToWindowsRect(reducedAreaLocation);
            beam.Scanning.ReducedAreaScanSettings.SetScanArea(rect);
            beam.Scanning.ReducedAreaScanSettings.Resolution = new ScanResolution(settings.Resolution.Width,
                settings.Resolution.Height);
            beam.Scanning.ReducedAreaScanSettings.DwellTime.ActualValue = new Time(settings.DwellTime);
            // Pixel rectangle of the same reduced area at the configured resolution (8 bits per
            // pixel). GetImage cuts each acquired frame down to this rectangle.
            acquisitionRectangle =
                Infrastructure.Utilities.TypeConvertor.GetReducedAreaLocationInPixels(reducedAreaLocation,
                    new Infrastructure.Structures.ImageResolution(settings.Resolution.Width, settings.Resolution.Height,
                        8));
            SetProgress(0.04);

            // Set line filter (Mode)
            if (dataSource.FilterType != FilterType.None)
            {
                // The filter is backed up and reset to FilterType.None only when some other filter
                // is active.
                systemStateManipulator.BackupScanningFilter();
                dataSource.SetFilterSetting(FilterType.None, 1);
            }

            // Start
            dataSource.StartAcquiring();
            // Progress stays at 0.05 until the first loop iteration reports its own value.
            SetProgress(0.05);
        }

        /// <summary>
        /// Turns the step settings into real working-distance and voltage steps, then either runs a
        /// diagnostic mode or runs the correction loop. In the loop, Ax and Ay give the direction
        /// and size of the X/Y stigmator change, and R gives the working-distance drift.
        /// </summary>
        private Utilities.IAutoFunctionResult FindIdealStigmator(Point<Voltage> originalStig, double originalWD)
        {
            // calculate how much current to change for each working distance fine tuning step
            double wDStep = beam.WorkingDistance.Sensitivity / 1920 * settings.WDStep;
            double baseWDCorrectionStep = beam.WorkingDistance.Sensitivity / 1920 * settings.BaseWDCorrectionStep;
            LogInformation("Using WD step {0}, correction WD step {1}", Infrastructure.Utilities.Formatting.DistanceToString(wDStep), Infrastructure.Utilities.Formatting.DistanceToString(baseWDCorrectionStep));
            // calculate how much stigmation difference to use in X and Y axes
            Point<Voltage> stigmatorSensitivity = beam.Stigmator.Sensitivity;
            Point<Voltage> stigmationStepVoltage = new Point<Voltage>(
                stigmatorSensitivity.X / 1920 * settings.StigmationStep,
                stigmatorSensitivity.Y / 1920 * settings.StigmationStep);
            LogInformation("Using stig. step {0}", stigmationStepVoltage);

            // The simple diagnostic is checked first, so it wins when both diagnostic flags are
            // set. Both diagnostics only measure and log, and never change the stigmator.
            if (settings.DoSimpleDiagnosticMeasurement)
            {
                return DoSimpleDiagnosticMeasurement(originalWD, wDStep);
            }

            if (settings.DoScanRotDiagnosticMeasurement)
            {
                return DoScanRotDiagnosticMeasurement(originalWD, wDStep);
            }

            // create summary of auto stig results
            Utilities.IterationResults results =
                new Utilities.IterationResults(settings);
            // Measuring once before the loop gives results.LastResult for the first iteration's
            // decisions. This first measurement uses the debug label 1.
            results.AddResult(GetStigmationAndFocusInformation(1, originalWD, wDStep));

            int iteration = 0;
            double currentWD = originalWD;
            Point<Voltage> currentStig = new Point<Voltage>(originalStig.X, originalStig.Y);
            Point<Voltage> adaptiveStigmationStep = new Point<Voltage>(stigmationStepVoltage.X, stigmationStepVoltage.Y);

            // step when we are not yet aligned
            Point<Voltage> recentAppliedDelta = new Point<Voltage>(new Voltage(0.0), new Voltage(0.0));
            // The post-increment makes the body see iteration values 1 to MaxStigIterations, so
            // the loop runs at most that many times. It exits early as soon as the last result
            // counts as aligned.
            while (!results.WeAreAligned() && (iteration++) < settings.MaxStigIterations)
            {
                double progress = (double)iteration / settings.MaxStigIterations;
                SetProgress(progress < 0.05 ? 0.05 : progress);
                AbortIfRequested();

                LogTrace("Iteration: {0}, {1}", iteration, results.GetLastResultLogLine());

                // save current working distance
                if (results.ShouldCorrectWD())
                {
                    // R's sign sets the direction of the move. With baseWDCorrectionStep 1e-6 and
                    // R 0.05, the working distance moves by 1e-6 * 0.05 * 10 = 5e-7. The new value
                    // becomes the base for the next measurement.
                    double corrWDDelta = baseWDCorrectionStep * results.LastResult.R * 10.0;
                    currentWD += corrWDDelta;
                    LogTrace("Correcting working distance for {0} to {1}", Infrastructure.Utilities.Formatting.DistanceToString(corrWDDelta), Infrastructure.Utilities.Formatting.DistanceToString(currentWD));
                }

                // apply stig delta
                Point<Voltage> stigmatorDelta = new Point<Voltage>(new Voltage(0.0), new Voltage(0.0));
                bool changeX, changeY;
                // The results decide, separately for each axis, whether the stigmator should move
                // this round.
                results.ShouldChangeStigmation(out changeX, out changeY);
                if (changeX)
                {
                    // The previous delta's sign is compared with the new Ax. A match means the
                    // error is still on the same side, so the step grows by one base step (s, 2s,
                    // 3s…). A mismatch means the last move overshot, so the step is halved. On the
                    // first round the previous delta is 0, so the step stays at the base value.
                    if (recentAppliedDelta.X * results.LastResult.Ax > 0.0)
                    {
                        // slowly increase step size while going in the same direction
                        adaptiveStigmationStep.X += stigmationStepVoltage.X;
                    }

                    if (recentAppliedDelta.X * results.LastResult.Ax < 0.0)
                    {
                        // reverse direction- start oscillating
                        adaptiveStigmationStep.X /= 2;
                    }
                }
                else if (recentAppliedDelta.X != 0.0)
                {
                    // converge
                    adaptiveStigmationStep.X /= 2;
                }

                // Y follows exactly the same growth, halving and convergence rules as X, using Ay.
                if (changeY)
                {
                    if (recentAppliedDelta.Y * results.LastResult.Ay > 0.0)
                    {
                        // slowly increase step size while going in the same direction
                        adaptiveStigmationStep.Y += stigmationStepVoltage.Y;
                    }

                    if (recentAppliedDelta.Y * results.LastResult.Ay < 0.0)
                    {
                        // reverse direction- start oscillating
                        adaptiveStigmationStep.Y /= 2;
                    }
                }
                else if (recentAppliedDelta.Y != 0.0)
                {
                    // converge
                    adaptiveStigmationStep.Y /= 2;
                }

                // prepare new values for this round
                if (changeX)
                {
                    // The step is scaled by Ax itself, so a larger error produces a larger move.
                    // Ax's sign sets the direction.
                    stigmatorDelta.X = adaptiveStigmationStep.X * results.LastResult.Ax;
                }

                if (changeY)
                {
                    stigmatorDelta.Y = adaptiveStigmationStep.Y * results.LastResult.Ay;
                }

                LogTrace("StigDelta is {0}", stigmatorDelta);

                // update the current stig value
                currentStig.X += stigmatorDelta.X;
                currentStig.Y += stigmatorDelta.Y;
                // Remembered so the next iteration can tell whether the direction of correction
                // reversed.
                recentAppliedDelta = new Point<Voltage>(stigmatorDelta.X, stigmatorDelta.Y);
                // The requested value is kept inside the stigmator's logical limits, and a failed
                // set is logged rather than thrown.
                SetStigmatorWithRespectToLogLimits(currentStig);

                // re-measure
                results.AddResult(GetStigmationAndFocusInformation(iteration, currentWD, wDStep));
            }

            LogInformation("Final statistics: {0}", results.GetLastResultLogLine());
            // Measurements always return the working distance to the current base. This final set
            // applies the corrected working distance only when DoWDCorrection is enabled.
            if (settings.DoWDCorrection)
            {
                SetWorkingDistance(new Length(currentWD));
            }

            SetProgress(1.0);

            // Reaching the end counts as Success even when the iteration cap stopped the loop
            // before alignment.
            return new Utilities.AutoFunctionResult(Utilities.AutoFunctionResultReliability.Success);
        }

        /// <summary>
        /// Takes one measurement at the original working distance and logs the raw values with
        /// hints for reading them.
        /// </summary>
        private Utilities.IAutoFunctionResult DoSimpleDiagnosticMeasurement(double originalWD, double wDStep)
        {
            Utilities.FourierThresholdHelper.ThresholdData info =
                GetStigmationAndFocusInformation(0, originalWD, wDStep);

            LogTrace("Threshold: {0}", info.Threshold);
            LogTrace("DeltaR12: {0:0.000000}, DeltaR34: {1:0.000000}, DeltaS12: {2:0.000000}, DeltaS34: {3:0.000000}",
                info.DeltaR12, info.DeltaR34, info.DeltaS12, info.DeltaS34);
            LogTrace("Ax: {0:0.000000}, Ay: {1:0.000000}, R: {2:0.000000}",
                info.Ax, info.Ay, info.R);
            LogTrace("When there are no astigmatism and defocus, both abs(Ax) and abs(Ay) should be < 1 and abs(R) should be < 0.1");
            LogTrace("When axes and their polarity is set correctly, Ax < 0 indicates that to get correct x stigmation, stigmator x should be lowered");
            LogTrace("When axes and their polarity is set correctly, Ax > 0 indicates that to get correct x stigmation, stigmator x should be increased");
            LogTrace("Similar for Ay");
            LogTrace("Value of R < 0 indicates that correct focus lies in the lower WD");
            LogTrace("Value of R > 0 indicates that correct focus lies in the higher WD");

            // successfully determined the astigmatism
            return new Utilities.AutoFunctionResult(Utilities.AutoFunctionResultReliability.Success);
        }

        private Utilities.IAutoFunctionResult DoScanRotDiagnosticMeasurement(double originalWD, double wDStep)
        {
            // Sweeps the scan rotation from 0 to 359 degrees in 1-degree steps and logs the
            // astigmatism values at each angle. The rotation is left at the last angle; Execute's
            // finally block restores it.
            int startScanRot = 0;
            int endScanRot = 360;
            int stepScanRot = 1;
            
            // (360 - 0) / 1 gives 360 iterations, so the angle 360 itself is never measured.
            for (int i = 0; i < (endScanRot - startScanRot) / stepScanRot; i++)
            {
                AbortIfRequested();
                
                double scanRot = startScanRot + i * stepScanRot;
                // Degrees are converted to radians because the Angle is built from a radian value.
                double scanRotRad = scanRot * Math.PI / 180.0;
                beam.ScanRotation.TargetValue = new Angle(scanRotRad);
                Utilities.FourierThresholdHelper.ThresholdData info =
                    GetStigmationAndFocusInformation(0, originalWD, wDStep);
                LogInformation("ScanRot: {0}, Th: {1}, Ax: {2:0.000000}, Ay: {3:0.000000}, R: {4:0.000000}"
                    , scanRot, info.Threshold, info.Ax, info.Ay, info.R);
            }

            // successfully determined the astigmatism
            return new Utilities.AutoFunctionResult(Utilities.AutoFunctionResultReliability.Success);
        }

        private RawImage ComputeFFT(RawImage inputImage)
        {
            return ComputeFFTInternal(inputImage);
        }

        /// <summary>
        /// Makes a binary image. With threshold 100, a pixel of 101 becomes 255 and a pixel of 100
        /// becomes 0.
        /// </summary>
        private unsafe RawImage ThresholdImage(RawImage inputImage, byte threshold)
        {
            int width = inputImage.Descriptor.Width;
            int height = inputImage.Descriptor.Height;

            var result = new RawImage(inputImage.Descriptor, RawImage.Access.Write);

            using (var inputAccessor = inputImage.GetReadAccess<byte>())
            using (var outputAccessor = result.GetWriteAccess<byte>())
            {
                // Rows are walked by moving both pointers forward by width bytes, so each row is
                // assumed to be exactly width bytes long.
                byte* inputPointer = (byte*)(void*)inputAccessor.Ptr(0);
                byte* outputPointer = (byte*)(void*)outputAccessor.Ptr(0);
                for (int i = 0; i < height; ++i)
                {
                    for (int j = 0; j < width; ++j)
                    {
                        // if threshold then set to full else to empty
                        outputPointer[j] = (inputPointer[j] > threshold) ? (byte)255 : (byte)0;
                    }

                    inputPointer += width;
                    outputPointer += width;
                }
            }

            return result;
        }

        /// <summary>
        /// Takes one over-focus and one under-focus frame, wDStep above and below baseWD, and
        /// leaves the lens back at baseWD. It returns the Fourier threshold analysis of the two
        /// transforms. The iteration value only labels the debug images.
        /// </summary>
        private Utilities.FourierThresholdHelper.ThresholdData GetStigmationAndFocusInformation(int iteration, double baseWD, double wDStep)
        {
            // Move to over focus and acquire image
            SetWorkingDistance(new Length(baseWD + wDStep));
            // The pause lets the working distance settle before the frame is acquired.
            System.Threading.Thread.Sleep(settings.WDSetStabilizationTimeMS);
            RawImage imageOF = GetImage(true);
            StoreDebugImage($"imageOF {iteration}", imageOF);

            // move to under focus and acquire image
            SetWorkingDistance(new Length(baseWD - wDStep));
            System.Threading.Thread.Sleep(settings.WDSetStabilizationTimeMS);
            RawImage imageUF = GetImage(true);
            StoreDebugImage($"imageUF {iteration}", imageUF);

            // go back to base focus
            SetWorkingDistance(new Length(baseWD));

            // Compute FFT
            RawImage fourierImageOF = ComputeFFT(imageOF);
            StoreDebugImage($"fourierImageOF {iteration}", fourierImageOF);
            RawImage fourierImageUF = ComputeFFT(imageUF);
            StoreDebugImage($"fourierImageUF {iteration}", fourierImageUF);
            RawImage fourierImageOfResult = fourierImageOF;
            RawImage fourierImageUfResult = fourierImageUF;

            // subtract common part
            if (settings.UseFourierDifferencesOnly)
            {
                // With this option, each spectrum keeps only what it does not share with the
                // other, so the analysis sees only the differences between the two focus settings.
                RemoveCommonPartOfImages(fourierImageOF, fourierImageUF, out fourierImageOfResult, out fourierImageUfResult);
                StoreDebugImage($"fourierImageOFDif {iteration}", fourierImageOfResult);
                StoreDebugImage($"fourierImageUFDif {iteration}", fourierImageUfResult);
            }

            // FFT Analysis
            Utilities.FourierThresholdHelper.ThresholdData? fourierThreshold =
                Utilities.FourierThresholdHelper.GetFourierThreshold(settings.InitialFourierThreshold, 255, settings.SwapAxes,
                    settings.SwapXPolarity, settings.SwapYPolarity, fourierImageOfResult, fourierImageUfResult);
            // The threshold search first covers InitialFourierThreshold to 255. If nothing is
            // found, it covers 1 to InitialFourierThreshold.
            if (fourierThreshold == null)
            {
                LogWarning("Fourier threshold not found for the given initial threshold {0}, trying lower values, result may be unreliable.", settings.InitialFourierThreshold);

                fourierThreshold = Utilities.FourierThresholdHelper.GetFourierThreshold(1, settings.InitialFourierThreshold, settings.SwapAxes,
                    settings.SwapXPolarity, settings.SwapYPolarity, fourierImageOfResult, fourierImageUfResult);
                if (fourierThreshold == null)
                {
                    // Execute catches this, restores the stigmator and working distance, and
                    // rethrows it.
                    throw new InvalidOperationException("Unable to get the best threshold of Fourier transform images.");
                }
            }

            // store the thresholded images if enabled
            if (settings.StoreThresholdedImages)
            {
                // The images are thresholded at the chosen level only for storage; they do not
                // affect the returned result.
                RawImage fourierImageOfResultThreshold = ThresholdImage(fourierImageOfResult, fourierThreshold.Value.Threshold);
                StoreDebugImage($"fourierImageOFThreshold {iteration}", fourierImageOfResultThreshold);
                RawImage fourierImageUfResultThreshold = ThresholdImage(fourierImageUfResult, fourierThreshold.Value.Threshold);
                StoreDebugImage($"fourierImageUFThreshold {iteration}", fourierImageUfResultThreshold);
            }

            // successfully determined the astigmatism
            return fourierThreshold.Value;
        }

        /// <summary>
        /// Removes the shared part of the two spectra, pixel by pixel. The outputs are new 8-bit
        /// images of the over-focus size, and the under-focus image is read with the same width and
        /// height.
        /// </summary>
        private unsafe void RemoveCommonPartOfImages(RawImage fourierImageOF, RawImage fourierImageUF,
            out RawImage fourierImageOFResult, out RawImage fourierImageUFResult)
        {
            int width = fourierImageOF.Descriptor.Width;
            int height = fourierImageOF.Descriptor.Height;
            fourierImageOFResult = new RawImage(width, height, RawImage.Encoding.Unsigned, 8, RawImage.Access.Write);
            fourierImageUFResult = new RawImage(width, height, RawImage.Encoding.Unsigned, 8, RawImage.Access.Write);

            using (var ofInputAccessor = fourierImageOF.GetReadAccess<byte>())
            using (var ufInputAccessor = fourierImageUF.GetReadAccess<byte>())
            using (var ofOutputAccessor = fourierImageOFResult.GetWriteAccess<byte>())
            using (var ufOutputAccessor = fourierImageUFResult.GetWriteAccess<byte>())
            {
                byte* ofInputPointer = (byte*)(void*)ofInputAccessor.Ptr(0);
                byte* ufInputPointer = (byte*)(void*)ufInputAccessor.Ptr(0);
                byte* ofOutputPointer = (byte*)(void*)ofOutputAccessor.Ptr(0);
                byte* ufOutputPointer = (byte*)(void*)ufOutputAccessor.Ptr(0);
                for (int i = 0; i < height; ++i)
                {
                    for (int j = 0; j < width; ++j)
                    {
                        //subtract the smaller intensity
                        byte common = Math.Min(ofInputPointer[j], ufInputPointer[j]);
                        // For example, OF 200 and UF 150 give a common value of 150, so the
                        // outputs are 50 and 0. At every pixel at least one output is 0, and
                        // subtracting the minimum cannot go below 0.
                        ofOutputPointer[j] = (byte)(ofInputPointer[j] - common);
                        ufOutputPointer[j] = (byte)(ufInputPointer[j] - common);
                    }

                    ofInputPointer += width;
                    ufInputPointer += width;
                    ofOutputPointer += width;
                    ufOutputPointer += width;
                }
            }
        }

        /// <summary>
        /// Pulls each axis back inside the stigmator's logical limits before setting it. Values
        /// already inside the limits are passed through unchanged.
        /// </summary>
        private void SetStigmatorWithRespectToLogLimits(Point<Voltage> stig)
        {
            Limits<Point<Voltage>> stigmatorLimits = beam.Stigmator.LogicalLimits;

            if (stig.X > stigmatorLimits.Max.X)
            {
                // An out-of-range value is replaced by the limit scaled by 0.999. For example, a
                // maximum of 10 V gives 9.99 V.
                stig.X = stigmatorLimits.Max.X * 0.999;
                LogWarning("algorithm requested to set stigmator value beyond limits, lowering X to limits.");
            }

            if (stig.Y > stigmatorLimits.Max.Y)
            {
                stig.Y = stigmatorLimits.Max.Y * 0.999;
                LogWarning("algorithm requested to set stigmator value beyond limits, lowering Y to limits.");
            }

            if (stig.X < stigmatorLimits.Min.X)
            {
                stig.X = stigmatorLimits.Min.X * 0.999;
                LogWarning("algorithm requested to set stigmator value beyond limits, raising X to limits.");
            }

            if (stig.Y < stigmatorLimits.Min.Y)
            {
                stig.Y = stigmatorLimits.Min.Y * 0.999;
                LogWarning("algorithm requested to set stigmator value beyond limits, raising Y to limits.");
            }

            // try to set new stig, sometimes this is still beyond limits. Will supress any exception and notify user
            try
            {
                beam.Stigmator.TargetValue = new Point<Voltage>(stig.X, stig.Y);
            }
            catch (System.Exception ex)
            {
                // The exception is logged and not rethrown, so the correction loop continues with
                // its next measurement.
                LogException(ex, "Failed to set stigmator value {0}", stig);
            }
        }

        /// <summary>
        /// Returns only the part of a detector-mode frame that lies inside acquisitionRectangle, so
        /// PrepareScanning must have run first. The scan is restarted first when a new frame is
        /// requested.
        /// </summary>
        private RawImage GetImage(bool getNewFrame)
        {
            if (getNewFrame)
            {
                beam.Scanning.RestartScan();
            }

            AdornedImage acquisitionAdornedImage = dataSource.GetImage(GetImageValidation.DetectorMode, 1, 10.0);
            AdornedImage acquisitionRectangleAdornedImage =
                Infrastructure.Utilities.Conversions.Copy(acquisitionAdornedImage, acquisitionRectangle);
            // Only the full-frame image is disposed; the returned RawImage belongs to the cropped
            // copy.
            acquisitionAdornedImage.Dispose();
            RawImage image = acquisitionRectangleAdornedImage.Image;
            return image;
        }

        private void NotifyStartabilityChange()
        {
        }

        private void SetProgress(double value)
        {
            Progress = value;
        }

        private void LogException(Exception exception, string format, params object[] formatParameters)
        {
            Infrastructure.Logging.Logger.LogException(exception, format, formatParameters);
        }

        private void LogWarning(string format, params object[] formatParameters)
        {
            Infrastructure.Logging.Logger.Log(Infrastructure.Logging.Severity.Warning, format, formatParameters);
        }

        private void LogInformation(string format, params object[] formatParameters)
        {
            Infrastructure.Logging.Logger.Log(Infrastructure.Logging.Severity.Info, format, formatParameters);
        }

        /// <summary>
        /// Trace messages are written at Info severity, the same as LogInformation.
        /// </summary>
        private void LogTrace(string format, params object[] formatParameters)
        {
            Infrastructure.Logging.Logger.Log(Infrastructure.Logging.Severity.Info, format, formatParameters);
        }
        
        /// <summary>
        /// Every stage of the analysis is written as a .tif file named after its description and
        /// iteration.
        /// </summary>
        private void StoreDebugImage(string imageDescription, RawImage image)
        {
            WriteImageOnDisk(image, imageDescription + ".tif");
        }

        /// <summary>
        /// The offset is read only when the stigmator is an IElectronBeamStigmator whose
        /// AutoRotationOffset is available. Otherwise the function returns 0.
        /// </summary>
        private double ReadStigmatorRotationOffset()
        {
            // rotation offset can be determined if the stigmator is present and it has this property
            IElectronBeamStigmator electronBeamStigmator = beam.Stigmator as IElectronBeamStigmator;
            if (electronBeamStigmator != null && electronBeamStigmator.AutoRotationOffset.IsAvailable)
            {
                return electronBeamStigmator.AutoRotationOffset.ActualValue.GetValue(AngleUnit.Radian);
            }

            // rotation offset cannot be determined, go back to default value
            return 0.0;
        }

        public Interfaces.Structures.IReducedAreaLocation CoerceReducedAreaLocation(
            Interfaces.Structures.IReducedAreaLocation reducedAreaLocation,
            Interfaces.Structures.IImageResolution resolution)
        {
            // calculate reduced area location in pixels based on desired resolution
            Rectangle reducedAreaRectanglePixels =
                AutoFunctionLibrarySem.Infrastructure.Utilities.TypeConvertor.GetReducedAreaLocationInPixels(
                    reducedAreaLocation, resolution);

            int size = Math.Min(reducedAreaRectanglePixels.Width, reducedAreaRectanglePixels.Height);

            // if it's rectangular, it will coerce the reduced area to square
            //     the area will have the same top left position, but it will be scaled to size
            if (reducedAreaRectanglePixels.Width != reducedAreaRectanglePixels.Height)
            {
                // reduced area must be specified in pixels
                var rectangleLeftTopPixel = (int)((resolution.Width - 1) * reducedAreaLocation.Left);
                var rectangleLeftTopLine = (int)((resolution.Height - 1) * reducedAreaLocation.Top);

                // calculate the new relative parameters of the corrected size rectangle
                var newLeft = reducedAreaLocation.Left;
                var newTop = reducedAreaLocation.Top;
                // Relative edges are measured against the last pixel and line index, width − 1 and
                // height − 1, matching how the corner was converted.
                var newRight = (double)(rectangleLeftTopPixel + size - 1) / (resolution.Width - 1);
                var newBottom = (double)(rectangleLeftTopLine + size - 1) / (resolution.Height - 1);

                // set the corrected size rectangle
                return new Infrastructure.Structures.ReducedAreaLocation(newLeft, newTop, newRight, newBottom);
            }

            return reducedAreaLocation;
        }

        /// <summary>
        /// Uses the beamType field set by Execute. Electron-beam working distance is set through
        /// the no-degauss property, and ion-beam working distance through the plain target value.
        /// </summary>
        public void SetWorkingDistance(Length value)
        {
            // In all-stages dual beam systems we can not try degaussing (changing WD is a lens current change). 
            if (beamType == BeamType.Electron)
            {
                beam.WorkingDistance.TargetValueNoDegauss = value;
            }
            else
            {
                beam.WorkingDistance.TargetValue = value;
            }
        }
        #endregion
    }
}

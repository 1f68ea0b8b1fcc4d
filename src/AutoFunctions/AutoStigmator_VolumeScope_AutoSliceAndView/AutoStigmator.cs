using System;
using System.Drawing;
using System.Linq;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope_AutoSliceAndView.Settings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope_AutoSliceAndView
{
    /// <summary>
    /// All instances share the static scan-rotation counter; all other state belongs to the
    /// instance and is rebuilt on each run.
    /// </summary>
    internal class AutoStigmator : AutoFunction<AutoStigmatorSettings>
    {
        /// <summary>
        /// Shared by every instance and kept between runs: when AutoScanRotation90Degs is set, each
        /// run adds 90 and wraps after 270, so successive runs use 90, 180, 270, 0, 90 degrees,
        /// starting at 90 on the first run.
        /// </summary>
        private static int autoScanRotation90Degs = 0;

        /// <summary>
        /// Holds the latest sweep for each axis, index 0 for X and 1 for Y; StigExecution replaces
        /// the array and DoStigCycle overwrites its entries on every iteration, so after a run it
        /// shows only the last sweep of each axis.
        /// </summary>
        public Results[] results { get; private set; }

        /// <summary>
        /// Looked up in Microscope.Beams on each access, so it follows the current
        /// settings.BeamType.
        /// </summary>
        protected IBeam Beam
        {
            get
            {
                return this.Microscope.Beams[this.settings.BeamType];
            }
        }

        /// <summary>
        /// Loads the default settings so Settings is set before any run.
        /// </summary>
        public AutoStigmator() { this.ResetSettings(); }

        /// <summary>
        /// Puts back only the stigmator; the finally block in StartInternal restores the other beam
        /// and scan state.
        /// </summary>
        private void RestoreoriginalSettings(DoublePair oldStigmator) { this.Beam.Stigmator.TargetValue = oldStigmator.ToCommonPoint<Voltage>(); }

        /// <summary>
        ///   Resets settings to defaults
        /// </summary>
        public override void ResetSettings()
        {
            // The settings resource name is the settings type's namespace followed by
            // .AutoStigmator.xml.
            this.Settings = new AutoStigmatorSettings(
                string.Format(
                    "{0}.AutoStigmator.xml", typeof(AutoStigmatorSettings).Namespace));
        }

        // Main function

        protected override AutoFunctionResult StartInternal()
        {
            // Read once, so every ImageDataSource call in this run, including those in finally,
            // uses the same display.
            int displayIndex = DisplayIndex;

            // Logs the fixed tuning constants of LocalSettings with the run.
            Logger.LogObject(new LocalSettings());

            System.Diagnostics.Stopwatch wholeTimer = new System.Diagnostics.Stopwatch();
            wholeTimer.Start();

            // These reads happen before try, so if one fails nothing has been changed yet and
            // nothing needs restoring; each value is written back in finally.
            var lineIntegration = this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            // The starting stigmator is the restore value on abort or error, and also the search
            // start unless StartFromCenter is set.
            var originalStigmator = ((System.Windows.Point)this.Beam.Stigmator.TargetValue).ToDoublePair();
            var originalHFW = this.Beam.HorizontalFieldWidth.TargetValue;
            var originalScanRotation = this.Beam.ScanRotation.TargetValue;

            ScanSettings originalReducedAreaScanSettings = this.ImageDataSource(this.settings.BeamType, displayIndex).ReadReducedAreaScanSettings();
            ScanSettings originalFullFrameScanSettings = this.ImageDataSource(this.settings.BeamType, displayIndex).ReadCurrentScanSettings();

            try
            {
                // Acquisition is stopped while scan settings, field width and rotation change;
                // FindIdealStigmator starts it again.
                this.ImageDataSource(this.settings.BeamType, displayIndex).StopAcquiring();

                // The stig scan settings start from a clone of the saved reduced-area settings, so
                // the saved copy stays intact for restoring in finally.
                ScanSettings stigScanSettings = (ScanSettings)originalReducedAreaScanSettings.Clone();
                stigScanSettings.DwellTime = new Time(this.settings.DwellTime);
                stigScanSettings.NumberOfFrames = this.settings.FrameCount;
                // More than one frame means the frames are integrated; a single frame uses no
                // filter.
                if (stigScanSettings.NumberOfFrames != 1)
                    stigScanSettings.Filter = FilterType.FrameIntegration;
                else
                    stigScanSettings.Filter = FilterType.None;

                stigScanSettings.LineIntegration = this.settings.LineIntegration;
                stigScanSettings.ColorDepth = this.settings.Resolution.BitDepth;
                stigScanSettings.ScanResolution = new Fei.Applications.SAL.ScanResolution(this.settings.Resolution.Width, this.settings.Resolution.Height);

                IReducedAreaLocation reducedAreaLocation;
                // Replaces the fixed position of the reduced area with a random one, drawn anew on
                // each run.
                if (this.settings.IsPositionRandom)
                {
                    // rangeX is the free span left when the same Left margin is kept on both
                    // sides, so offsetX falls in [Left, 1 - Left - Width). For example, Left 0.1
                    // and Width 0.2 give rangeX 0.6 and offsetX between 0.1 and 0.7, so offset
                    // plus width stays below 0.9.
                    double rangeX = 1 - 2 * this.settings.ReducedAreaLocation.Left - this.settings.ReducedAreaLocation.Width;
                    double rangeY = 1 - 2 * this.settings.ReducedAreaLocation.Top - this.settings.ReducedAreaLocation.Height;

                    Random rand = new Random();
                    double offsetX = this.settings.ReducedAreaLocation.Left + rangeX * rand.NextDouble();
                    double offsetY = this.settings.ReducedAreaLocation.Top + rangeY * rand.NextDouble();

                    reducedAreaLocation = this.settings.ReducedAreaLocation.CopyWithOffset(offsetX, offsetY);
                }
                else
                    reducedAreaLocation = this.settings.ReducedAreaLocation;

                // The same location is later converted to pixels of settings.Resolution and used
                // for every grab.
                stigScanSettings.ReducedArea = reducedAreaLocation.ToWindowsRect();

                this.ImageDataSource(this.settings.BeamType, displayIndex).ApplyCurrentScanSettings(stigScanSettings);//use smaller reduced area

                // A null or zero HFW setting keeps the current field width.
                if (this.settings.HFW != null && this.settings.HFW != 0)
                    BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoStigmator", this.Beam, new Length((double)this.settings.HFW));

                // A fixed ScanRotation is applied only when 90-degree cycling is off; with cycling
                // on, the cycled angle is used instead.
                if (this.settings.ScanRotation != null && !this.settings.AutoScanRotation90Degs)
                    this.Beam.ScanRotation.TargetValue = new Angle((double)this.settings.ScanRotation);

                if (this.settings.AutoScanRotation90Degs)
                {
                    autoScanRotation90Degs += 90;
                    // The test uses 271 so that 270 is kept, and the next step, 360, becomes 0.
                    if (autoScanRotation90Degs > 271)
                        autoScanRotation90Degs = 0;
                    this.Beam.ScanRotation.TargetValue = new Angle((double)autoScanRotation90Degs, AngleUnit.Degree);
                }

                // The rectangle is the reduced area in pixels of the stig resolution, which
                // GetImage passes to every grab.
                this.FindIdealStigmator(displayIndex, new DoublePair(originalStigmator), reducedAreaLocation.GetReducedAreaLocationInPixels(this.settings.Resolution));

                // On success the stigmator is not restored, so the value the search left stays as
                // the result.
                return AutoFunctionResult.Ok;
            }
            catch (AutoFunctionLibrarySem.Infrastructure.Structures.AbortException)
            {
                // An abort restores the stigmator and reports Abort instead of throwing; this
                // catch must come before the general one.
                this.RestoreoriginalSettings(originalStigmator);
                return AutoFunctionResult.Abort;
            }
            catch (System.Exception)
            {
                // Any other error also restores the stigmator, then rethrows once finally has run.
                this.RestoreoriginalSettings(originalStigmator);
                throw;
            }
            finally
            {
                // Runs on success, abort and error alike, restoring rotation, field width, both
                // scan settings and line integration, which DoStigCycle may have doubled.
                this.ImageDataSource(this.settings.BeamType, displayIndex).StopAcquiring();
                this.Beam.ScanRotation.TargetValue = originalScanRotation;
                BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoStigmator", this.Beam, originalHFW);
                // Reduced-area settings are restored before the full-frame ones are reapplied.
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(this.ImageDataSource(this.settings.BeamType, displayIndex), originalReducedAreaScanSettings);
                this.ImageDataSource(this.settings.BeamType, displayIndex).ApplyCurrentScanSettings(originalFullFrameScanSettings);
                this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = lineIntegration;

                wholeTimer.Stop();
                // Hundredths come from Milliseconds / 10; for example, 2 min 5.347 s elapsed is
                // logged as 00:02:05.34.
                string formattedTime = string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    wholeTimer.Elapsed.Hours, wholeTimer.Elapsed.Minutes, wholeTimer.Elapsed.Seconds, wholeTimer.Elapsed.Milliseconds / 10);
                Logger.Log("AutoStigmator - total time:" + formattedTime);
            }
        }

        #region Find Ideal stigmator

        /// <summary>
        /// quadIndex receives the display index from StartInternal.
        /// </summary>
        private void FindIdealStigmator(int quadIndex, DoublePair stig0, Rectangle rect)
        {
            this.ImageDataSource(this.settings.BeamType, quadIndex).StartAcquiring();

            // StartFromCenter ignores the current stigmator and searches from zero.
            if (this.settings.StartFromCenter)
                stig0 = new DoublePair(); // This new constructor zeroes doublePair.

            double stigmationStep = this.settings.StigmationStep;

            //// for cycle add, because there may be some noise
            for (int repeatStep = 0; repeatStep < this.settings.RepeatCount; repeatStep++)
            {
                // Each repetition checks for abort first, then reports progress as the share of
                // repetitions done, e.g. 1 of 4 gives 0.25.
                this.AbortIfRequested();
                this.Progress = (double)repeatStep / this.settings.RepeatCount;

                // repeat as many times as is needed. Be hardware friendly. Start with longer repetition cycle step and shorter the step ramge.

                StigResult stigResult = this.StigExecution(quadIndex, stig0, rect, stigmationStep, repeatStep);
                // Stops the repetitions on any result other than Ok or Ready; StigExecution has
                // already set the stigmator to the failed sweep's returned value, which for a Fail
                // is that sweep's starting value.
                if (stigResult.result != ReturnResult.Ok && stigResult.result != ReturnResult.Ready)
                {
                    // fail so next attemp is less likely to succeed. end directly
                    Logger.Log("AutoStigmator - execution of repetition cycle {0} ended with result {1}, termination repetitions", repeatStep, stigResult.result);
                    break;
                }

                // Each repetition shrinks the step by RepeatStepLoweringCoefficient, e.g. step 10
                // with coefficient 0.5 gives 10, 5 and 2.5 over three repetitions.
                stigmationStep *= this.settings.RepeatStepLoweringCoefficient;
                stig0 = stigResult.stig;  // result of one cycle is starting point in the next cycle loop.
            }

            // Progress also reaches 1.0 after a break or when RepeatCount is 0.
            this.Progress = 1.0;

            this.ImageDataSource(this.settings.BeamType, quadIndex).StopAcquiring();
        }

        /// <summary>
        /// Runs the X sweep and then the Y sweep, with the Y sweep starting from the X result, and
        /// finally writes the combined value to the stigmator.
        /// </summary>
        private StigResult StigExecution(int quadIndex, DoublePair stig0, Rectangle rect, double stigmationStep, int repeatStep)
        {
            StigResult stigResult = new StigResult();

            // With Steps 8 and Levels 1, each axis gets one DoStigCycle call built on 8-sample
            // sweeps.
            int stepCount = LocalSettings.Steps;
            int levels = LocalSettings.Levels;

            double step = stigmationStep;
            double sensitivityRatio = LocalSettings.SensitivityRatio; // local max is declared if smaller segment gets below this ratio

            DoublePair actualStig = stig0;

            // Starts with fresh Results whose arrays are null; DoStigCycle fills index 0 for X and
            // 1 for Y.
            this.results = new Results[] { new Results(), new Results() };

            // First HOR scan

            double stepScan = step;
            // A Fail on any X level stops further X levels and also skips the whole Y sweep, since
            // both loops test the last result.
            for (int repeatLevel = 0; repeatLevel < levels && stigResult.result == ReturnResult.Ok; repeatLevel++)
            {
                Logger.Log("AutoStigmator - X Level{0}; stig x={1} (step={2})", repeatLevel, actualStig.x, stepScan);

                stigResult = this.DoStigCycle(quadIndex, stepCount, actualStig, new DoublePair(stepScan, 0), rect, repeatLevel, 0);
                actualStig = stigResult.stig;
                // Later X levels divide the step by SensitivityRatio (1.5); with Levels 1 there is
                // no later level.
                stepScan /= sensitivityRatio;
            }

            // Then VER scan

            this.Progress = ((double)(repeatStep * 2 + 1) / (this.settings.RepeatCount * 2));

            stepScan = step;
            for (int repeatLevel = 0; repeatLevel < levels && stigResult.result == ReturnResult.Ok; repeatLevel++)
            {
                Logger.Log("AutoStigmator - Y Level{0}; stig y={1} (step={2})", repeatLevel, actualStig.y, stepScan);

                stigResult = this.DoStigCycle(quadIndex, stepCount, actualStig, new DoublePair(0, stepScan), rect, repeatLevel, 1);
                actualStig = stigResult.stig;
                // Later Y levels halve the step; with Levels 1 this has no effect.
                stepScan /= 2;
            }

            // The combined X and Y result is written back and sent to the stigmator, clamped to
            // the logical limits, whether or not a cycle failed.
            stigResult.stig = actualStig;

            this.SetStigmatorWithRespectToLogLimits("AutoStigmator", stigResult.stig.ToCommonPoint<Voltage>());

            return stigResult;
        }

        /// <summary>
        /// Rejects a peak whose neighbourhood is too flat. It sums the squared differences from the
        /// peak over maxIndex ± delta, takes the root, divides by the peak value, and fails below
        /// MinimumDistributionWidth / 100 (0.02). For example, a peak of 1.0 with four neighbours
        /// at 0.995 gives sqrt(4 × 0.000025) = 0.01, which fails. Any exception, such as an index
        /// outside the array, counts as unreliable.
        /// </summary>
        private bool TestReliability(double[] sharpness, int maxIndex, int delta)
        {
            try
            {
                double criteriaDiff = 0;
                // The peak sample itself adds zero to the sum.
                for (int i = maxIndex - delta; i <= maxIndex + delta; i++)
                {
                    double difference = sharpness[i] - sharpness[maxIndex];
                    criteriaDiff += difference * difference;
                }
                criteriaDiff = Math.Sqrt(criteriaDiff);
                double ratio = criteriaDiff / sharpness[maxIndex];

                if (ratio < LocalSettings.MinimumDistributionWidth / 100)
                {
                    Logger.Log(Severity.Warning, "AutoStigmator - Reliability failed for small distribution {0:F3}; requested {1:F3}", ratio, LocalSettings.MinimumDistributionWidth / 100);
                    return false;
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "AutoStigmator - TestReliability Exception");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sweeps maxlen samples along stigStep around centerStig for up to 15 iterations. A flat curve
        /// or an unreliable peak widens the step by 1.5. A peak at either edge moves the centre
        /// toward it. A clear inner peak is refined by a quadratic fit. If no iteration succeeds,
        /// the result is Fail and the starting value initialStig is returned.
        /// </summary>
        private StigResult DoStigCycle(int quadIndex, int maxlen, DoublePair initialStig, DoublePair stigStep, Rectangle rect, int level, int directionIndex)
        {
            // stig starts at zero and result at its default; only the exhaustion path at the end
            // sets Fail.
            StigResult stigResult = new StigResult();

            DoublePair centerStig = initialStig;
            int repeatHitrange = 0;
            bool gotIt = false;

            DoublePair lastGoodPeakStig = new DoublePair();
            // Allows one line-integration doubling per DoStigCycle call; the raised value stays in
            // effect for later sweeps until StartInternal restores it.
            int lineIntegrationMultiplier = 1;

            int nummax = 15;  // Maximum number of iterations on any level.
            for (int currentLoopIteration = 0; currentLoopIteration < nummax; currentLoopIteration++)
            {
                this.AbortIfRequested();

                // Each of the up to 15 iterations adds 1/15 of one axis sweep's share of the total
                // progress.
                this.Progress += (1.0 / nummax) / (this.settings.RepeatCount * 2);

                // New arrays are made on each iteration, so results holds this iteration's data
                // and later sweeps do not overwrite it.
                double[] sharpnessCriteriaData = new double[maxlen];
                double[] sharpnessCriteriaX = new double[maxlen];
                double[] sharpnessCriteriaY = new double[maxlen];

                int outOfLimits = this.CollectSharpnessData(
                    quadIndex,
                    maxlen,
                    centerStig,
                    stigStep,
                    rect,
                    ref sharpnessCriteriaData,
                    ref sharpnessCriteriaX,
                    ref sharpnessCriteriaY);

                this.results[directionIndex].measured = sharpnessCriteriaData;
                this.results[directionIndex].measuredX = sharpnessCriteriaX;
                this.results[directionIndex].measuredY = sharpnessCriteriaY;
                this.results[directionIndex].level = level;
                this.results[directionIndex].iteration = currentLoopIteration;

                // max position of measured values
                double maxValue = 0.0;
                double minValue = 1e45;
                int maxIndex = 0;

                // Scores are normalized so the maximum is 1.0; on ties the first index wins
                // because of the strict comparison.
                for (int loopCounter = 0; loopCounter < maxlen; loopCounter++)
                {
                    if (this.results[directionIndex].measured[loopCounter] > maxValue)
                    {
                        maxValue = this.results[directionIndex].measured[loopCounter];
                        maxIndex = loopCounter;
                    }
                    if (this.results[directionIndex].measured[loopCounter] < minValue)
                    {
                        minValue = this.results[directionIndex].measured[loopCounter];
                    }
                }

                // Flat-curve test. Since the stretched maximum is 1.0, this asks whether the
                // stretched minimum exceeds 0.8, which means every raw score is above 96% of the
                // raw maximum (1 - 0.04 × 5 = 0.8).
                if (minValue / maxValue > LocalSettings.MinimumRelativePeakHeight)
                {
                    repeatHitrange = repeatHitrange + 1;
                    // Widens the sweep by SensitivityRatio around the same centre, e.g. a step of
                    // 10 becomes 15.
                    stigStep = stigStep * LocalSettings.SensitivityRatio;

                    // Remove the bogus previous results to guarantee that offset gets changed.
                    this.results[directionIndex].regression = null;

                    // The first flat curve in this call doubles line integration if it is below 64
                    // and resamples at once, with the wider step and the higher line integration.
                    // Later flat curves, or a line integration already at 64 or more, fall through
                    // to the next check.
                    if (lineIntegrationMultiplier < 2)
                    {
                        lineIntegrationMultiplier = lineIntegrationMultiplier * 2;
                        int lineIntegration = this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
                        if (lineIntegration < 64)
                        {
                            this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = lineIntegration * 2;
                            Logger.Log("AutoStigmator - Try to slow down x{0} with line integration.", lineIntegrationMultiplier);
                            continue;
                        }
                    }

                    if (!gotIt)
                        Logger.Log("AutoStigmator - Increase range to {0} level ({1}) flat peak (check 'MinimumRelativePeakHeight'?)", stigStep, repeatHitrange);
                    else
                    {
                        // end cycle from here for this level only!
                        Logger.Log("AutoStigmator - Use last good peak {0} for having flat peak", lastGoodPeakStig);
                        stigResult.stig = lastGoodPeakStig;
                        return stigResult; // total ending for this level.
                    }
                }
                else if (maxIndex > 1 && maxIndex < (maxlen - 2))
                {
                    double positionAdj = 0.0;
                    int delta = 2;
                    // delta is 3 only when three samples exist on both sides, e.g. maxIndex 3 or 4
                    // of 8; otherwise the fit uses 5 points.
                    if (Math.Min(maxIndex, maxlen - 1 - maxIndex) > 2)
                        delta = 3;
                    DoublePair stig;

                    if (this.TestReliability(this.results[directionIndex].measured, maxIndex, delta))
                    {
                        QuadraticLeastSquareRegression reg = new QuadraticLeastSquareRegression();
                        // Fits a quadratic to the 2·delta+1 points centred on the peak, with x
                        // counted in samples from maxIndex.
                        for (int i = maxIndex - delta; i <= maxIndex + delta; i++)
                        {
                            reg.AddPoints(i - maxIndex, this.results[directionIndex].measured[i]);
                        }

                        // This is the vertex formula -b/(2a) applied to the fit, giving the peak's
                        // offset in samples from maxIndex.
                        positionAdj = -reg.bTerm() / (2 * reg.aTerm());

                        // The fitted curve is evaluated at every sample and stored in results next
                        // to the measured data.
                        this.results[directionIndex].regression = new double[maxlen];
                        for (int i = 0; i < maxlen; i++)
                            this.results[directionIndex].regression[i] = reg.getPredictedY(i - maxIndex);

                        // The fitted peak in sample units is maxIndex + positionAdj; sample i was
                        // taken at centerStig + (i - maxlen/2) * stigStep. For example, with maxlen 8,
                        // maxIndex 5 and positionAdj 0.3, the result is centerStig + 1.3 * stigStep.
                        stig = centerStig - stigStep * (maxlen / 2) + stigStep * (positionAdj + maxIndex);
                    }
                    else
                    {
                        // An unreliable peak widens the sweep by SensitivityRatio and resamples
                        // around the same centre.
                        stigStep = stigStep * LocalSettings.SensitivityRatio;
                        repeatHitrange++;

                        Logger.Log("AutoStigmator - Increase range to {0} ({1}) - no reliability", stigStep, repeatHitrange);
                        continue;  // next iteration
                    }

                    // Check stability of the peak position.

                    if (repeatHitrange > 0)
                    {
                        stigStep = stigStep / LocalSettings.SensitivityRatio;

                        // One more sectioning with smaller step:
                        centerStig = stig;

                        Logger.Log("AutoStigmator - Decrease range to {0} ({1}) for good peak", stigStep, repeatHitrange);

                        gotIt = true;
                        lastGoodPeakStig = stig;
                        Logger.Log("AutoStigmator - OK ENOUGH at position:{0} for wd={1} (loop {2})", positionAdj + maxIndex, stig, currentLoopIteration);
                        stigResult.stig = stig;
                        return stigResult;
                    }
                    else
                    {
                        // OK there is no need to repeat.
                        Logger.Log("AutoStigmator - OK at position:{0} for wd={1} (loop {2})", positionAdj + maxIndex, stig, currentLoopIteration);
                        // When no earlier widening or shift happened in this call, the first
                        // sweep's fit is accepted directly.
                        stigResult.stig = stig;
                        return stigResult;
                    }
                }
                else if (maxIndex < 2)
                {
                    // Peak at the low edge (index 0 or 1). If more than one sample fell outside
                    // the limits, the swept axis is pinned to its minimum logical limit and the
                    // other axis keeps centerStig.
                    if (outOfLimits > 1)
                    {
                        DoublePair stigMins = this.GetStigMins();
                        stigResult.stig = centerStig;
                        if (directionIndex == 0)
                            stigResult.stig.x = stigMins.x;
                        else
                            stigResult.stig.y = stigMins.y;

                        Logger.Log("AutoStigmator - OK at MIN position (out of limits):{0} for wd={1} (loop {2})", 0, stigResult.stig, currentLoopIteration);
                        return stigResult;
                    }

                    // Otherwise the centre moves down by maxlen / 3 steps (8 / 3 = 2 in integer
                    // division), the step widens by 1.5 and the sweep repeats.
                    centerStig = centerStig - stigStep * (maxlen / 3);
                    this.results[directionIndex].regression = null;
                    repeatHitrange++;
                    stigStep = stigStep * LocalSettings.SensitivityRatio;
                    Logger.Log("AutoStigmator - Left max at:{0} for new wd={1} (loop {2})", maxIndex, centerStig, currentLoopIteration);
                    Logger.Log("AutoStigmator - Increase range to {0} ({1}) (left)", stigStep, repeatHitrange);
                }
                else
                {
                    // Peak at the high edge (index maxlen - 2 or above). Here more than two
                    // skipped samples are needed before the swept axis is pinned to its maximum
                    // limit.
                    if (outOfLimits > 2)
                    {
                        DoublePair stigMaxs = this.GetStigMaxs();
                        stigResult.stig = centerStig;
                        if (directionIndex == 0)
                            stigResult.stig.x = stigMaxs.x;
                        else
                            stigResult.stig.y = stigMaxs.y;

                        Logger.Log("AutoStigmator - OK at MAX position (out of limits):{0} for wd={1} (loop {2})", maxlen, stigResult.stig, currentLoopIteration);
                        return stigResult;
                    }

                    // Otherwise the centre moves up by two steps for maxlen 8 and the sweep
                    // widens, mirroring the low-edge case.
                    centerStig = centerStig + stigStep * (maxlen / 3);
                    repeatHitrange++;
                    stigStep = stigStep * LocalSettings.SensitivityRatio;
                    this.results[directionIndex].regression = null;
                    Logger.Log("AutoStigmator - Right max at:{0} for new wd={1} (loop {2})", maxIndex, centerStig, currentLoopIteration);
                    Logger.Log("AutoStigmator - Increase range to {0} ({1}) (right)", stigStep, repeatHitrange);
                }
            }

            // All 15 iterations ended without a fit or a limit result, so Fail is returned with
            // the starting value. This stops the remaining levels in StigExecution and the
            // repetitions in FindIdealStigmator.
            Logger.Log(Severity.Warning, "AutoStigmator - Failed and return original wd:{0}", initialStig);
            stigResult.result = ReturnResult.Fail;
            stigResult.stig = initialStig;
            return stigResult;
        }

        /// <summary>
        /// Fills the three score arrays for a sweep starting half a sweep below initialStig. A position
        /// outside the logical limits is not imaged and scores 0. Abort propagates; any other error
        /// is logged and rethrown. Returns the number of skipped positions.
        /// </summary>
        private int CollectSharpnessData(
            int quadIndex, int maxlen, DoublePair initialStig, DoublePair stigStep, Rectangle rect, ref double[] sharpnessData, ref double[] sharpnessX, ref double[] sharpnessY)
        {
            // Counts skipped samples; DoStigCycle uses the count to decide whether an edge peak
            // comes from the limits.
            int outOfLimits = 0;

            // For maxlen 8, half is 4 and the samples lie at initialStig + (i - 4) × stigStep for
            // i from 0 to 7, that is from -4 to +3 steps.
            int half = maxlen / 2;

            // PrepareStig leaves the stigmator on the first sample, so sample 0 needs no extra
            // move.
            DoublePair stigNext = this.PrepareStig(initialStig, stigStep, half);

            try
            {
                for (int i = 0; i < maxlen; i++)
                {
                    // The limit test is strict, so a position exactly on a limit counts as
                    // outside.
                    bool inLimits = this.StigmatorInLimits(stigNext);

                    if (inLimits)
                    {
                        // check for abort
                        this.AbortIfRequested();

                        Fei.Imaging.AdornedImage image = this.GetImage(quadIndex, rect);

                        // check for abort
                        this.AbortIfRequested();

                        // The image for sample i has already been grabbed at stigNext, so the
                        // stigmator is moved to the next sample position before the slower
                        // filtering and scoring. This lets the hardware settle while the CPU
                        // works.
                        this.SetStigmatorWithRespectToLogLimits("AutoStigmator", (stigNext + stigStep).ToCommonPoint<Voltage>());

                        this.GetCriteria(image, i, ref sharpnessData, ref sharpnessX, ref sharpnessY);
                    }
                    else
                    {
                        // A skipped sample is neither imaged nor moved to; it scores 0, which
                        // becomes -4 after normalization.
                        outOfLimits++;
                        this.GetCriteria(null, i, ref sharpnessData, ref sharpnessX, ref sharpnessY);
                    }

                    stigNext += stigStep;
                }
            }
            catch (AbortException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                Logger.LogException(ex, "AutoStigmator - Exception");
                throw;
            }

            //// Normalize criteria taking max (0-100%) & inverse

            this.NormalizeCriteria(maxlen, ref sharpnessData, ref sharpnessX, ref sharpnessY);

            if (outOfLimits > 0)
                Logger.Log(Severity.Warning, "AutoStigmator - OutOfLimits:{0}", outOfLimits);
            return outOfLimits;
        }

        /// <summary>
        /// Scales each array by its own maximum, so the best sample becomes 1.0, then stretches the
        /// gap below 1 by five: a score of 0.9 becomes 0.5, 0.8 becomes 0 and 0.7 becomes -0.5. The
        /// three arrays are scaled independently of each other.
        /// </summary>
        private void NormalizeCriteria(int maxlen, ref double[] sharpnessData, ref double[] sharpnessX, ref double[] sharpnessY)
        {
            // Normalize criteria taking max (0-100%) & inverse
            double maxSharpness = sharpnessX.Max();
            for (int loopCounter = 0; loopCounter < maxlen; loopCounter++)
            {
                sharpnessX[loopCounter] = sharpnessX[loopCounter] / maxSharpness;
            }

            maxSharpness = sharpnessY.Max();
            for (int loopCounter = 0; loopCounter < maxlen; loopCounter++)
            {
                sharpnessY[loopCounter] = sharpnessY[loopCounter] / maxSharpness;
            }

            maxSharpness = sharpnessData.Max();
            for (int loopCounter = 0; loopCounter < maxlen; loopCounter++)
            {
                sharpnessData[loopCounter] = sharpnessData[loopCounter] / maxSharpness;
            }

            double stretchRatio = 5.0; // stretch of result so you have better conviction zero is flat the less you get the better focus you have

            for (int loopCounter = 0; loopCounter < maxlen; loopCounter++)
            {
                sharpnessData[loopCounter] = 1.0 - ((1.0 - sharpnessData[loopCounter]) * stretchRatio);
                sharpnessX[loopCounter] = 1.0 - ((1.0 - sharpnessX[loopCounter]) * stretchRatio);
                sharpnessY[loopCounter] = 1.0 - ((1.0 - sharpnessY[loopCounter]) * stretchRatio);
            }
        }

        /// <summary>
        /// A null image, used for skipped samples, scores 0 in all three arrays. Otherwise the
        /// image is filtered with Noising.Bilateral and scored with three L1-norm sharpness
        /// criteria. Only sharpnessData drives the peak search in DoStigCycle; the X and Y arrays
        /// are only stored in results.
        /// </summary>
        private void GetCriteria(AdornedImage image, int index, ref double[] sharpnessData, ref double[] sharpnessX, ref double[] sharpnessY)
        {
            if (image == null)
            {
                sharpnessData[index] = 0.0;
                sharpnessX[index] = 0.0;
                sharpnessY[index] = 0.0;
                return;
            }

            AdornedImage imagen = Noising.Bilateral(image, null, 1, 30.0, 1.0, 0.3, 0.7);
            // Math.Abs keeps the scores non-negative, so the later division by the maximum works
            // on magnitudes.
            sharpnessData[index] = Math.Abs(ImageQuality.SharpnessCriteria(imagen, ImageQuality.SharpnessCriteriaType.L1NormXY));
            sharpnessX[index] = Math.Abs(ImageQuality.SharpnessCriteria(imagen, ImageQuality.SharpnessCriteriaType.L1NormHorizontal));
            sharpnessY[index] = Math.Abs(ImageQuality.SharpnessCriteria(imagen, ImageQuality.SharpnessCriteriaType.L1NormVertical));
        }

        /// <summary>
        /// Walks the stigmator down from stig in stepCount + 2 steps with 12 ms pauses, going one
        /// step past the sweep start, then sets the start stig - stepCount × stigStep. For
        /// stepCount 4 it visits 0, -1, ..., -5 steps and ends at -4, so the start is reached by an
        /// upward move, the same direction the sweep then takes.
        /// </summary>
        private DoublePair PrepareStig(DoublePair stig, DoublePair stigStep, int stepCount)
        {
            for (int i = 0; i < stepCount + 2; i++)
            {
                this.SetStigmatorWithRespectToLogLimits("AutoStigmator", (stig - i * stigStep).ToCommonPoint<Voltage>());
                System.Threading.Thread.Sleep(12);
            }

            DoublePair stigNext = stig - stigStep * stepCount;

            this.SetStigmatorWithRespectToLogLimits("AutoStigmator", stigNext.ToCommonPoint<Voltage>());

            return stigNext;
        }

        /// <summary>
        /// Waits HardwareDelay (50 ms) after the last stigmator move, restarts the scan, then grabs
        /// the reduced area with the configured frame count.
        /// </summary>
        private AdornedImage GetImage(int quadIndex, Rectangle rect)
        {
            // Do not rely on that server is already restarted after move (Since beam is driven electronically).
            System.Threading.Thread.Sleep(AutoStigmator.LocalSettings.HardwareDelay);
            this.ImageDataSource(this.settings.BeamType, quadIndex).RestartScan();

            return AcquisitionHelper.GetImagePart(
                this.settings.BeamType,
                rect,
                quadIndex,
                this.settings.FrameCount,
                60.0,
                8,
                GetImageValidation.WithExpondingBeforeTimeStamp);
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Reports the stigmator's current target for the selected beam.
        /// </summary>
        protected override string GetAffectedParameterNamesAndValues()
        {
            return $"beam {this.settings.BeamType}: Stigmator = {this.Beam.Stigmator.TargetValue}";
        }

        /// <summary>
        /// Both axes must lie strictly inside the logical limits; for example, with limits -1 to 1,
        /// an x of exactly 1 counts as outside.
        /// </summary>
        private bool StigmatorInLimits(DoublePair value)
        {
            var limits = this.Beam.Stigmator.LogicalLimits;
            if (value.x > limits.Min.X && value.x < limits.Max.X)
                if (value.y > limits.Min.Y && value.y < limits.Max.Y)
                    return true;

            return false;
        }

        /// <summary>
        /// Returns the lower limit on both axes; DoStigCycle uses only the swept axis of it.
        /// </summary>
        protected DoublePair GetStigMins()
        {
            var limits = this.Beam.Stigmator.LogicalLimits;
            return new DoublePair(limits.Min.X, limits.Min.Y);
        }

        /// <summary>
        /// Returns the upper limit on both axes; DoStigCycle uses only the swept axis of it.
        /// </summary>
        protected DoublePair GetStigMaxs()
        {
            var limits = this.Beam.Stigmator.LogicalLimits;
            return new DoublePair(limits.Max.X, limits.Max.Y);
        }

        /// <summary>
        /// Clamps each axis to the logical limits on its own and logs a warning for each clamped
        /// axis, e.g. (1.5, -2) with limits -1 to 1 is set as (1, -1). A failing write is logged
        /// and swallowed, so the sweep goes on without stopping.
        /// </summary>
        protected void SetStigmatorWithRespectToLogLimits(string algorithmName, Point<Voltage> newValue)
        {
            // Keeps setting of stigmator within logical limits

            var limits = this.Beam.Stigmator.LogicalLimits;
            if (newValue.X > limits.Max.X)
            {
                newValue.X = limits.Max.X;
                Logger.Log(Severity.Warning, algorithmName + " - algorithm requested to set stigmator value beyond limits, lowering X to limits.");
            }

            if (newValue.Y > limits.Max.Y)
            {
                newValue.Y = limits.Max.Y;
                Logger.Log(Severity.Warning, algorithmName + " - algorithm requested to set stigmator value beyond limits, lowering Y to limits.");
            }

            if (newValue.X < limits.Min.X)
            {
                newValue.X = limits.Min.X;
                Logger.Log(Severity.Warning, algorithmName + " - algorithm requested to set stigmator value beyond limits, raising X to limits.");
            }

            if (newValue.Y < limits.Min.Y)
            {
                newValue.Y = limits.Min.Y;
                Logger.Log(Severity.Warning, algorithmName + " - algorithm requested to set stigmator value beyond limits, raising Y to limits.");
            }

            try
            {
                this.Beam.Stigmator.TargetValue = newValue;
            }
            catch (System.Exception ex)
            {
                Logger.LogException(ex, algorithmName + " - Failed to set stigmator value {0}, {1}", newValue.X.ToString(), newValue.Y.ToString());
            }
        }

        #endregion

        /// <summary>
        /// result starts at the enum's default and is set only to Fail, in DoStigCycle; stig starts
        /// at zero.
        /// </summary>
        private class StigResult
        {
            public ReturnResult result;
            public DoublePair stig = new DoublePair();
        }

        /// <summary>
        /// Public record of one axis sweep: the three normalized score arrays, the level and
        /// iteration that produced them, and the fitted curve, which DoStigCycle clears when a
        /// sweep is flat or shifted at an edge.
        /// </summary>
        public class Results
        {
            public int iteration;
            public int level;
            public int maxIndex;
            public double[] measured;
            public double[] measuredX;
            public double[] measuredY;
            public double[] regression;
            public double stig;

            public Results()
            {
            }

            /// <summary>
            /// Allocates zero-filled measured and regression arrays of the given length; the X and
            /// Y arrays stay null.
            /// </summary>
            public Results(int length)
            {
                this.measured = new double[length];
                this.regression = new double[length];
                for (int i = 0; i < length; i++)
                {
                    this.measured[i] = this.regression[i] = 0;
                }
            }
        }

        // experimental values that were left out of the settings panel 
        private class LocalSettings
        {
            public const int StartServerDelay = 0;
            /// <summary>
            /// Samples per sweep; it also sets the edge shift in DoStigCycle to 8 / 3 = 2 steps.
            /// </summary>
            public const int Steps = 8;
            public const int Levels = 1;           // number of level cycles
            /// <summary>
            /// Used as a percentage: TestReliability divides it by 100, giving 0.02.
            /// </summary>
            public const double MinimumDistributionWidth = 2;       // minimum distribution size from max criteria
            /// <summary>
            /// Compared with the stretched scores, so 0.8 here matches a raw min/max of 0.96.
            /// </summary>
            public const double MinimumRelativePeakHeight = 0.8;    // min/max peak height ration 
            /// <summary>
            /// Also the factor by which DoStigCycle widens the step, e.g. from 10 to 15.
            /// </summary>
            public const double SensitivityRatio = 1.5;            // local max is declared if smaller segment gets below this ratio
            public const int HardwareDelay = 50;                   // ms to let the HW move
            public const ImageQuality.SharpnessCriteriaType SharpnessCriteriaType = ImageQuality.SharpnessCriteriaType.L1NormXY;    // methodology for data focus criteria
        }
    }
}

using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope.Settings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Infrastructure;
using AutoFunctionLibrarySem.Interfaces.Structures;
using TypeConvertor = AutoFunctionLibrarySem.Infrastructure.Utilities.TypeConvertor;
using Voltage = Fei.Common.Quantities.Voltage;
using Point = Fei.Common.Quantities.Point<Fei.Common.Quantities.Voltage>;
using Length = Fei.Common.Quantities.Length;
using Angle = Fei.Common.Quantities.Angle;
using AngleUnit = Fei.Common.Quantities.AngleUnit;
using Time = Fei.Common.Quantities.Time;
using IScanning = Fei.Applications.SAL.IScanning;
using IBeam = Fei.Applications.SAL.Beams.IBeam;
using ScanSettings = Fei.Applications.SAL.ScanSettings;
using ScanResolution = Fei.Applications.SAL.ScanResolution;
using AdornedImage = Fei.Imaging.AdornedImage;


// ReSharper disable once CheckNamespace
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_VolumeScope
{
    /// <summary>
    /// Runs the stigmator search for the beam selected by settings.BeamType, on the display given
    /// by DisplayIndex.
    /// </summary>
    internal class AutoStigmator : AutoFunction<AutoStigmatorSettings>
    {
        #region LocalSettings

        /// <summary>
        /// Fixed tuning constants for the search; StartInternal logs an instance of this class, so
        /// the values appear in each run's log.
        /// </summary>
        private class LocalSettings
        {
            /// <summary>
            /// Delay between repeat statments
            /// </summary>
            public const int StartServerDelay = 0;

            /// <summary>
            /// Number of displacements at each sharpness measurement (integer between 1 and 32)
            /// </summary>
            public const int Steps = 8;

            /// <summary>
            /// Number of pre-measurements (integer between 1 and 8). Used to validate stage of determination of interesting range of voltage changing.
            /// </summary>
            public const int Levels = 1;

            /// <summary>
            /// Used as a percentage: TestReliability divides it by 100, so a peak window whose
            /// root-sum-square deviation from the peak is below 2% of the peak value is rejected.
            /// </summary>
            public const double MinimumDistributionWidth = 2.0;

            /// <summary>
            /// Ignore peaks with relative height under this number; increase this to have more reliable peaks and less artifacts, it will ignore or narrow bad peaks (0.01..0.99)
            /// </summary>
            public const double MinimumRelativePeakHeight = 0.8;

            /// <summary>
            /// Decide when to increase and decrease red area size; will use more time on flat region (1.01..1.99)
            /// </summary>
            public const double SensitivityRatio = 1.5;

            /// <summary>
            /// Hardware delay in milliseconds.
            /// </summary>
            public const int HardwareDelay = 50;

            /// <summary>
            /// Algorithm of evaluation image quality.
            /// </summary>
            public const ImageQuality.SharpnessCriteriaType SharpnessCriteriaType = ImageQuality.SharpnessCriteriaType.L1NormXY;
        }

        #endregion

        #region Fields/H8P1

        /// <summary>
        /// Carries the outcome of a direction pass or a repetition together with the stigmator pair
        /// it produced; result keeps its default unless DoStigCycle runs out of sweeps and sets
        /// Fail.
        /// </summary>
        class StigResult
        {
            public ReturnResult result;
            public DoublePair stig = new DoublePair();
        }

        /// <summary>
        /// Static, so shared by every instance; StartInternal resets it to zero at the start of
        /// each run.
        /// </summary>
        private static int autoScanRotation90Degs;

        /// <summary>
        /// Results of last action
        /// </summary>
        public class Results
        {
            /// <summary>
            /// level and iteration record which level, and which of the up to 15 sweeps of
            /// DoStigCycle, produced the stored arrays.
            /// </summary>
            public int level;
            public int iteration;
            /// <summary>
            /// measured holds the normalized combined sharpness per sample, and measuredX and
            /// measuredY hold the horizontal and vertical scores; regression holds the fitted
            /// parabola over all samples, or null when the last sweep found no usable peak.
            /// </summary>
            public double[] measured;
            public double[] measuredX;
            public double[] measuredY;
            public double[] regression;
            public double stig;
            public int maxIndex;

            /// <summary>
            /// Leaves all arrays null; StigExecution uses this form, so DoStigCycle assigns the
            /// arrays itself.
            /// </summary>
            public Results()
            {
            }

            /// <summary>
            /// Allocates measured and regression at the given length, zero-filled; measuredX and
            /// measuredY stay null.
            /// </summary>
            public Results( int length)
            {
                measured = new double[length];
                regression = new double[length];
                for (int i = 0; i < length; i++)
                    measured[i] = regression[i] = 0;
            }
        }
        /// <summary>
        /// Index 0 holds the X pass and index 1 the Y pass; replaced with fresh entries at the
        /// start of every StigExecution, so it reflects only the latest repetition.
        /// </summary>
        private Results[] _results;
        public Results[] results => _results;



        #endregion

        /// <summary>
        /// Looked up on each access from the microscope's beam collection using settings.BeamType.
        /// </summary>
        protected IBeam Beam => Microscope.Beams[settings.BeamType];

        public AutoStigmator()
        {
            ResetSettings();
        }

        public override void ResetSettings()
        {
            // Replaces the settings with a new AutoStigmatorSettings identified by the settings
            // type's namespace followed by AutoStigmator.xml.
            Settings = new AutoStigmatorSettings(typeof(AutoStigmatorSettings).Namespace + ".AutoStigmator.xml");
        }

        #region Run
        /// <summary>
        /// Returns Ok when the search completes and Abort on AbortException, and rethrows any other
        /// exception after restoring the stigmator; in every case the finally block restores
        /// acquisition, rotation, field width, scan settings and line integration.
        /// </summary>
        protected override AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionResult StartInternal()
        {
            autoScanRotation90Degs = 0;
            Logger.LogObject(new LocalSettings());
            // Times the whole run, including the restoration in finally, for the log line written
            // there.
            var sw = new Stopwatch();
            sw.Start();
            //get current params that will be changed
            var lineIntegration = Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            // The line integration, stigmator, field width, rotation, reduced-area settings and
            // full scan settings are all read before anything changes, so the finally block and
            // the restore calls can put them back.
            var oldStigmator = TypeConvertor.ToDoublePair(Beam.Stigmator.TargetValue);
            var oldHorFieldWidth = Beam.HorizontalFieldWidth.TargetValue;
            Angle oldRotation = Beam.ScanRotation.TargetValue;
            var oldReducedArea = ImageDataSource(settings.BeamType, DisplayIndex).ReadReducedAreaScanSettings();
            var oldScanSettings = ImageDataSource(settings.BeamType, DisplayIndex).ReadCurrentScanSettings();
            try
            {
                // Acquisition is stopped before the new scan settings are applied;
                // FindIdealStigmator starts it again.
                ImageDataSource(settings.BeamType, DisplayIndex).StopAcquiring();    
                // set scan settings
                var currentScanSettings = (ScanSettings)oldReducedArea.Clone();
                // A clone of the saved reduced-area settings is edited, so oldReducedArea stays
                // intact for the restore in finally.
                currentScanSettings.DwellTime = new Time(settings.DwellTime);
                currentScanSettings.NumberOfFrames = settings.FrameCount;
                // Several frames are averaged; a single frame is used unfiltered.
                if (currentScanSettings.NumberOfFrames != 1)
                    currentScanSettings.Filter = Fei.Applications.SAL.Imaging.FilterType.AveragingType;
                else
                    currentScanSettings.Filter = Fei.Applications.SAL.Imaging.FilterType.NoFilter;
                currentScanSettings.LineIntegration = settings.LineIntegration;
                currentScanSettings.ColorDepth = settings.Resolution.BitDepth;
                currentScanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);

                IReducedAreaLocation reducedRange = settings.ReducedAreaLocation;
                if (settings.IsPositionRandom)
                {
                    var random = new Random();
                    // The offset is a random left position in 0..(1 - Width) minus the current
                    // Left; e.g. Width 0.2, Left 0.1 and a draw of 0.5 give 0.5*0.8 - 0.1 = 0.3. Y
                    // uses Height and Top the same way.
                    var dilatationX = random.NextDouble()*(1 - reducedRange.Width) - reducedRange.Left;
                    var dilatationY = random.NextDouble() * (1 - reducedRange.Height) - reducedRange.Top;
                    reducedRange = reducedRange.CopyWithOffset(dilatationX, dilatationY);
                }
                // The possibly moved area becomes the scan's reduced area; the same area,
                // converted to pixels of settings.Resolution, is what FindIdealStigmator scores.
                currentScanSettings.ReducedArea = TypeConvertor.ToWindowsRect(reducedRange);
                ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(currentScanSettings);
                
                //set beam HFW
                if (settings.HFW != null && settings.HFW != 0)
                    BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoStigmator", Beam, new Length((double) settings.HFW));
                //set scan rotation
                if (settings.ScanRotation != null && !settings.AutoScanRotation90Degs)
                    Beam.ScanRotation.TargetValue = new Angle((double) settings.ScanRotation);
                //Orientation
                if (settings.AutoScanRotation90Degs)
                {
                    // Because the counter was reset to zero at the start of this run, this single
                    // increment gives 90, so the scan is rotated to 90 degrees.
                    autoScanRotation90Degs+= 90;
                    if (autoScanRotation90Degs > 271)
                        autoScanRotation90Degs = 0;
                    Beam.ScanRotation.TargetValue = new Angle(autoScanRotation90Degs, AngleUnit.Degree);
                }



                // Find ideal Stigmator
                FindIdealStigmator(DisplayIndex, new DoublePair(oldStigmator), TypeConvertor.GetReducedAreaLocationInPixels(reducedRange, settings.Resolution));
                // Reaching here means the search ran through; the stigmator stays at the value it
                // found and is not restored.
                return Interfaces.Types.AutoFunctionResult.Ok;
            }
            catch (AbortException)
            {
                // On abort only the stigmator is reset here; everything else is restored in
                // finally.
                RestoreoriginalSettings(oldStigmator);
                return Interfaces.Types.AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                // Restores the stigmator and rethrows, so the caller still sees the error.
                RestoreoriginalSettings(oldStigmator);
                throw;
            }
            finally
            {
                // Stops acquisition again, since an exception can leave it running after
                // FindIdealStigmator started it.
                ImageDataSource(settings.BeamType, DisplayIndex).StopAcquiring();
                // set all old settings
                Beam.ScanRotation.TargetValue = oldRotation;
                // Field width goes back through the same error-catching helper used to set it.
                BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoStigmator", Beam, oldHorFieldWidth);

                // Restores the saved reduced-area settings first, then the saved full scan
                // settings on the next line.
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ImageDataSource(settings.BeamType, DisplayIndex), oldReducedArea);
                ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(oldScanSettings);
                // Puts back the line integration read at the start, since DoStigCycle may have
                // doubled it on a flat peak.
                Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = lineIntegration;

                sw.Stop();
                // Formats the elapsed time as hours:minutes:seconds.hundredths; milliseconds
                // divided by 10 gives the hundredths, e.g. 1234 ms shows as 00:00:01.23.
                var elapsedTime = $"{sw.Elapsed.Hours:00}:{sw.Elapsed.Minutes:00}:{sw.Elapsed.Seconds:00}.{sw.Elapsed.Milliseconds / 10:00}";
                Logger.Log("AutoStigmator - total time:" + elapsedTime);
            }
        }

        #endregion

        #region Implementation

        protected override string GetAffectedParameterNamesAndValues()
        {
            // Reports the beam and its current stigmator target; after a successful run, that is
            // the value the search left.
            return $"beam {settings.BeamType}: Stigmator = {Beam.Stigmator.TargetValue}";
        }

        /// <summary>
        /// This function is called when algorithm was aborted.
        /// </summary>
        private void RestoreoriginalSettings(DoublePair oldStigmator)
        {
            // Writes the saved pair straight to the target, without the clamping used during the
            // search.
            Beam.Stigmator.TargetValue = TypeConvertor.ToCommonPoint<Voltage>(oldStigmator);
        }

        /// <summary>
        /// This is the main work function.
        /// </summary>
        private void FindIdealStigmator(int quadIndex, DoublePair stig0, Rectangle rect)
        {
            // Acquisition must run while StigExecution grabs images; it is stopped again after the
            // loop.
            ImageDataSource(settings.BeamType, quadIndex).StartAcquiring();

            if (settings.StartFromCenter)
            {
                // Starts from a default-constructed pair instead of the beam's current stigmator.
                stig0 = new DoublePair();
            }

            // Each repetition shrinks the step by RepeatStepLoweringCoefficient and starts from
            // the previous result; e.g. step 10 and coefficient 0.5 give sweeps with steps 10, 5
            // and 2.5 over three repetitions.
            double stigmationStep = settings.StigmationStep;
            for (int repeatStep = 0; repeatStep < settings.RepeatCount; repeatStep++)
            {
                AbortIfRequested();
                // Progress advances in equal shares per repetition; StigExecution and DoStigCycle
                // add finer steps within each share.
                Progress = (double)repeatStep / settings.RepeatCount;

                var returnResult = StigExecution(quadIndex, stig0, rect, stigmationStep, repeatStep);
                // Any result other than Ok or Ready stops further repetitions. The value
                // already set by the last completed repetition stays.
                if (returnResult.result != ReturnResult.Ok && returnResult.result != ReturnResult.Ready)
                {
                    Logger.Log("AutoStigmator - execution of repetition cycle {0} ended with result {1}, termination repetitions", repeatStep, returnResult.result);
                    break;
                }

                stigmationStep *= settings.RepeatStepLoweringCoefficient;
                stig0 = returnResult.stig;
            }

            Progress = 1.0;
            ImageDataSource(settings.BeamType, quadIndex).StopAcquiring();
        }

        /// <summary>
        /// Runs one X pass and then one Y pass, each a DoStigCycle whose step vector moves only
        /// that axis, feeds the X result into the Y pass, and writes the final pair to the
        /// stigmator within the limits.
        /// </summary>
        private StigResult StigExecution(int quadIndex, DoublePair stig0, Rectangle rect, double stigmationStep, int repeatStep)
        {
            var retResult = new StigResult();

            // maxlen also fixes the sweep centre: samples run from maxlen/2 steps below the centre
            // up to maxlen/2 - 1 steps above it.
            const int maxlen = LocalSettings.Steps;
            double stigStepX = stigmationStep;
            double stigStepY = stigmationStep;
            const double stepReductionRatio = 1.5;

            var originalStig = stig0;
            _results = new Results[]{new Results(), new Results()};

            stigStepY = stigStepX;
            // Each level loop runs once, so the step divisions after DoStigCycle do not affect any
            // later pass.
            for (var level = 0; level < 1; level++)
            {
                // The X and Y passes run only while result is Ok, so the first pass depends
                // on the default result of a new StigResult. A failed X pass skips Y.
                if (retResult.result != ReturnResult.Ok)
                    break;

                Logger.Log("AutoStigmator - X Level{0}; stig x={1} (step={2})", level, originalStig.x, stigStepX);
                // The X pass uses a step pair that moves only X, starting from the incoming stig.
                retResult = DoStigCycle(quadIndex, maxlen, originalStig, new DoublePair(stigStepX, 0), rect, level, 0);
                originalStig = retResult.stig;
                stigStepX /= stepReductionRatio;
            }

            // Marks the midpoint of this repetition's share; e.g. repetition 0 of 2 gives (0*2 +
            // 1) / (2*2) = 1/4.
            Progress = (double)(repeatStep * 2 + 1) / (settings.RepeatCount * 2);
            // The Y pass starts from the full step, not from the divided X step.
            stigStepY = stigmationStep;
            for (var level = 0; level < 1; level++)
            {
                if (retResult.result != ReturnResult.Ok)
                    break;
                Logger.Log("AutoStigmator - Y Level{0}; stig y={1} (step={2})", level, originalStig.y, stigStepY);

                // Starts from the X pass result, so Y is searched with X already updated; if X
                // failed, this pass is skipped and originalStig is the pair X started from.
                retResult = DoStigCycle(quadIndex, maxlen, originalStig, new DoublePair(0,stigStepY), rect, level, 1);
                originalStig = retResult.stig;
                stigStepY /= 2;
            }

            retResult.stig = originalStig;

            // Writes the pair found (or, on failure, the starting pair) to the beam, clamped to
            // the logical limits.
            SetStigmatorWithRespectToLogLimits("AutoStigmator", TypeConvertor.ToCommonPoint<Voltage>(retResult.stig));
            return retResult;
        }

        /// <summary>
        /// Rejects a peak whose neighbourhood is too flat to fit. The square root of the summed
        /// squared differences between the peak and the samples from maxIndex - delta to maxIndex +
        /// delta, divided by the peak, must reach MinimumDistributionWidth/100. E.g. a peak of 1.0
        /// with four neighbours at 0.99 gives sqrt(4*0.0001) = 0.02, which just passes. Any
        /// exception, such as an index outside the array, counts as unreliable.
        /// </summary>
        private bool TestReliability(double[] sharpness, int maxIndex, int delta)
        {
            // Reliability of fitting for small distribution of the peak (experimental criteria that is dependent on criteria
            // and other scanning and imaging parameters):
            try
            {
                var testSum = 0.0;
                for (var i = maxIndex - delta; i <= maxIndex + delta; i++)
                {
                    var diff = sharpness[i] - sharpness[maxIndex];
                    testSum += diff*diff;
                }
                testSum = Math.Sqrt(testSum);
                var testRatio = testSum / sharpness[maxIndex];
                if (testRatio < LocalSettings.MinimumDistributionWidth/100)
                {
                    Logger.Log(Severity.Warning, "AutoStigmator - Reliability failed for small distribution {0:F3}; requested {1:F3}", testRatio, LocalSettings.MinimumDistributionWidth/100);
                    return false;
                }
                
            }
            catch (Exception e)
            {
                Logger.LogException(e, "AutoStigmator - TestReliability Exception");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches one axis by sweeping maxlen settings around newStig. A clear interior peak gets
        /// a fitted parabola and its vertex is returned; a flat or unreliable peak makes the step
        /// wider for another sweep; a peak at an edge shifts the sweep centre toward it. An edge
        /// peak with enough out-of-limit samples returns that axis's logical limit, and after
        /// loopCount sweeps without a result the method returns initialStig with Fail.
        /// </summary>
        private StigResult DoStigCycle(int quadIndex, int maxlen, DoublePair initialStig, DoublePair stigStep, Rectangle rect, int level, int directionIndex)
        {
            var retResult = new StigResult();
            var newStig = initialStig; //we are changing this value on each iteration of 'for'

            // incNumber counts widenings and shifts; a non-zero count only changes which success
            // message is logged.
            var incNumber = 0;  // counter of range increasing
            var flatPeak = false;
            var lastGoodPeakValue = new DoublePair();

            // Allows one doubling of line integration per call; after the first flat peak it
            // becomes 2, and the doubling is not tried again.
            var sensivity = 1;
            const int loopCount = 15;

            for (var n = 0; n < loopCount; n++)
            {
                AbortIfRequested();
                // Each sweep adds an equal share, so 15 sweeps fill one direction's half of a
                // repetition; e.g. RepeatCount 2 gives 1/60 per sweep.
                Progress += 1d/loopCount/(settings.RepeatCount*2);

                var measured = new double[maxlen];
                var measuredX = new double[maxlen];
                var measuredY = new double[maxlen];

                // Returns how many of the sweep's settings were outside the logical limits; those
                // samples score zero before normalization.
                var outOfLimits = CollectSharpnessData(quadIndex, maxlen, newStig, stigStep, rect, ref measured, ref measuredX,
                    ref measuredY);

                // Stored per direction, so the latest sweep can be read through results.
                _results[directionIndex].measured = measured;
                _results[directionIndex].measuredX = measuredX;
                _results[directionIndex].measuredY = measuredY;
                results[directionIndex].level = level;
                results[directionIndex].iteration = n;

                var maxval = 0.0;
                var minval = Double.MaxValue;
                var imax = 0;

                // Finds the sharpest and dullest samples; after normalization the largest value is
                // 1 when the raw maximum is positive.
                for (var i = 0; i < maxlen; i++)
                {
                    if (_results[directionIndex].measured[i] > maxval)
                    {
                        maxval = _results[directionIndex].measured[i];
                        imax = i;
                    }
                    if (_results[directionIndex].measured[i] < minval) 
                        minval = _results[directionIndex].measured[i];
                }

                //Flat Peak:
                //This filter acts wrongly when 'settings.OutOfRangeRisk' provides picking 
                //point near the end of viewable diapason on first iteration
                if (minval / maxval > LocalSettings.MinimumRelativePeakHeight)
                {  // peak is flat
                    // Flat means the dullest sample is above 0.8 of the sharpest. After the
                    // fivefold stretch this means the raw minimum was above 0.96 of the raw
                    // maximum, e.g. raw 0.97 becomes 1 - 0.03*5 = 0.85. The step grows by
                    // SensitivityRatio for the next sweep.
                    incNumber++;
                    stigStep *= LocalSettings.SensitivityRatio;
                    results[directionIndex].regression = null;
                    // On the first flat peak, line integration is doubled if below 64 and the
                    // sweep repeats at once with the wider step. At 64 or more, or on later flat
                    // peaks, the loop simply carries on with the wider step.
                    if (sensivity < 2)
                    {
                        sensivity *= 2;
                        var lineinteg = Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
                        if (lineinteg < 64)
                        {
                            Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = lineinteg * 2;

                            Logger.Log("AutoStigmator - Try to slow down x{0} with line integration.", sensivity);
                            continue;
                        }
                    }
                    if (!flatPeak)
                        Logger.Log("AutoStigmator - Increase range to {0} level ({1}) flat peak (check 'MinimumRelativePeakHeight'?)", stigStep, incNumber);
                    else
                    {
                        Logger.Log("AutoStigmator - Use last good peak {0} for having flat peak", lastGoodPeakValue);
                        retResult.stig = lastGoodPeakValue;
                        // the stig return will be from eariler good result, even if one of the acquisision failed on OutOfLimits, 
                        // because we have have good focus and no need to continue StigExecution
                        return retResult;
                    }

                }
                else
                    if (imax > 1 && imax < maxlen -2)
                    {
                        // Interior peak: for eight samples imax is 2..5, which leaves at least two
                        // samples on each side for the fit.
                        double stiginc = 0.0;

                        // The fit window is three samples each side when both sides have more than
                        // two, otherwise two. E.g. imax 3 gives min(3, 4) = 3 and window 0..6, and
                        // imax 5 gives min(5, 2) = 2 and window 3..7, so the window stays inside
                        // the array.
                        var dist = 2;
                        if (Math.Min(imax, (maxlen - 1) - imax) > 2)
                            dist = 3;

                        DoublePair retStigValue = initialStig;
                        if (TestReliability(_results[directionIndex].measured, imax, dist))
                        {
                            // Points are added with x relative to imax, so -bTerm / (2 aTerm) is
                            // the vertex offset from imax in samples, when aTerm and bTerm are the
                            // square and linear coefficients.
                            var reg = new QuadraticLeastSquareRegression();
                            for (var j = imax - dist; j <= imax + dist; j++)
                            {
                                reg.AddPoints(j - imax, _results[directionIndex].measured[j]);
                            }

                            stiginc = -reg.bTerm() / (2.0 * reg.aTerm());

                            // The fitted curve is evaluated at every sample and kept in results
                            // alongside measured.
                            _results[directionIndex].regression = new double[maxlen];
                            for (var j = 0; j < maxlen; j++)
                            {
                                _results[directionIndex].regression[j] = reg.getPredictedY(j - imax);
                            }

                            // Sample i was taken at newStig + (i - maxlen/2) steps, so the vertex
                            // maps to newStig + (imax + stiginc - 4) steps; e.g. imax 5, stiginc
                            // -0.3 and an X step of 0.1 give newStig.x + 0.07.
                            retStigValue = newStig - stigStep * (maxlen / 2) + stigStep * (stiginc + imax);
                        }
                        else
                        {
                            // An unreliable peak widens the step and sweeps again around the same
                            // centre.
                            stigStep *= LocalSettings.SensitivityRatio;
                            incNumber++;
                            Logger.Log("AutoStigmator - Increase range to {0} ({1}) - no reliability", stigStep, incNumber);
                            continue;
                        }

                        // Both success paths return the same vertex; this one only logs that a
                        // widening or shift came first.
                        if (incNumber > 0)
                        {
                            stigStep /= LocalSettings.SensitivityRatio;
                            newStig = retStigValue;
                            Logger.Log("AutoStigmator - Decrease range to {0} ({1}) for good peak", stigStep, incNumber);
                            flatPeak = true;
                            lastGoodPeakValue = retStigValue;
                            Logger.Log("AutoStigmator - OK ENOUGH at position:{0} for stig={1} (loop {2})", stiginc + imax, retStigValue, n);
                            retResult.stig = retStigValue;
                            return retResult;
                        }

                        Logger.Log("AutoStigmator - OK at position:{0} for stig={1} (loop {2})", stiginc + imax, retStigValue, n);
                        retResult.stig = retStigValue;
                        return retResult;
                    }
                    else
                    {
                        // The peak is at index 0 or 1.
                        if (imax < 2)
                        {
                            // If more than one sample lay outside the limits, the search stops
                            // with this axis set to its logical minimum and the other axis
                            // unchanged.
                            if (outOfLimits > 1)
                            {
                                var stigMinXy = GetStigMins();
                                retResult.stig = newStig;
                                if (directionIndex == 0)
                                    retResult.stig.x = stigMinXy.x;
                                else
                                    retResult.stig.y = stigMinXy.y;
                                Logger.Log("AutoStigmator - OK at MIN position (out of limits):{0} for stig={1} (loop {2})", 0, retResult.stig, n);
                                return retResult;
                            }
                            // Otherwise the centre moves maxlen/3 steps left (integer division, so
                            // 2 for eight samples), and the step widens for the next sweep.
                            newStig = newStig - stigStep * (maxlen/3);

                            _results[directionIndex].regression = null;
                            incNumber++;
                            stigStep *= LocalSettings.SensitivityRatio;

                            Logger.Log("AutoStigmator - Left max at:{0} for new stig={1} (loop {2})", imax, newStig, n);
                            Logger.Log("AutoStigmator - Increase range to {0} ({1}) (left)", stigStep, incNumber);
                        }
                        else
                        {
                            // The peak is at index maxlen-2 or above; here more than two
                            // out-of-limit samples are needed before the axis is set to its
                            // logical maximum.
                            if (outOfLimits > 2)
                            {
                                var stigMaxXy = GetStigMaxs();
                                retResult.stig = newStig;
                                if (directionIndex == 0)
                                    retResult.stig.x = stigMaxXy.x;
                                else
                                    retResult.stig.y = stigMaxXy.y;
                                Logger.Log("AutoStigmator - OK at MAX position (out of limits):{0} for stig={1} (loop {2})", maxlen, retResult.stig, n);

                                return retResult;
                            }
                            // The centre moves right by maxlen/3 steps and the step widens,
                            // mirroring the left case.
                            newStig = newStig + stigStep * (maxlen / 3);
                            incNumber++;
                            stigStep *= LocalSettings.SensitivityRatio;

                            _results[directionIndex].regression = null;

                            Logger.Log("AutoStigmator - Right max at:{0} for new stig={1} (loop {2})", imax, newStig, n);
                            Logger.Log("AutoStigmator - Increase range to {0} ({1}) (right)", stigStep, incNumber);
                        }
                    }
            }
            // All loopCount sweeps ended without a result.
            Logger.Log(Severity.Warning, "AutoStigmator - Failed and return original stig:{0}", initialStig);
            // Fail makes StigExecution skip the Y pass after an X failure, and makes
            // FindIdealStigmator stop repeating.
            retResult.result = ReturnResult.Fail;
            retResult.stig = initialStig;

            return retResult;
        }

        /// <summary>
        /// Sweeps maxlen settings starting maxlen/2 steps below stig0 and scores one image per
        /// setting into index i of the three arrays. It then normalizes the arrays and returns the
        /// number of settings that were outside the logical limits.
        /// </summary>
        private int CollectSharpnessData(int quadIndex, int maxlen, DoublePair stig0, DoublePair stigStep, Rectangle rect, ref double[] sharpnessData, ref double[] sharpnessX, ref double[] sharpnessY)
        {
            var outOfLimits = 0;
            var offsetStep = maxlen / 2;
            // PrepareStig leaves the stigmator at the first setting, so the first image is taken
            // there.
            var stigNext = PrepareStig(stig0, stigStep, offsetStep);
            try
            {
                for (var i = 0; i < maxlen; i++)
                {
                    // Settings at or beyond a limit are not applied; they score zero and are
                    // counted.
                    if (StigmatorInLimits(stigNext))
                    {
                        AbortIfRequested();
                        var image = GetImage(quadIndex, rect);
                        AbortIfRequested();

                        // The next setting is applied as soon as the image is in, so the image for
                        // sample i + 1 is taken at stigNext + stigStep.
                        SetStigmatorWithRespectToLogLimits("AutoStigmator", TypeConvertor.ToCommonPoint<Voltage>(stigNext +
                                                                                                    stigStep));
                        GetCriteria(image, i, ref sharpnessData, ref sharpnessX, ref sharpnessY);
                    }
                    else
                    {
                        outOfLimits += 1;
                        GetCriteria(null, i, ref sharpnessData, ref sharpnessX, ref sharpnessY);
                    }
                    stigNext = stigNext + stigStep;
                }
            }
            catch (AbortException)
            {
                // Aborts pass through unlogged; other errors are logged and rethrown.
                throw;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "AutoStigmator - Exception");
                throw;
            }
            // Normalization runs only when every sample finished without an exception.
            NormalizeCriteria(maxlen, ref sharpnessData, ref sharpnessX, ref sharpnessY);

            if (outOfLimits > 0)
            {
                Logger.Log(Severity.Warning, "AutoStigmator - OutOfLimits:{0}", outOfLimits);
            }
            return outOfLimits;
        }
        /// <summary>
        /// Divides each array by its own maximum, so the largest value becomes 1, then stretches
        /// each value's distance from 1 by stretchRatio: 0.9 becomes 0.5, 0.8 becomes 0, and a zero
        /// from an out-of-limit sample becomes -4. If an array is all zero, 0/0 gives NaN
        /// throughout.
        /// </summary>
        private void NormalizeCriteria(int maxlen, ref double[] sharpnessData, ref double[] sharpnessX,
            ref double[] sharpnessY)
        {
            //First normalization
            var maxValue = sharpnessX.Max();
            int i;
            for (i = 0; (i < maxlen); i++)
                sharpnessX[i] = sharpnessX[i] / maxValue;
            //y
            maxValue = sharpnessY.Max();
            for (i = 0; (i < maxlen); i++)
                sharpnessY[i] = sharpnessY[i] / maxValue;
            //xy
            maxValue = sharpnessData.Max();
            for (i = 0; (i < maxlen); i++)
                sharpnessData[i] = sharpnessData[i] / maxValue;

            //Third normalization
            var stretchRatio = 5.0;
            for (i = 0; (i < maxlen); i++)
            {
                sharpnessData[i] = 1 - ((1 - sharpnessData[i]) * stretchRatio);
                sharpnessX[i] = 1 - ((1 - sharpnessX[i]) * stretchRatio);
                sharpnessY[i] = 1 - ((1 - sharpnessY[i]) * stretchRatio);
            }
        }
        /// <summary>
        /// Scores one image into slot index; a null image, used for out-of-limit settings, gives
        /// zero in all three arrays.
        /// </summary>
        private void GetCriteria(AdornedImage image, int index, ref double[] sharpnessData, ref double[] sharpnessX, ref double[] sharpnessY)
        {
            if (image == null)
            {
                sharpnessData[index] = sharpnessX[index] = sharpnessY[index] = 0;
                return;
            }

            //Experimentally we know that huge images with continued edges provides better sharpness measurements accuracy,
            //settings checked for some one beam and some one microscope - must be verified and adjusted to higher universality
            // with bigger Abs.deviation on crossed lines edges, without faceting effects after filter. Diameter have set on experimental basis - it depends on FOV   
            var tmpAdornedImage = Noising.Bilateral(image, null, 1, 30, 1, 0.3, 0.7);
            // The bilateral-filtered image is scored with the combined criterion from
            // LocalSettings and with the horizontal and vertical L1 criteria. Only the combined
            // score drives the peak search, and taking absolute values keeps all scores
            // non-negative.
            sharpnessData[index] = Math.Abs( ImageQuality.SharpnessCriteria(tmpAdornedImage, LocalSettings.SharpnessCriteriaType));
            sharpnessX[index] = Math.Abs(ImageQuality.SharpnessCriteria(tmpAdornedImage, ImageQuality.SharpnessCriteriaType.L1NormHorizontal));
            sharpnessY[index] = Math.Abs(ImageQuality.SharpnessCriteria(tmpAdornedImage, ImageQuality.SharpnessCriteriaType.L1NormVertical));
        }

        /// <summary>
        /// Steps the stigmator down from stig one step at a time through stepCount + 2 settings,
        /// pausing 12 ms at each, then sets stig - stepCount steps and returns it. E.g. stepCount 4
        /// visits stig down to stig - 5 steps and finishes at stig - 4, so the first sweep setting
        /// is reached by moving up, the same direction the sweep then takes.
        /// </summary>
        private DoublePair PrepareStig(DoublePair stig, DoublePair stigStep, int stepCount)
        {
            // Unifying reaction of hardware: experimental delay in smallest possible cycles on unrelative stig values
            for (var testval = 0; testval < stepCount + 2; testval++)
            {
                SetStigmatorWithRespectToLogLimits("AutoStigmator", TypeConvertor.ToCommonPoint<Voltage>(stig - testval * stigStep));
                Thread.Sleep(12);
            }

            var stigNext = stig - (stigStep * (stepCount));
            SetStigmatorWithRespectToLogLimits("AutoStigmator", TypeConvertor.ToCommonPoint<Voltage>(stigNext));

            return stigNext;
        }

        // Real pixel resolution may not depend on given resolution in current mode. In this case empty image part will be taken
        private AdornedImage GetImage(int quadIndex, Rectangle rect)
        {
            // Waits HardwareDelay ms, then restarts the scan before the image part is fetched.
            Thread.Sleep(LocalSettings.HardwareDelay);
            ImageDataSource(settings.BeamType, quadIndex).RestartScan();
            return AcquisitionHelper.GetImagePart(settings.BeamType, rect, quadIndex, settings.FrameCount, 60.0, 8,
                Fei.Applications.SAL.Imaging.GetImageValidation.DontChange);
        }

        /// <summary>
        /// Strict bounds: a value exactly on a limit in either axis counts as out of limits.
        /// </summary>
        private bool StigmatorInLimits(DoublePair value)
        {
            var limits = Beam.Stigmator.LogicalLimits;
            if (value.x > limits.Min.X && value.x < limits.Max.X)
                if (value.y > limits.Min.Y && value.y < limits.Max.Y)
                    return true;
            return false;
        }

        /// <summary>
        /// Limit pairs; DoStigCycle uses only the component of the axis being searched.
        /// </summary>
        protected DoublePair GetStigMins()
        {
            var limits = Beam.Stigmator.LogicalLimits;
            return new DoublePair(limits.Min.X, limits.Min.Y);
        }
        protected DoublePair GetStigMaxs()
        {
            var limits = Beam.Stigmator.LogicalLimits;
            return new DoublePair(limits.Max.X, limits.Max.Y);
        }

        /// <summary>
        /// Clamps each axis to the beam's logical limits, logging a warning for each clamped axis,
        /// then sets the target. A failure to set is logged and swallowed, so callers carry on
        /// without knowing.
        /// </summary>
        protected void SetStigmatorWithRespectToLogLimits(string algorithmName, Point newValue)
        {
            var limits = Beam.Stigmator.LogicalLimits;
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
                Beam.Stigmator.TargetValue = newValue;
            }
            catch (Exception e)
            {
                Logger.LogException(e, algorithmName + " - Failed to set stigmator value {0}, {1}", ((object)newValue.X).ToString(), ((object)newValue.Y).ToString());
            }
        }

        #endregion
    }
}

/*
 * Runs an automatic working-distance (WD) focus on one beam. It narrows scanning to a reduced
 * area, sweeps the WD through a row of sample positions, scores each grabbed image with three
 * sharpness criteria, and moves or rescales the sweep until a quadratic fit finds an interior
 * peak. StartInternal saves the beam and scan state, applies the focus settings and calls
 * FindIdealFocus; its finally block restores scan settings, rotation, HFW and line integration,
 * while the WD itself is put back only when an exception occurs. FindIdealFocus runs DoFocusCycle
 * once per level with a halving step, and each cycle repeats CollectSharpnessData, IsPeakFlat and
 * CheckPeak up to 30 times. The check methods share state only through one FocusData object, whose
 * step, search level and direction counters widen or narrow the sweep and throw once they pass
 * their limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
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
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.LocalSettings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Utilities;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps
{
    public class AutoFocus : AutoFunction<AutoFocusSettings>
    {
        /// <summary>
        /// Outcome of one DoFocusCycle: the WD to continue from and a status that starts as Fail.
        /// DoFocusCycle never assigns any other status, so FindIdealFocus always sees Fail.
        /// </summary>
        private class FocusResult
        {
            public AutoFunction<AutoFocusSettings>.ReturnResult result = ReturnResult.Fail;
            public double wd;
        }
        /// <summary>
        /// Mutable state of one focus cycle, written and read by CollectSharpnessData and the Check
        /// methods. A new instance is made per level, so the step, search level and counters
        /// restart at each level.
        /// </summary>
        private class FocusData
        {
            /// <summary>
            /// Set in CheckGoodPeak when a peak is fitted above search level 0; CheckFlatResult
            /// then falls back to goodPeakWd instead of widening again.
            /// </summary>
            public bool peakIsGood;

            /// <summary>
            /// Net count of widenings minus narrowings, changed only by CycleCounting; a value
            /// above MaxSearchLevels throws.
            /// </summary>
            public int searchLevel;

            /// <summary>
            /// Number of direction reversals reported by CycleCounting; CheckGoodPeak throws when
            /// it exceeds MaxUpAndDownCycles.
            /// </summary>
            public int upAndDownCycles;

            /// <summary>
            /// Starts at 0, so the first CycleCounting call in a cycle always counts as a reversal.
            /// </summary>
            public int lastDirection;

            public double goodPeakWd;

            public bool focusCycleShouldContinue;

            public bool focusCycleShouldTerminate;

            /// <summary>
            /// Start WD of the level, returned unchanged when all 30 sweeps end without a result.
            /// </summary>
            public readonly double wdResult;

            /// <summary>
            /// Centre of the next sweep; moved by CheckLeftPeak, CheckRightPeak and CheckGoodPeak.
            /// </summary>
            public double wdSearch;

            /// <summary>
            /// WD of the first sampled position, after any shift into the WD limits; used to turn a
            /// fitted index back into a WD.
            /// </summary>
            public double wdLeftStartSearch;

            public double wdStep;

            /// <summary>
            /// Grows 1, 2, 4 in CheckFlatResult, capping the scan slow-downs at two per cycle.
            /// </summary>
            public int slowDownRatio = 1;

            /// <summary>
            /// Result WD of the cycle, valid once focusCycleShouldTerminate is set.
            /// </summary>
            public double wd;

            public readonly int level;

            public int searchIndex;

            /// <summary>
            /// Samples per sweep, taken from LocalSettings.Steps; it is also the row count of
            /// sharpnessData.
            /// </summary>
            public readonly int maxLen;

            public FocusData(double wdExpectedResult, double wdStep,

                             int level, int maxLen)
            {
                this.wdResult = wdExpectedResult;
                this.wdSearch = wdExpectedResult;
                this.wdStep = wdStep;
                this.level = level;
                this.maxLen = maxLen;
            }

            /// <summary>
            /// Each check calls this first. With both flags clear, DoFocusCycle runs another sweep
            /// using whatever wdSearch and wdStep the check left behind.
            /// </summary>
            public void ToBeGoodResult()
            {
                this.focusCycleShouldContinue = false;
                this.focusCycleShouldTerminate = false;
            }
        }

        /// <summary>
        /// Result of IsPeakFlat: whether all three criteria look flat, which criterion
        /// (gradientIndex) to use, and that criterion's peak sample index and value. The
        /// parameterless default has isFlatPeak false.
        /// </summary>
        private struct FlatPeakValue
        {
            public bool isFlatPeak;

            public int gradientIndex;

            public int minIndex;

            public int maxIndex;

            public double maxCriteria;

            public FlatPeakValue(bool isFlat)
            {
                isFlatPeak = isFlat;
                gradientIndex = 0;
                minIndex = 0;
                maxIndex = 0;
                maxCriteria = 0;
            }
        }

        public AutoFocusLocalSettings LocalSettings { get; private set; }

        /// <summary>
        /// CycleCounting throws InvalidCyclingException once searchLevel goes above this, that is,
        /// at the seventh net widening.
        /// </summary>
        private const int MaxSearchLevels = 6;

        /// <summary>
        /// CheckGoodPeak throws when the reversal count is above this just before it narrows the
        /// step.
        /// </summary>
        private const int MaxUpAndDownCycles = 12;

        /// <summary>
        /// One row per WD sample and one column per criterion. It is replaced by each sweep and
        /// read by IsPeakFlat and CheckGoodPeak.
        /// </summary>
        private double[,] sharpnessData;

        /// <summary>
        /// Fitted quadratic values at every sample index, written only in the column of the
        /// criterion that was fitted.
        /// </summary>
        private double[,] regressionData;

        /// <summary>
        /// Static, so it is shared by all instances; StartInternal resets it to 0 at the start of
        /// every run.
        /// </summary>
        private static int autoScanRotation90Degs;

        /// <summary>
        /// ResetSettings runs here, so Settings is loaded before the first run.
        /// </summary>
        public AutoFocus(AutoFocusLocalSettings localSettings)
        {
            this.LocalSettings = localSettings;
            this.ResetSettings();
        }

        override public void ResetSettings()
        {
            // Replaces any edited settings with ones built from the AutoFocusSettings namespace
            // plus ".AutoFocus.xml".
            this.Settings = new AutoFocusSettings(
                typeof(AutoFocusSettings).Namespace + ".AutoFocus.xml");
        }

        override protected AutoFunctionResult StartInternal()
        {
            autoScanRotation90Degs = 0;
            Logger.LogObject(this.LocalSettings);
            var startWatch = new Stopwatch();
            startWatch.Start();

            // Read first because CheckFlatResult may double the line integration during the
            // search; the finally block writes this value back.
            int lineIntegration = this.Beam.Scanning.BeamScanStrategy.
                LineIntegration.ActualValue;
            // Used only to roll the WD back on abort or exception; on success the WD set by
            // FindIdealFocus stays.
            Length wdInitial = this.Beam.WorkingDistance.TargetValue;
            ScanSettings originalScanSettings = this.ImageDataSource(
                settings.BeamType, this.DisplayIndex).ReadReducedAreaScanSettings();
            ScanSettings originalScanSettings2 = this.ImageDataSource(
                settings.BeamType, this.DisplayIndex).ReadCurrentScanSettings();
            Length hfwOrg = this.Beam.HorizontalFieldWidth.TargetValue;
            Angle scanRotationOrg = this.Beam.ScanRotation.TargetValue;

            try
            {
                // A clone is edited so that originalScanSettings stays intact for the restore in
                // finally.
                var localScanSettings = (ScanSettings)originalScanSettings.Clone();
                localScanSettings.DwellTime   = new Time(settings.DwellTime);
                localScanSettings.NumberOfFrames = settings.FrameCount;
                // Multi-frame grabs get the ContrastBrightness filter; a single frame gets none.
                localScanSettings.Filter = (settings.FrameCount != 1) ?
                    FilterType.ContrastBrightness : FilterType.None;
                localScanSettings.LineIntegration = settings.LineIntegration;
                localScanSettings.ColorDepth = settings.Resolution.BitDepth;
                localScanSettings.ScanResolution = new ScanResolution(
                    settings.Resolution.Width, settings.Resolution.Height);

                ReducedAreaLocation readucedAreaLoc;

                if (settings.IsPositionRandom)
                {
                    Random random = new Random();
                    // The vertical offset lies between -Top and 1 - Height - Top. For example,
                    // Height 0.2 and Top 0.1 give an offset from -0.1 up to 0.7.
                    double newTop = random.NextDouble() 
                                    * (1 - settings.ReducedAreaLocation.Height)
                                    - settings.ReducedAreaLocation.Top;

                    readucedAreaLoc = settings.ReducedAreaLocation.
                                              CopyWithOffset(0, newTop) 
                                              as ReducedAreaLocation;

                }
                else
                {
                    readucedAreaLoc = settings.ReducedAreaLocation 
                                         as ReducedAreaLocation;
                }
                localScanSettings.ReducedArea = TypeConvertor.
                                                ToWindowsRect(readucedAreaLoc);
                                                
                this.ImageDataSource(settings.BeamType, 
                               this.DisplayIndex).
                ApplyCurrentScanSettings(localScanSettings);

                // A fixed HFW takes priority over the factor. The factor scales the original HFW
                // only when it is not close to 1; for example, 100 with factor 0.5 gives 50.
                if (settings.HFW != null && settings.HFW != 0)
                {
                    BeamStateHelper.SetHorizontalFieldWidthCatchErrors
                                   ("AutoFocus", 
                                   this.Beam, new Length((double)settings.HFW));
                }
                else if (!Utils.DoublesAreCloseEnough(settings.HFWFactor, 1))
                {
                    double newHfwValue = (double)(hfwOrg * settings.HFWFactor);
                    BeamStateHelper.SetHorizontalFieldWidthCatchErrors
                                   ("AutoFocus", 
                                   this.Beam, new Length(newHfwValue));
                }

                // A fixed rotation is used only when the 90-degree mode is off, because that mode
                // overwrites the rotation below.
                if (settings.ScanRotation != null && 
                                           !settings.AutoScanRotation90Degs)
                {
                    this.Beam.ScanRotation.TargetValue = 
                        new Angle((double)settings.ScanRotation);
                }

                if (settings.AutoScanRotation90Degs)
                {
                    // The counter steps by 90 and wraps to 0 after 270, because the test is above
                    // 271. After the reset at the top of this method, a run starts at 90 degrees.
                    autoScanRotation90Degs += 90;
                    if (autoScanRotation90Degs > 271)
                        autoScanRotation90Degs = 0;
                    this.Beam.ScanRotation.TargetValue = 
                        new Angle(autoScanRotation90Degs, AngleUnit.Degree);        
                }

                // The reduced area is converted to pixels of the configured resolution. Every
                // sharpness image is cut to this rectangle.
                this.FindIdealFocus(this.DisplayIndex,
                                    TypeConvertor.GetReducedAreaLocationInPixels(
                                        readucedAreaLoc,
                                        settings.Resolution as ImageResolution));
                // Ok is returned whenever FindIdealFocus returns; its failures arrive as
                // exceptions.
                return AutoFunctionResult.Ok;
            }
            catch (AbortException)
            {
                // An abort rolls the WD back and becomes the Abort result code.
                this.RestoreOriginalSettings(wdInitial);
                return AutoFunctionResult.Abort;
            }
            catch (InvalidCyclingException)
            {
                // Raised by CycleCounting after too many widenings; it rolls back the WD and maps
                // to Error instead of propagating.
                this.RestoreOriginalSettings(wdInitial);
                return AutoFunctionResult.Error;
            }
            catch (Exception)
            {
                // This covers the WD-change and result exceptions from FindIdealFocus and the
                // cycling errors DoFocusCycle rethrows. The WD is rolled back before rethrowing.
                this.RestoreOriginalSettings(wdInitial);
                throw;
            }
            finally
            {
                // Runs on success and failure alike: acquisition stops before the beam and scan
                // state is restored.
                this.ImageDataSource(settings.BeamType, 
                               this.DisplayIndex).StopAcquiring();
                this.Beam.ScanRotation.TargetValue = scanRotationOrg;

                BeamStateHelper.SetHorizontalFieldWidthCatchErrors 
                               ("AutoFocus", 
                               this.Beam, hfwOrg);

                // Puts back the reduced-area scan settings captured at the start, then the current
                // scan settings on the next statement.
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(
                    ImageDataSource(settings.BeamType,
                                    DisplayIndex),
                    originalScanSettings);

                this.ImageDataSource(settings.BeamType, 
                               this.DisplayIndex).ApplyCurrentScanSettings
                               (originalScanSettings2);

                // Undoes any doubling done by CheckFlatResult.
                this.Beam.Scanning.BeamScanStrategy.LineIntegration.
                    ActualValue = lineIntegration;

                startWatch.Stop();

                // Milliseconds / 10 gives hundredths, so 1.234 s prints as 00:00:01.23.
                string elapsedTimeStr = string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                                                      startWatch.Elapsed.Hours,
                                                      startWatch.Elapsed.Minutes,
                                                      startWatch.Elapsed.Seconds,
                                                      startWatch.Elapsed.
                                                        Milliseconds / 10);
                Logger.Log("AutoFocus - AF total time:" + elapsedTimeStr);
            }
        }

        override protected string GetAffectedParameterNamesAndValues()
        {
            return string.Format("beam {0}: WD = {1}", settings.BeamType,
                                 this.Beam.WorkingDistance.ActualValue);
        }

        protected IBeam Beam
        {
            // Selects the beam by settings.BeamType; every beam read and write in this class goes
            // through this property.
            get { return this.Microscope.Beams[this.settings.BeamType]; }
        }

        private void RestoreOriginalSettings(Length oldWd)
        {
            // Uses the same setter as the search, so the beam-type switch below also applies to
            // the rollback.
            this.WorkingDistanceNoDegauss = oldWd;
        }

        protected Length WorkingDistanceNoDegauss 
        {
            set
            {
                // Electron beams are set through TargetValueNoDegauss and every other beam type
                // through TargetValue. All WD moves during the search pass through here.
                if (this.settings.BeamType == BeamType.Electron)
                    this.Beam.WorkingDistance.TargetValueNoDegauss = value;
                else
                    this.Beam.WorkingDistance.TargetValue = value;
            }
        }

        /// <summary>
        /// Coarse-to-fine search: it starts with a step scaled up by 2^(Levels-1) and halves it
        /// after each level, so the last level samples at settings.WDStep.
        /// </summary>
        private void FindIdealFocus(int quadIndex, Rectangle rect)
        {
            this.ImageDataSource(settings.BeamType, quadIndex).StartAcquiring();

            double currentWd = this.Beam.WorkingDistance.TargetValue.Value;
            // Number of samples per sweep; it becomes FocusData.maxLen.
            int numOfSteps = LocalSettings.Steps;
            double wdStep = settings.WDStep;

            // Levels 2 to 5 multiply the step by 2^(Levels-1). For example, Levels 3 and WDStep 10
            // give steps of 40, 20 and 10 across the three levels. Any other Levels value leaves
            // the step as configured.
            switch (LocalSettings.Levels)
            {
                case 2:
                    wdStep *= 2;
                    break;
                case 3:
                    wdStep *= 4;
                    break;
                case 4:
                    wdStep *= 8;
                    break;
                case 5:
                    wdStep *= 16;
                    break;
            }

            double newWd = currentWd;
            FocusResult result = new FocusResult();
            ReturnResult returnResult = ReturnResult.Fail;

            // Each level starts from the WD the previous level returned. DoFocusCycle returns Fail
            // on every path, so the Fail test never ends the loop early and all levels run.
            for (int i = 0; i < LocalSettings.Levels
                            && result.result == ReturnResult.Fail; i++)
            {
                AbortIfRequested();

                Logger.Log(string.Format("AutoFocus - level {0}; WD = {1}", i,
                                         FormatWd(newWd)));
                result = DoFocusCycle(quadIndex, numOfSteps, newWd, wdStep,
                                      rect, i);

                newWd = result.wd;
                wdStep /= 2;
                returnResult = result.result;
            }

            // The allowed total move scales with the level count; for example, MaxWdChange 0.05
            // with 3 levels allows a move of up to 0.15 from the start WD.
            if (Math.Abs(newWd - currentWd) >
                 LocalSettings.MaxWdChange * LocalSettings.Levels)
            {
                throw new Exception("AutoFocus - AF failed due to "
                        + "the WD change is too big: "
                        + FormatWd(newWd - currentWd));
            }

            // Fail and Ready both apply newWD. Since every result from DoFocusCycle is Fail, this
            // is the branch taken.
            if (returnResult == ReturnResult.Fail
                 || returnResult == ReturnResult.Ready)
            {
                this.Progress = 1.0;
                this.WorkingDistanceNoDegauss = new Length(newWd);
            }
            else
            {
                throw new Exception("AutoFocus - returned result is "
                                     + returnResult.ToString());
            }



            // When an exception is thrown this line is skipped, and StartInternal's finally block
            // stops acquisition instead.
            this.ImageDataSource(settings.BeamType, quadIndex).StopAcquiring();
        }

        /// <summary>
        /// Repeats the sweep, flatness test and peak check at one level until a check sets
        /// focusCycleShouldTerminate, then returns data.wd. After 30 sweeps without that flag, it
        /// returns the level's start WD.
        /// </summary>
        private FocusResult DoFocusCycle(int quadIndex, int maxLen,
                                         double wdExpectedResult, double wdStep,
                                         Rectangle rect, int level)
        {
            var ret = new FocusResult();

            var data = new FocusData(wdExpectedResult, wdStep,
                                     level, maxLen);
            const int maxSearchIndices = 30;
            // The default value has isFlatPeak false; it gives the generic catch block values to
            // log even if the first sweep fails.
            FlatPeakValue flatPeakValue = new FlatPeakValue();

            for (int i = 0; i < maxSearchIndices; i++)
            {
                this.AbortIfRequested();

                data.searchIndex = i;

                try
                {
                    this.sharpnessData = this.CollectSharpnessData(quadIndex,
                                                                   data, rect);
                    flatPeakValue = this.IsPeakFlat(data.maxLen);

                    // Changes data in place: it may move wdSearch, rescale wdStep, or set one of
                    // the flags.
                    this.CheckPeak(flatPeakValue, data);

                    if (data.focusCycleShouldTerminate)
                    {
                        ret.wd = data.wd;
                        return ret;
                    }
                    else
                    {
                        // Spreads the 30 search indices over each level's share of progress; for
                        // example, Levels 2, level 1 and i 15 give 15/30/2 + 1/2 = 0.75.
                        this.Progress = (double)i / maxSearchIndices / 
                                        this.LocalSettings.Levels +
                                        (double)level / this.LocalSettings.Levels;
                    }
                }
                catch (AbortException)
                {
                    throw;
                }
                catch (InvalidCyclingException ex)
                {
                    Logger.Log(Severity.Warning, "AutoFocus - " + ex.Message);
                    throw;
                }
                catch (InvalidOperationException ex)
                {
                    // Errors from CycleCounting or CheckGoodPeak are logged and replaced by a new
                    // exception with a fixed message. StartInternal rolls back the WD and rethrows
                    // it.
                    Logger.LogException(ex, "AutoFocus - AF invalid cycling Exception");
                    throw new InvalidOperationException("Focus cycling error");
                }
                catch (AflException ex)
                {
                    // Raised, for example, when the sample positions cannot fit inside the WD
                    // limits; it ends the search.
                    Logger.LogException(ex, "AutoFocus - " + ex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception is only logged, and the loop goes on to the next search
                    // index with data unchanged.
                    Logger.LogException(ex,
                        string.Format("AutoFocus - Cycle exception for {0}. " +
                                      "cycle MI={1}, MC={2}",
                                      data.searchIndex,
                                      flatPeakValue.maxIndex,
                                      flatPeakValue.maxCriteria));
                }
            }

            // Reached only when no sweep set the terminate flag within 30 tries.
            Logger.Log(Severity.Warning,
                       "AutoFocus - Failed and return original WD: " +
                       FormatWd(data.wdResult));
            ret.result = ReturnResult.Fail;
            ret.wd = data.wdResult;
            return ret;
        }

        /// <summary>
        /// For each of the three criteria, finds the maximum and its index (the first on ties,
        /// because the test is a strict &gt;) and the minimum, then computes rel = min / max. The
        /// first criterion whose rel is below MinimumRelativePeakHeight is marked non-flat and
        /// chosen. If none qualifies, the peak counts as flat and criterion 0 is used.
        /// </summary>
        private FlatPeakValue IsPeakFlat(int maxLen)
        {
            const int totalCriteria = 3;
            FlatPeakValue returnValue = new FlatPeakValue(true);
            int[] indexctr = new int[totalCriteria];
            double[] maxvalue = new double[totalCriteria];
            double[] minvalue = new double[totalCriteria];
            double[] rel = new double[totalCriteria];

            for (int ctr = 0; ctr < totalCriteria; ctr++)
            {
                indexctr[ctr] = 0;
                maxvalue[ctr] = 0;
                // A large start value, so any real sample becomes the minimum.
                minvalue[ctr] = 1e45;
                rel[ctr] = 0;
            }

            for (int ctrc = 0; ctrc < totalCriteria; ctrc++)
            {
                for (int ctrs = 0; ctrs < maxLen; ctrs++)
                {
                    this.AbortIfRequested();
                    if (sharpnessData[ctrs, ctrc] > maxvalue[ctrc])
                    {
                        maxvalue[ctrc] = sharpnessData[ctrs, ctrc];
                        indexctr[ctrc] = ctrs;
                    }
                    if (sharpnessData[ctrs, ctrc] < minvalue[ctrc])
                    {
                        minvalue[ctrc] = sharpnessData[ctrs, ctrc];
                    }
                }

                // For example, min 2 and max 10 give rel 0.2, which counts as a peak against a
                // threshold of 0.5. A zeroed row from a failed sample makes rel 0. An all-zero
                // column gives 0/0, which is NaN; NaN fails the < test below, so that column
                // counts as flat.
                rel[ctrc] = minvalue[ctrc] / maxvalue[ctrc];
            }

            for (int ctr = 0; ctr < totalCriteria; ctr++)
            {
                if (rel[ctr] < LocalSettings.MinimumRelativePeakHeight)
                {
                    returnValue.isFlatPeak = false;
                    returnValue.gradientIndex = ctr;
                    Logger.Log("AutoFocus - Non flat peak for index: " + ctr);
                    break;
                }
            }

            // When every criterion is flat, gradientIndex stays 0, so the index and value come
            // from the first criterion.
            returnValue.maxIndex = indexctr[returnValue.gradientIndex];
            returnValue.maxCriteria = maxvalue[returnValue.gradientIndex];

            return returnValue;
        }

        /// <summary>
        /// CheckPeak calls this only for a peak at index 2 through maxLen-3, so the fit window of
        /// delta 2 or 3 stays inside the sample rows.
        /// </summary>
        private void CheckGoodPeak(FlatPeakValue flatPeakValue, FocusData data)
        {
            data.ToBeGoodResult();
            double wdmax = 0;
            int delta = 2;

            // delta is 3 when the peak is more than 2 samples from both ends, otherwise 2. With
            // maxLen 9, maxIndex 4 gives min(4, 4) = 4 and a window of 1..7; maxIndex 2 gives a
            // window of 0..4.
            if (Math.Min(flatPeakValue.maxIndex,
                          data.maxLen - 1 - flatPeakValue.maxIndex) > 2)
            {
                delta = 3;
            }

            double newWD = data.wdResult;
            int usedbestgradientindex = flatPeakValue.gradientIndex;
            regressionData = new double[data.maxLen, 3];

            // A narrow or low peak fails this test and widens the search instead of being fitted.
            if (this.IsReliable(sharpnessData, usedbestgradientindex,
                                flatPeakValue.maxIndex, delta))
            {
                int i = usedbestgradientindex;

                QuadraticLeastSquareRegression regr =
                    new QuadraticLeastSquareRegression();
                // Each x value is the offset from the peak sample, so the fit is centred on
                // maxIndex.
                for (int j = flatPeakValue.maxIndex - delta;
                      j <= flatPeakValue.maxIndex + delta; j++)
                {
                    regr.AddPoints(j - flatPeakValue.maxIndex,
                        sharpnessData[j, i]);
                }
                // The vertex -b/(2a) is a fractional offset from maxIndex; 0.4 means 0.4 steps
                // above the peak sample.
                wdmax = -regr.bTerm() / (2.0 * regr.aTerm());

                for (int j = 0; j < data.maxLen; j++)
                {
                    regressionData[j, i] = regr.
                        getPredictedY((double)(j - flatPeakValue.maxIndex));
                }

                AbortIfRequested();
                // Converts the fitted peak offset back to a WD: sample k sits at
                // wdLeftStartSearch + k * wdStep, where wdLeftStartSearch is the first sample
                // position after any shift into the WD limits. Unshifted, with maxLen 9, step 2,
                // wdSearch 100, maxIndex 5 and wdmax 0.4, the result is 92 + 10.8 = 102.8.
                newWD = (data.wdLeftStartSearch
                        + data.wdStep * (wdmax
                                          + flatPeakValue.maxIndex));

            }
            else
            {
                // Unreliable peak: an upward count multiplies wdStep by SensitivityRatio and
                // raises searchLevel, then the sweep repeats around the same wdSearch.
                data.upAndDownCycles += CycleCounting(data, 1);

                Logger.Log(string.Format(
                     "AutoFocus - Increase WD step to {0} (search level {1})" 
                   + " - no reliability", FormatWd(data.wdStep), data.searchLevel));

                data.focusCycleShouldContinue = true;
                return;
            }

            // Above level 0 the peak was found with a widened step. The code recentres on the
            // fitted WD, shrinks the step, and keeps this WD as the fallback for a later flat
            // sweep.
            if (data.searchLevel > 0)
            {
                // The limit is checked before the downward count is added.
                if (data.upAndDownCycles > MaxUpAndDownCycles)
                {
                    throw new InvalidOperationException(string.Format(
                        "Focus cycling error - too many up and down cycles ({0})",
                        data.upAndDownCycles));
                }

                data.upAndDownCycles += CycleCounting(data, -1);
                data.wdSearch = newWD;
                data.peakIsGood = true;
                data.goodPeakWd = newWD;

                Logger.Log(string.Format(
                    "AutoFocus - Decrease WD step to {0} (search level {1}) for good peak",
                    FormatWd(data.wdStep), data.searchLevel));
                data.focusCycleShouldContinue = true;
                return;
            }
            else        // I found the approximation
            {
                // At search level 0 the fit used the level's base step, so this WD ends the cycle.
                Logger.Log(string.Format("AutoFocus - OK at position:{0} for WD = {1}",
                    wdmax + flatPeakValue.maxIndex, FormatWd(newWD)));

                data.wd = newWD;
                data.focusCycleShouldTerminate = true;
            }
        }

        /// <summary>
        /// A non-flat peak returns with both flags clear, so CheckPeak goes on to locate it. A flat
        /// peak first tries slowing the scan, then a counted widening, or falls back to the last
        /// good peak.
        /// </summary>
        private void CheckFlatResult(FlatPeakValue flatPeakValue, FocusData data)
        {
            data.ToBeGoodResult();

            if (!flatPeakValue.isFlatPeak)
            {
                return;
            }

            // slowDownRatio goes 1, 2, 4, so this branch runs at most twice per cycle. The step
            // grows here only while the product stays below MaxWdSearchingStep, and searchLevel
            // does not change.
            if (data.slowDownRatio < 3)
            {
                if (data.wdStep * LocalSettings.SensitivityRatio < LocalSettings.MaxWdSearchingStep)
                {
                    data.wdStep *= LocalSettings.SensitivityRatio;
                }
                data.slowDownRatio *= 2;
                int lineIntegration = this.Beam.Scanning.BeamScanStrategy.
                    LineIntegration.ActualValue;

                // Line integration doubles until it reaches 64; at 64 or more the code falls
                // through to a counted widening.
                if (lineIntegration < 64)
                {
                    this.Beam.Scanning.BeamScanStrategy.LineIntegration.
                        ActualValue = lineIntegration * 2;
                    Logger.Log(string.Format(
                        "AutoFocus - Try to slow down x{0} with line integration.", 
                         data.slowDownRatio));
                    data.focusCycleShouldContinue = true;
                    return;
                }
            }
            // Counted widening; it throws when the step or search level would pass its limit.
            data.upAndDownCycles += CycleCounting(data, 1);
            if (!data.peakIsGood)
            {
                Logger.Log(string.Format("AutoFocus - Increase WD step " 
                                       + "to {0} (search level {1}) flat peak " 
                                       + "(check 'MinimumRelativePeakHeight'?)",
                                       FormatWd(data.wdStep), data.searchLevel));
                data.focusCycleShouldContinue = true;
                return;
            }
            else
            {
                Logger.Log("AutoFocus - Use last good peak " + 
                           FormatWd(data.goodPeakWd) + " for having flat peak");
                // CheckPeak then copies goodPeakWd into data.wd as the cycle's result.
                data.focusCycleShouldTerminate = true;
                return;
            }
        }

        /// <summary>
        /// Peak on the low edge: moves the centre of the next sweep down and widens the step. Both
        /// flags stay clear, so DoFocusCycle sweeps again.
        /// </summary>
        private void CheckLeftPeak(FlatPeakValue flatPeakValue,
                                   FocusData data, double divideRatio)
        {
            // divideRatio is a double, so maxLen / divideRatio is a floating division.
            // With maxLen 9 and step 2, this moves WD by 9 for ratio 2 and by 6 for ratio 3.
            data.wdSearch -= data.wdStep * (data.maxLen / divideRatio);
            // The shift above used the step before this widening; the next sweep uses the larger
            // step.
            data.upAndDownCycles += CycleCounting(data, 1);

            Logger.Log(string.Format(
                "AutoFocus - Left at: {0} for new WD = {1}",
                flatPeakValue.maxIndex, FormatWd(data.wdSearch)));

            Logger.Log(string.Format(
                "AutoFocus - Increase WD step to {0} (search level {1}) (left)",
                FormatWd(data.wdStep), data.searchLevel));
        }

        /// <summary>
        /// Peak on the high edge: same as CheckLeftPeak but moves the sweep towards higher WD.
        /// </summary>
        private void CheckRightPeak(FlatPeakValue flatPeakValue,
                                    FocusData data, double divideRatio)
        {
            data.wdSearch += data.wdStep * (data.maxLen / divideRatio);
            data.upAndDownCycles += CycleCounting(data, 1);

            Logger.Log(string.Format(
                "AutoFocus - Right max at: {0} for new WD = {1}",
                flatPeakValue.maxIndex, FormatWd(data.wdSearch)));

            Logger.Log(string.Format(
                "AutoFocus - Increase WD step to {0} (search level {1}) (right)",
                 FormatWd(data.wdStep), data.searchLevel));
        }

        /// <summary>
        /// Dispatches on where the peak sits among maxLen samples. For maxLen 9, indices 2..6 go to
        /// the fit; 0 and 8 shift the sweep by maxLen/2 steps, and 1 and 7 by maxLen/3 steps.
        /// </summary>
        private void CheckPeak(FlatPeakValue flatPeakValue, FocusData data)
        {
            this.CheckFlatResult(flatPeakValue, data);

            if (data.focusCycleShouldContinue)
                return;

            // Flat sweep after an earlier good peak: that peak's WD becomes the result.
            if (data.focusCycleShouldTerminate)
            {
                data.wd = data.goodPeakWd;
                return;
            }

            if ((flatPeakValue.maxIndex > 1)
                && (flatPeakValue.maxIndex < data.maxLen - 2))
            {
                this.CheckGoodPeak(flatPeakValue, data);
            }
            else if (flatPeakValue.maxIndex < 2)
            {
                if (flatPeakValue.maxIndex == 0)
                {
                    this.CheckLeftPeak(flatPeakValue, data, 2);
                }
                else
                {
                    this.CheckLeftPeak(flatPeakValue, data, 3);
                }
            }
            else
            {
                if (flatPeakValue.maxIndex == data.maxLen - 1)
                {
                    this.CheckRightPeak(flatPeakValue, data, 2);
                }
                else
                {
                    this.CheckRightPeak(flatPeakValue, data, 3);
                }
            }
        }

        /// <summary>
        /// Measures peak spread: the square root of the summed squared drops from the peak over the
        /// window, divided by the peak value. It compares the result with MinimumDistributionWidth
        /// read as a percent. For example, peak 10 with neighbours 9, 8, 9, 8 gives sqrt(1+4+1+4) =
        /// 3.16, and 3.16 / 10 = 0.316, which passes a setting of 20.
        /// </summary>
        private bool IsReliable(double[,] sharpness,
                                int dataIndex, int maxIndex, int delta)
        {
            try
            {
                double sum = 0;

                for (int i = maxIndex - delta; i <= maxIndex + delta; ++i)
                {
                    double diff = sharpness[i, dataIndex] -
                                  sharpness[maxIndex, dataIndex];
                    sum += diff * diff;
                }
                sum = Math.Sqrt(sum);
                double distribWidth = sum / sharpness[maxIndex, dataIndex];

                if (distribWidth < LocalSettings.MinimumDistributionWidth / 100.0)
                {
                    Logger.Log(Severity.Warning,
                               string.Format(
                        "AutoFocus - Reliability failed for small distribution " +
                        "{0:F3}; requested {1:F3}", distribWidth,
                        LocalSettings.MinimumDistributionWidth/100.0));
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an index outside the rows, counts as unreliable.
                Logger.LogException(ex, "AutoFocus - TestReliability Exception");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves searchLevel by direction (+1 widens, -1 narrows) and rescales wdStep by
        /// SensitivityRatio. It returns 1 when the direction differs from the previous call, which
        /// lets callers count reversals.
        /// </summary>
        private int CycleCounting(FocusData data, int direction)
        {
            int ctr = 0;
            if (data.lastDirection != direction)
            {
                data.lastDirection = direction;
                ctr = 1;
            }
            data.searchLevel += direction;

            if (direction > 0)
            {
                // With ratio 2, step 10 becomes 20. If 20 is not below MaxWdSearchingStep, the
                // search stops with an exception instead.
                double testWdStep = data.wdStep * LocalSettings.SensitivityRatio;
                if (testWdStep < LocalSettings.MaxWdSearchingStep)
                {
                    data.wdStep = testWdStep;
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format("Focus cycling error - too big "+
                                   "WD step {0} (search level {1}).",
                         FormatWd(testWdStep), data.searchLevel)
                        + " Max allowed WD step is " +
                         FormatWd(LocalSettings.MaxWdSearchingStep) + ".");
                }
            }

            if (direction < 0)
            {
                // Narrowing has no lower limit here; it undoes a widening by the same ratio.
                data.wdStep /= LocalSettings.SensitivityRatio;
            }
            // Checked after the move, so the seventh net widening throws.
            if (data.searchLevel > MaxSearchLevels)
            {
                throw new InvalidCyclingException(
                    string.Format("Focus cycling error - too many search levels."
                                  + " MaxSearchLevels: {0}, searchLevel: {1}.",
                                   MaxSearchLevels, data.searchLevel));
            }
            return ctr;
        }


        /// <summary>
        /// Drives the WD through one sweep and grabs an image at each sample. The move to the next
        /// WD is issued right after each grab, before that image is scored.
        /// </summary>
        private double[,] CollectSharpnessData(int quadIndex,
                                               FocusData data, Rectangle rect)
        {
            Length wd0 = new Length(data.wdSearch);
            Length stepSize = new Length(data.wdStep);
            int numSteps = data.maxLen;

            int wd0Index;
            int stepsLeftCount;
            int oDStepsLeftCount;
            int stepsRightCount;

            Length[] wdSteps = this.GenerateWdSteps(wd0, stepSize, numSteps,
                out wd0Index, out stepsLeftCount,
                out oDStepsLeftCount, out stepsRightCount);

            // Index 0 is the overdrive point, so index 1 is the first sampled WD.
            data.wdLeftStartSearch = wdSteps[oDStepsLeftCount].Value;        

            // Walks from the centre down to the overdrive point (for maxLen 9, indices 5 down to
            // 0), then steps up to index 1. The first sample is therefore always approached from
            // lower WD.
            this.DoWdSteps(wdSteps, wd0Index, -stepsLeftCount - oDStepsLeftCount);
            this.DoWdStep(wdSteps, oDStepsLeftCount);

            // Rows that fail to be scored stay at zero.
            var sharpnessData = new double[data.maxLen, 3];
            
            for (int i = 0; i < data.maxLen; i++)
            {
                this.AbortIfRequested();

                AdornedImage image = null;

                try
                {
                    image = this.GetImage(quadIndex, rect);
                    // The test reduces to i + 1 < maxLen, so there is no move after the last
                    // sample.
                    if (oDStepsLeftCount + i + 1 < 
                        oDStepsLeftCount + data.maxLen)
                    {
                        //start to move WD for next cycle
                        this.WorkingDistanceNoDegauss = wdSteps[i + oDStepsLeftCount + 1];
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, 
                        string.Format("AutoFocus - Exception for {0}.cycle", i));
                    // If a grab fails, its row stays at zero and the WD still moves on to the next
                    // sample.
                    if (i + 1 < data.maxLen)
                    {
                        this.WorkingDistanceNoDegauss = wdSteps[i + oDStepsLeftCount + 1];
                    }
                    continue;
                }

                this.AbortIfRequested();

                try
                {
                    // Scoring happens after the next WD move has already been issued.
                    double[] lsharpness = this.GetSharpnessCriteria(i, image);

                    for (int j = 0; j < 3; ++j)
                        sharpnessData[i, j] = lsharpness[j];
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, 
                        string.Format(
                        "AutoFocus - Exception for {0}.cycle rect={1},{2}-{3},{4}",
                                      i, rect.Left, rect.Right, rect.Top, rect.Bottom));
                }
            } 
            
            return sharpnessData;
        }

        /// <summary>
        /// Generates a series of WD steps symmetric around 
        /// the specified initial WD value, 
        /// but taking into account the limits of WD.
        /// </summary>
        private Length[] GenerateWdSteps(Length wd0, Length stepSize, int numOfStepsToSample, 
                                         out int wd0Index, out int stepsLeftCount, 
                                         out int overDriveStepsLeftCount, out int stepsRightCount)
        {
            // One extra point below the sweep is the overdrive position. With 9 samples, stepsLeft
            // is 4, wd0Index 5, stepsRight 4 and the total 10, covering wd0 - 5 steps to wd0 + 4
            // steps. An even count such as 8 gives 4 on the left and 3 on the right.
            overDriveStepsLeftCount = 1;
            stepsLeftCount = numOfStepsToSample / 2;
            wd0Index = overDriveStepsLeftCount + stepsLeftCount;
            stepsRightCount = numOfStepsToSample - 1 - stepsLeftCount;
            int totalStepsCount = overDriveStepsLeftCount + stepsLeftCount + 1 + stepsRightCount;

            Length[] wdSteps = new Length[totalStepsCount];

            for (int stepIndex = 0; stepIndex < totalStepsCount; stepIndex++)
            {
                int rel = stepIndex - wd0Index;
                wdSteps[stepIndex] = wd0 + ((double)rel * stepSize);
            }

            // In case WD steps do not cover the WD limits, 
            // shift entire wd step sequence to be in WD limits:

            var wdLimits = this.Beam.WorkingDistance.LogicalLimits;

            // Only a low-side overrun is shifted. The check below throws AflException if any point
            // is still outside the limits, for example above Max or when the span is wider than
            // the limit range.
            Length minWdFromSteps = wdSteps.Min();
            if (minWdFromSteps < wdLimits.Min)
            {
                Length minWdStepOffset = wdLimits.Min - minWdFromSteps;
                for (int stepIndex = 0; stepIndex < totalStepsCount; stepIndex++)
                {
                    wdSteps[stepIndex] = wdSteps[stepIndex] + minWdStepOffset;
                }
            }

            if (!wdSteps.All(x => x >= wdLimits.Min)
                || !wdSteps.All(x => x <= wdLimits.Max))
            {
                Length minWd = wdSteps.Min();
                Length maxWd = wdSteps.Max();
                throw new AflException(string.Format(
                    "The WD samples in range {0} - {1} do not satisfy the WD limits {2}.", 
                    minWd, maxWd, wdLimits.ToString()));
            }

            return wdSteps;
        }

        /// <summary>
        /// Each stepping move waits a quarter of HardwareDelay; sampled positions get the full
        /// delay in GetImage.
        /// </summary>
        private void DoWdStep(IReadOnlyList<Length> wdSteps, int index)
        {
            this.WorkingDistanceNoDegauss = wdSteps[index];
            Thread.Sleep(this.LocalSettings.HardwareDelay / 4);
        }

        /// <summary>
        /// Visits stepCountAbsolute + 1 indices, including the start; for example, start 5 with -5
        /// visits 5 down to 0.
        /// </summary>
        private void DoWdSteps(IReadOnlyList<Length> wdSteps, int startIndex, int stepCountDirectional)
        {
            int stepCountAbsolute = Math.Abs(stepCountDirectional);
            int direction = stepCountDirectional >= 0 ? 1 : -1;
            int curIndex = startIndex;

            for (int i = 0; i <= stepCountAbsolute; i++)
            {
                this.DoWdStep(wdSteps, curIndex);
                curIndex += direction;
            }
        }



        /// <summary>
        /// Bilateral-filters the image, then scores it three times with the configured criterion
        /// type, the second and third calls passing 16, 1 and 64, 1. Absolute values are stored.
        /// </summary>
        private double[] GetSharpnessCriteria(int i, AdornedImage image)
        {
            AdornedImage filteredImage = null;

            try
            {
                filteredImage = Noising.Bilateral(image, null,
                                       1, 30, 1, 0.3, 0.7);
            }
            catch (Exception ex)
            {
                // A filter failure is only logged; filteredImage stays null and is still passed to
                // the scoring calls below.
                Logger.LogException(ex, 
                    string.Format(
                    "AutoFocus - AutoFocusCycle2 - Exception for {0}.cycle Bilateral", i));
            }

            double[] returnValue = new double[3];

            try
            {
                returnValue[0] = Math.Abs(ImageQuality.SharpnessCriteria(
                                           filteredImage,
                                           LocalSettings.SharpnessCriteriaType));

                returnValue[1] = Math.Abs(ImageQuality.SharpnessCriteria(
                                           filteredImage,
                                           LocalSettings.SharpnessCriteriaType, 16, 1));
                returnValue[2] = Math.Abs(ImageQuality.SharpnessCriteria(
                                           filteredImage,
                                           LocalSettings.SharpnessCriteriaType, 64, 1));

                return returnValue;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, 
                    string.Format("AutoFocus - AutoFocusCycle3 Exception for {0}.cycle Criteria={1}", i, ex.Message));
            }

            // Zeros mark a failed sample; in IsPeakFlat they pull the column minimum down to 0.
            for (int j = 0; j < 3; j++)
            {
                returnValue[j] = 0;
            }
            return returnValue;
        }

        /// <summary>
        /// Waits HardwareDelay before each grab and, if WaitFrames is set, grabs that many frames
        /// and discards the image. It then returns the reduced-area part grabbed with FrameCount
        /// frames.
        /// </summary>
        private AdornedImage GetImage(int quadIndex, Rectangle rect)
        {
            if (this.LocalSettings.HardwareDelay > 0)
            {
                Thread.Sleep(this.LocalSettings.HardwareDelay);
            }

            if (this.LocalSettings.WaitFrames != 0)
            {
                this.ImageDataSource(settings.BeamType, quadIndex).GetImage(
                    GetImageValidation.HardwareOnly, 
                    this.LocalSettings.WaitFrames, 60, 8);
            }

            return AcquisitionHelper.GetImagePart(
                    this.settings.BeamType, rect, quadIndex, this.settings.FrameCount,
                    60, 8, GetImageValidation.HardwareOnly);
        }

        static private string FormatWd(double distance)
        {
            // All WD values in log messages are formatted here, with 4 passed as the precision.
            return FormatingHelper.DistanceFormat(distance, 4);
        }
    }
}

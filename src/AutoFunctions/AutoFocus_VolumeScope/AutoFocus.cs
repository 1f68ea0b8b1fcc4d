/*
 * Automatic focusing for an SEM beam. StartInternal saves the beam and scan state and applies
 * dedicated reduced-area scan settings, field width and rotation. It then calls FindIdealFocus,
 * and its finally block restores everything except the working distance. FindIdealFocus runs
 * DoFocusCycle, which repeatedly sweeps the working distance over Steps positions and stores three
 * sharpness values per image in the shared sharpnessData. IsPeakFlat and CheckPeak then decide
 * whether to shift the sweep, enlarge or shrink the step, slow the scan, or accept a peak.
 * FocusData carries the search state between attempts, and only an accepted result within
 * MaxWdChange of the starting working distance is written back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Utilities;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope.Settings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using System.Threading;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_VolumeScope
{
    /// <summary>
    /// AutoFocus Autofunction.
    /// </summary>
    public class AutoFocus : AutoFunction<AutoFocusSettings>
    {
        /// <summary>
        /// Outcome of IsPeakFlat: whether all three sharpness columns look flat, plus the column
        /// chosen for peak evaluation with its maximum and the index of that maximum.
        /// </summary>
        private struct FlatPeakValue
        {
            public bool isFlatPeak;
            /// <summary>
            /// Column of sharpnessData used for the peak; it stays 0 when every column is flat.
            /// </summary>
            public int gradientIndex;
            public int minIndex;
            public int maxIndex;
            public double maxCriteria;

            /// <summary>
            /// Starts with all indices and the maximum at zero; IsPeakFlat passes true and clears
            /// the flag when it finds a column that is not flat.
            /// </summary>
            public FlatPeakValue(bool isFlat)
            {
                this.isFlatPeak = isFlat;
                this.gradientIndex = 0;
                this.minIndex = 0;
                this.maxIndex = 0;
                this.maxCriteria = 0.0;
            }
        }

        /// <summary>
        /// Search state for one DoFocusCycle call, shared by CollectSharpnessData and the Check
        /// methods; its fields are changed across attempts, so each later sweep continues from the
        /// earlier decisions.
        /// </summary>
        private class FocusData
        {
            public bool peakIsGood;
            /// <summary>
            /// Net number of step enlargements minus reductions. CycleCounting throws once it
            /// exceeds MaxSearchLevels, and CheckGoodPeak accepts a reliable peak as final only
            /// when it is back at 0.
            /// </summary>
            public int searchLevel;
            /// <summary>
            /// Number of direction changes counted by CycleCounting; CheckGoodPeak throws when it
            /// exceeds MaxUpAndDownCycles.
            /// </summary>
            public int upAndDownCycles;
            /// <summary>
            /// +1 or -1 from the last CycleCounting call and 0 before the first one, so the first
            /// call always counts as a change.
            /// </summary>
            public int lastDirection;
            /// <summary>
            /// Line integration factor applied by CheckFlatResult: 1, then 2, then 4; a slow-down
            /// is only tried while it is below 3.
            /// </summary>
            public int slowDownRatio;
            /// <summary>
            /// WD of the last reliable peak found above search level 0; it is used when a later
            /// sweep turns out flat.
            /// </summary>
            public double goodPeakWd;
            /// <summary>
            /// Set by the Check methods and cleared by ToBeGoodResult at the start of each check;
            /// only the terminate flag ends DoFocusCycle.
            /// </summary>
            public bool focusCycleShouldContinue;
            public bool focusCycleShouldTerminate;

            /// <summary>
            /// Starting WD; it is never changed and is returned when all attempts fail.
            /// </summary>
            public readonly double wdResult;
            /// <summary>
            /// Centre of the next sweep; the left/right checks shift it and each reliable peak
            /// above level 0 replaces it.
            /// </summary>
            public double wdSearch;
            public double wdLeftStartSearch;
            /// <summary>
            /// Distance between sweep samples; CycleCounting and CheckFlatResult double or halve
            /// it.
            /// </summary>
            public double wdStep;
            /// <summary>
            /// Final WD, valid once focusCycleShouldTerminate is set.
            /// </summary>
            public double wd;
            public readonly int level;
            public int searchIndex;
            /// <summary>
            /// Number of samples per sweep, which is also the row count of sharpnessData.
            /// </summary>
            public readonly int maxLen;

            public FocusData(double wdExpectedResult, double wdStep, int level, int maxLen)
            {
                this.slowDownRatio = 1;
                this.wdResult = wdExpectedResult;
                this.wdSearch = wdExpectedResult;
                this.wdStep = wdStep;
                this.level = level;
                this.maxLen = maxLen;
            }

            /// <summary>
            /// Resets both flags so each check starts from neither continue nor terminate; a check
            /// that returns with both still false lets CheckPeak go on to the position tests.
            /// </summary>
            public void ToBeGoodResult()
            {
                this.focusCycleShouldContinue = false;
                this.focusCycleShouldTerminate = false;
            }
        }

        /// <summary>
        /// Result of a focus cycle.
        /// </summary>
        private class FocusResult
        {
            /// <summary>
            /// A successful DoFocusCycle leaves this at its default value; only the failure path
            /// sets Fail.
            /// </summary>
            public ReturnResult result;
            public double wd;
        }

        /// <summary>
        /// Fixed tuning values of the search, independent of the loaded AutoFocusSettings.
        /// </summary>
        private class LocalSettings
        {
            /// <summary>
            /// Samples per sweep; with 8, the sweep covers 4 steps below the centre up to 3 steps
            /// above it.
            /// </summary>
            public const int Steps = 8;
            public const int Levels = 1;
            /// <summary>
            /// Factor by which the step is multiplied or divided and by which line integration is
            /// raised.
            /// </summary>
            public const double SensitivityRatio = 2.0;
            /// <summary>
            /// A column whose minimum/maximum ratio is below this counts as a real, non-flat peak.
            /// </summary>
            public const double MinimumRelativePeakHeight = 0.9;
            /// <summary>
            /// A percentage; IsReliable divides it by 100 to get the minimum spread relative to the
            /// peak value.
            /// </summary>
            public const double MinimumDistributionWidth = 1.0;
            /// <summary>
            /// Pause in milliseconds before each image request.
            /// </summary>
            public const int HardwareDelay = 20;
            public const int WaitFrames = 1;
            public const ImageQuality.SharpnessCriteriaType SharpnessCriteriaType = ImageQuality.SharpnessCriteriaType.L1NormXY;
            /// <summary>
            /// Largest allowed distance between the final WD and the starting WD, in the same units
            /// as Length.Value.
            /// </summary>
            public const double MaxWdChange = 0.0001;
            /// <summary>
            /// Upper limit for wdStep: CycleCounting throws if doubling would reach it, while
            /// CheckFlatResult just skips the doubling.
            /// </summary>
            public const double MaxWdSearchingStep = 0.0001;
        }

        private const int MaxSearchLevels = 6;
        private const int MaxUpAndDownCycles = 12;
        /// <summary>
        /// Rotation counter in degrees used when AutoScanRotation90Degs is set; it is static, so
        /// all instances share it.
        /// </summary>
        private static int autoScanRotation90Degs;

        /// <summary>
        /// Sharpness of each sweep sample, one row per WD position and one column per criterion;
        /// DoFocusCycle writes it, and IsPeakFlat, CheckGoodPeak and IsReliable read it.
        /// </summary>
        private double[,] sharpnessData;
        /// <summary>
        /// Fitted curve values for the chosen column, filled by CheckGoodPeak.
        /// </summary>
        private double[,] regressionData;

        /// <summary>
        /// Beam selected by settings.BeamType, looked up again on every access.
        /// </summary>
        protected IBeam Beam
        {
            get
            {
                return this.Microscope.Beams[this.settings.BeamType];
            }
        }

        /// <summary>
        /// Write-only WD setter: electron beams take the no-degauss target, and any other beam type
        /// takes the normal target.
        /// </summary>
        protected Length WorkingDistanceNoDegauss
        {
            set
            {
                if (this.settings.BeamType == BeamType.ElectronBeamDataType)
                {
                    this.Beam.WorkingDistance.TargetValueNoDegauss = value;
                }
                else
                {
                    this.Beam.WorkingDistance.TargetValue = value;
                }
            }
        }

        #region AutoFunction<AutoFocusSettings> Members

        public AutoFocus()
        {
            this.ResetSettings();
        }

        /// <summary>
        /// Replaces the settings with a new AutoFocusSettings built from the settings namespace
        /// plus ".AutoFocus.xml".
        /// </summary>
        public override void ResetSettings()
        {
            this.Settings = new AutoFocusSettings(typeof(AutoFocusSettings).Namespace + ".AutoFocus.xml");
        }

        /// <summary>
        /// Returns Ok after a successful search and Abort when aborted; any other exception
        /// restores the WD and is rethrown. In every case the finally block restores the
        /// acquisition, rotation, field width, scan settings and line integration saved below.
        /// </summary>
        protected override AutoFunctionResult StartInternal()
        {
            autoScanRotation90Degs = 0;

            Logger.LogObject(new LocalSettings());

            Stopwatch swAfTotal = new Stopwatch();
            swAfTotal.Start();

            // save original settings
            int lineIntegration = this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            // On failure only the WD is restored; on success the new focus is kept.
            Length oldWd = this.Beam.WorkingDistance.TargetValue;
            ScanSettings oldReducedAreaScanSettings = this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ReadReducedAreaScanSettings();
            ScanSettings oldScanSettings = this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ReadCurrentScanSettings();
            Length oldHorizontalFieldWidth = this.Beam.HorizontalFieldWidth.TargetValue;
            Angle oldScanRotation = this.Beam.ScanRotation.TargetValue;
            // ---

            try
            {
                // Starts from a clone of the saved reduced-area settings, leaving the saved object
                // for the restore in the finally block.
                ScanSettings autoFocusScanSettings = (ScanSettings)oldReducedAreaScanSettings.Clone();
                autoFocusScanSettings.DwellTime = new Time(this.settings.DwellTime);
                autoFocusScanSettings.NumberOfFrames = this.settings.FrameCount;

                // Use only frame integration OR line integration.
                if (autoFocusScanSettings.NumberOfFrames != 1)
                {
                    autoFocusScanSettings.Filter = FilterType.FrameIntegration;
                }
                else
                {
                    autoFocusScanSettings.Filter = FilterType.NoFilter;
                }
                autoFocusScanSettings.LineIntegration = this.settings.LineIntegration;

                autoFocusScanSettings.ColorDepth = this.settings.Resolution.BitDepth;
                autoFocusScanSettings.ScanResolution = new ScanResolution(this.settings.Resolution.Width, this.settings.Resolution.Height);

                ReducedAreaLocation reducedArea;
                if (this.settings.IsPositionRandom)
                {
                    Random randomizer = new Random();
                    // The expression subtracts Top, so that Top plus this offset is a random value
                    // in [0, 1 - Height). Example: Height 0.2, Top 0.3 and a random 0.5 give 0.5 *
                    // 0.8 - 0.3 = 0.1. The horizontal offset is 0.
                    double randomTop =
                        (randomizer.NextDouble() * (1 - this.settings.ReducedAreaLocation.Height))
                        - this.settings.ReducedAreaLocation.Top;
                    reducedArea = this.settings.ReducedAreaLocation.CopyWithOffset(0, randomTop) as ReducedAreaLocation;
                }
                else
                {
                    reducedArea = this.settings.ReducedAreaLocation as ReducedAreaLocation;
                }

                autoFocusScanSettings.ReducedArea = reducedArea.ToWindowsRect();

                this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ApplyCurrentScanSettings(autoFocusScanSettings);

                // An explicit non-zero HFW wins over HFWFactor, and a factor close to 1 leaves the
                // field width unchanged.
                double? hfw = settings.HFW;
                if (hfw.HasValue && hfw.GetValueOrDefault() != 0)
                {
                    BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoFocus", Beam, new Length(hfw.Value));
                }
                else if (!Utils.DoublesAreCloseEnough(this.settings.HFWFactor, 1.0))
                {
                    double scaledHfw = oldHorizontalFieldWidth * this.settings.HFWFactor;
                    BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoFocus", Beam, new Length(scaledHfw));
                }

                // The automatic 90-degree rotation overrides a fixed ScanRotation.
                if (this.settings.ScanRotation.HasValue && !this.settings.AutoScanRotation90Degs)
                {
                    this.Beam.ScanRotation.TargetValue = new Angle(this.settings.ScanRotation.Value);
                }

                if (this.settings.AutoScanRotation90Degs)
                {
                    // Adds 90 degrees; a value above 270 wraps back to 0.
                    autoScanRotation90Degs += 90;
                    if (autoScanRotation90Degs > 271) autoScanRotation90Degs = 0;
                    this.Beam.ScanRotation.TargetValue = new Angle(autoScanRotation90Degs, AngleUnit.Degree);
                }

                // The reduced area converted to pixels is the rectangle cut from each acquired
                // image.
                FindIdealFocus(this.DisplayIndex, TypeConvertor.GetReducedAreaLocationInPixels(reducedArea, this.settings.Resolution as ImageResolution));

                return AutoFunctionResult.Ok;
            }
            catch (AbortException)
            {
                // Sweeps move the WD even though FindIdealFocus writes a result only on success,
                // so the saved WD is put back here.
                RestoreOriginalSettings(oldWd);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                RestoreOriginalSettings(oldWd);
                throw;
            }
            finally
            {
                // These restores also run after an abort or error; line integration is restored
                // last because CheckFlatResult may have raised it.
                this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).StopAcquiring();
                this.Beam.ScanRotation.TargetValue = oldScanRotation;
                BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoFocus", Beam, oldHorizontalFieldWidth);
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(
                    this.ImageDataSource(this.settings.BeamType, this.DisplayIndex), oldReducedAreaScanSettings);
                this.ImageDataSource(this.settings.BeamType, this.DisplayIndex).ApplyCurrentScanSettings(oldScanSettings);
                this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = lineIntegration;
                swAfTotal.Stop();
                // Elapsed time as hours:minutes:seconds.hundredths; for example, 1234 ms gives
                // 00:00:01.23.
                string swTotalFormat = string.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    swAfTotal.Elapsed.Hours, swAfTotal.Elapsed.Minutes,
                    swAfTotal.Elapsed.Seconds, swAfTotal.Elapsed.Milliseconds / 10);
                Logger.Log("AutoFocus - AF total time:" + swTotalFormat);
            }
        }

        #endregion

        #region AutoFunctionLogBase Members

        /// <summary>
        /// Reports the beam's actual WD, which after a successful run is the focus found.
        /// </summary>
        protected override string GetAffectedParameterNamesAndValues()
        {
            return string.Format("beam {0}: WD = {1}", this.settings.BeamType, this.Beam.WorkingDistance.ActualValue);
        }

        #endregion

        /// <summary>
        /// Restore (original) WD.
        /// </summary>
        private void RestoreOriginalSettings(Length oldWd)
        {
            // Uses the same beam-dependent setter as the search, so electron beams are restored
            // without degauss.
            this.WorkingDistanceNoDegauss = oldWd;
        }

        /// <summary>
        /// Find ideal focus for WD is always rising for N steps in WDStep step
        /// </summary>
        private void FindIdealFocus(int quadIndex, Rectangle rect)
        {
            // start acquiring
            this.ImageDataSource(this.settings.BeamType, quadIndex).StartAcquiring();

            // Centre of the first sweep and reference for the final MaxWdChange check.
            double expectedWd = this.Beam.WorkingDistance.TargetValue.Value;

            int maxLen = LocalSettings.Steps;
            double wdStep = this.settings.WDStep;
            double wdSearch = expectedWd;
            FocusResult returnFocusResult = new FocusResult();

            // Stays Fail if the level loop does not run.
            ReturnResult result = ReturnResult.Fail;

            // With Levels = 1 this makes a single cycle. The loop continues only while
            // returnFocusResult.result equals Ok; neither the new FocusResult nor a successful
            // DoFocusCycle assigns result, so both keep its default value.
            for (int i = 0; i < LocalSettings.Levels && (returnFocusResult.result == ReturnResult.Ok); i++)
            {
                this.AbortIfRequested();

                Logger.Log(string.Format("AutoFocus - level {0}; WD = {1}", i, FormatWd(wdSearch)));
                returnFocusResult = DoFocusCycle(quadIndex, maxLen, wdSearch, wdStep, rect, i);
                wdSearch = returnFocusResult.wd;
                // Each further level would search around the previous result with half the step.
                wdStep = wdStep / LocalSettings.SensitivityRatio;
                result = returnFocusResult.result;
            }

            // Example: a start of 0.0040 and a result of 0.00415 differ by 0.00015 > 0.0001, so
            // the run throws and StartInternal restores the old WD. A failed cycle returns the
            // start WD and passes this check.
            if (Math.Abs(wdSearch - expectedWd) > LocalSettings.MaxWdChange)
                throw new Exception("AutoFocus - AF failed due to the WD change is too big: " + FormatWd(wdSearch - expectedWd));
            // Ready is accepted as well as Ok; anything else, including Fail, throws.
            if (result == ReturnResult.Ok || result == ReturnResult.Ready)
            {
                this.Progress = 1.0;
                this.WorkingDistanceNoDegauss = new Length(wdSearch);
            }
            else
                throw new Exception("AutoFocus - returned result is " + result);

            // stop acquiring
            this.ImageDataSource(this.settings.BeamType, quadIndex).StopAcquiring();
        }

        /// <summary>
        /// Makes up to 30 sweep attempts that share one FocusData; each collects sharpness,
        /// classifies the peak and lets CheckPeak update the search. Returns the WD once a check
        /// sets the terminate flag; after 30 attempts it returns the starting WD with Fail.
        /// </summary>
        private FocusResult DoFocusCycle(int quadIndex, int maxLen, double expectedWd, double wdStep, Rectangle rect, int level)
        {
            FocusResult focusResult = new FocusResult();
            FocusData data = new FocusData(expectedWd, wdStep, level, maxLen);
            FlatPeakValue flatPeakValue = default(FlatPeakValue);

            for (int attempt = 0; attempt < 30; attempt++)
            {
                this.AbortIfRequested();

                data.searchIndex = attempt;
                try
                {
                    // Must run before IsPeakFlat and CheckPeak, which read the sharpnessData field
                    // it fills.
                    sharpnessData = this.CollectSharpnessData(quadIndex, data, rect);

                    flatPeakValue = IsPeakFlat(data.maxLen);
                    this.CheckPeak(flatPeakValue, data);

                    if (data.focusCycleShouldTerminate)
                    {
                        focusResult.wd = data.wd;
                        return focusResult;
                    }

                    // Within a cycle, progress runs from level up to level + 29/30.
                    this.Progress = attempt / 30.0 / 1.0 + level / 1.0;
                }
                catch (AbortException)
                {
                    throw;
                }
                catch (InvalidOperationException exInvalid)
                {
                    Logger.LogException(exInvalid, "AutoFocus - AF invalid cycling Exception");
                    throw new InvalidOperationException("Focus cycling error");
                }
                catch (Exception ex)
                {
                    // The attempt is used up, and the loop continues with the FocusData state as
                    // the failing step left it.
                    Logger.LogException(ex, string.Format("AutoFocus - Cycle exception for {0}.cycle MI={1}, MC={2}", data.searchIndex, flatPeakValue.maxIndex, flatPeakValue.maxCriteria));
                }
            }
            Logger.Log(Severity.Warning, "AutoFocus - Failed and return original WD: " + FormatWd(data.wdResult));
            focusResult.result = ReturnResult.Fail;
            focusResult.wd = data.wdResult;
            return focusResult;
        }

        /// <summary>
        /// Examines the first maxLen rows of each of the three columns. A column is a real peak
        /// when min/max &lt; MinimumRelativePeakHeight, and the first such column is chosen;
        /// otherwise column 0 is used and the result is marked flat. Example: a column ranging from
        /// 0.5 to 1.0 has ratio 0.5 and is not flat, while one from 0.95 to 1.0 gives 0.95 and is
        /// flat.
        /// </summary>
        private FlatPeakValue IsPeakFlat(int maxLen)
        {
            FlatPeakValue returnFlatPeakValue = new FlatPeakValue(true);

            // because standard SEM and VoltageContrast
            const int dataMaxSize = 3;
            int[] maxIndex = new int[dataMaxSize];
            double[] maxCriteria = new double[dataMaxSize];
            double[] minCriteria = new double[dataMaxSize]; // for gradient test
            double[] gradient = new double[dataMaxSize];

            for (int i = 0; i < dataMaxSize; i++)
            {
                maxIndex[i] = 0;
                maxCriteria[i] = 0.0;
                minCriteria[i] = 1e45; // for gradient test
                gradient[i] = 0.0;
            }

            // CALCULATION
            // collect peaks
            for (int j = 0; j < dataMaxSize; j++)
            {
                for (int i = 0; i < maxLen; i++)
                {
                    this.AbortIfRequested();

                    // The strict comparison keeps the first index among equal maxima; a column of
                    // zeros keeps maxCriteria 0 and index 0.
                    if (sharpnessData[i, j] > maxCriteria[j])
                    {
                        maxCriteria[j] = sharpnessData[i, j];
                        maxIndex[j] = i;
                    }
                    if (sharpnessData[i, j] < minCriteria[j]) // gradient test
                        minCriteria[j] = sharpnessData[i, j]; // - " -
                }
                // With a maximum of 0 this is 0/0 = NaN, which fails the comparison below, so an
                // all-zero column counts as flat.
                gradient[j] = minCriteria[j] / maxCriteria[j]; // - " -
            }

            // check peak gradient
            for (int j = 0; j < dataMaxSize; j++)
            {
                if (gradient[j] < LocalSettings.MinimumRelativePeakHeight)
                {
                    returnFlatPeakValue.isFlatPeak = false;
                    returnFlatPeakValue.gradientIndex = j;

                    Logger.Log("AutoFocus - Non flat peak for index: " + j);
                    break;
                }
            }

            returnFlatPeakValue.maxIndex = maxIndex[returnFlatPeakValue.gradientIndex];
            returnFlatPeakValue.maxCriteria = maxCriteria[returnFlatPeakValue.gradientIndex];

            return returnFlatPeakValue;
        }

        /// <summary>
        /// Fits a quadratic to the samples around the maximum of the chosen column and turns its
        /// vertex into a WD. An unreliable peak widens the step. A reliable one either narrows the
        /// step and re-centres the sweep (search level above 0) or becomes the final result (level
        /// 0).
        /// </summary>
        private void CheckGoodPeak(FlatPeakValue flatPeakValue, FocusData data)
        {
            data.ToBeGoodResult();

            {
                double peakPoint = 0.0;
                int delta = 2; // delta = 2 - default
                // The fit window is widened to ±3 only when at least 3 samples lie on each side of
                // the maximum; otherwise it stays ±2.
                if (Math.Min(flatPeakValue.maxIndex, (data.maxLen - 1 - flatPeakValue.maxIndex)) > delta)
                {
                    // With 8 samples, maxIndex 3 or 4 gives ±3 (samples 0-6 or 1-7), and maxIndex
                    // 2 or 5 gives ±2 (samples 0-4 or 3-7), so the window always stays inside the
                    // sweep.
                    delta = 3;
                }

                double newWd = data.wdResult;

                int j = flatPeakValue.gradientIndex;
                regressionData = new double[data.maxLen, 3];
                // Column j is the one IsPeakFlat chose, so the fit uses the criterion that showed
                // a real peak.
                if (IsReliable(sharpnessData, j, flatPeakValue.maxIndex, delta))
                {
                    // 2. X3 - PEAK POINT - Quadratic Least Squares
                    int jj = j;
                    QuadraticLeastSquareRegression lsm = new QuadraticLeastSquareRegression();
                    for (int i = flatPeakValue.maxIndex - delta; i <= flatPeakValue.maxIndex + delta; i++)
                    {
                        // The x values are centred on the maximum, so the fitted vertex is an
                        // offset from maxIndex.
                        lsm.AddPoints(i - flatPeakValue.maxIndex, sharpnessData[i, jj]);
                    }

                    // Vertex of y = a·x² + b·x + c, taking aTerm and bTerm as the quadratic and
                    // linear coefficients; for example, a = -2 and b = 1 give an offset of 0.25.
                    peakPoint = -(lsm.bTerm()) / (2.0 * lsm.aTerm());

                    for (int i = 0; i < data.maxLen; i++)
                    {
                        regressionData[i, jj] = lsm.getPredictedY(i - flatPeakValue.maxIndex);
                    }

                    // The WD below follows the sweep layout, in which sample i lies at wdSearch -
                    // wdStep*(maxLen/2) + wdStep*i. Example: wdSearch 0.004, wdStep 0.00001,
                    // maxIndex 4 and offset 0.3 give 0.004 - 0.00004 + 0.000043 = 0.004003.
                    this.AbortIfRequested();

                    // find WD for peakIndex
                    newWd = data.wdSearch - data.wdStep * (data.maxLen / 2) + data.wdStep * (peakPoint + flatPeakValue.maxIndex);
                }
                else // try again with step2
                {
                    // For an unreliable peak the step is doubled, and the next attempt sweeps
                    // around the same centre.
                    data.upAndDownCycles += CycleCounting(data, 1);

                    Logger.Log(string.Format("AutoFocus - Increase WD step to {0} (search level {1}) - no reliability",
                        FormatWd(data.wdStep), data.searchLevel));
                    data.focusCycleShouldContinue = true;
                    return;
                }

                // Above level 0 the step is still enlarged, so the peak only re-centres the sweep
                // and the step is halved once.
                if (data.searchLevel > 0)
                {
                    // Repeated alternation between widening and narrowing ends the cycle with an
                    // InvalidOperationException, which DoFocusCycle rethrows.
                    if (data.upAndDownCycles > MaxUpAndDownCycles)
                    {
                        throw new InvalidOperationException(
                            string.Format("Focus cycling error - too many up and down cycles ({0})",
                            data.upAndDownCycles));
                    }

                    data.upAndDownCycles += CycleCounting(data, -1);

                    data.wdSearch = newWd;
                    data.peakIsGood = true; // here
                    // Kept as the fallback for CheckFlatResult in case a later, narrower sweep
                    // turns out flat.
                    data.goodPeakWd = newWd;

                    Logger.Log(string.Format("AutoFocus - Decrease WD step to {0} (search level {1}) for good peak",
                        FormatWd(data.wdStep), data.searchLevel));
                    data.focusCycleShouldContinue = true;
                    return;
                }
                else
                {
                    Logger.Log(string.Format("AutoFocus - OK at position: {0} for WD = {1}",
                        peakPoint + flatPeakValue.maxIndex, FormatWd(newWd)));
                    // Level 0 means the step equals the one this cycle started with, so this peak
                    // is the result.
                    data.wd = newWd;
                    data.focusCycleShouldTerminate = true;
                }

            }
        }

        /// <summary>
        /// Handles a flat sweep in stages. First come up to two slow-down attempts: the step is
        /// doubled while it stays below MaxWdSearchingStep, and line integration is doubled while
        /// it is below 64. After that the step is enlarged through CycleCounting; the search ends
        /// with the last good peak if there is one and otherwise continues.
        /// </summary>
        private void CheckFlatResult(FlatPeakValue flatPeakValue, FocusData data)
        {
            data.ToBeGoodResult();

            // Not flat: both flags stay false, and CheckPeak goes on to the position tests.
            if (!flatPeakValue.isFlatPeak)
            {
                return;
            }

            // True only for slowDownRatio 1 and 2, so this branch runs at most twice.
            if (data.slowDownRatio < LocalSettings.SensitivityRatio + 1)
            {
                if (data.wdStep * LocalSettings.SensitivityRatio < LocalSettings.MaxWdSearchingStep)
                {
                    data.wdStep *= LocalSettings.SensitivityRatio;
                }

                // Doubled even when line integration is already at 64, so the slow-down stage is
                // still used up.
                data.slowDownRatio *= (int)LocalSettings.SensitivityRatio;

                int oldLI = this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;

                // Example: 16 becomes 32. At 64 or more there is no further raise, and the code
                // falls through to the step enlargement.
                if (oldLI < 64)
                {
                    this.Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = oldLI * (int)LocalSettings.SensitivityRatio;
                    Logger.Log(string.Format("AutoFocus - Try to slow down x{0} with line integration.",
                            data.slowDownRatio));
                    data.focusCycleShouldContinue = true;
                    return;
                }
            }

            // May throw if the doubled step would reach MaxWdSearchingStep or if the search level
            // exceeds MaxSearchLevels.
            data.upAndDownCycles += CycleCounting(data, 1);

            if (!data.peakIsGood)
            {
                Logger.Log(string.Format("AutoFocus - Increase WD step to {0} (search level {1}) flat peak (check 'MinimumRelativePeakHeight'?)",
                    FormatWd(data.wdStep), data.searchLevel));
                data.focusCycleShouldContinue = true;
                return;
            }
            Logger.Log("AutoFocus - Use last good peak " + FormatWd(data.goodPeakWd) + " for having flat peak");
            // CheckPeak copies goodPeakWd into data.wd when it sees this flag.
            data.focusCycleShouldTerminate = true;
        }

        /// <summary>
        /// Maximum at the low end of the sweep: moves the centre down by maxLen/divideRatio steps
        /// using the current step, then doubles the step. With 8 samples this is 4 steps for index
        /// 0 and about 2.67 for index 1.
        /// </summary>
        private void CheckLeftPeak(FlatPeakValue flatPeakValue, FocusData data, double divideRatio)
        {
            data.wdSearch -= data.wdStep * (data.maxLen / divideRatio);
            data.upAndDownCycles += CycleCounting(data, 1);

            Logger.Log(string.Format("AutoFocus - Left at: {0} for new WD = {1}",
                flatPeakValue.maxIndex, FormatWd(data.wdSearch)));

            Logger.Log(string.Format("AutoFocus - Increase WD step to {0} (search level {1}) (left)",
                FormatWd(data.wdStep), data.searchLevel));
        }

        /// <summary>
        /// Mirror of CheckLeftPeak for a maximum at the high end: index maxLen-1 moves the centre
        /// up by maxLen/2 steps and index maxLen-2 by maxLen/3 steps, before the step is doubled.
        /// </summary>
        private void CheckRightPeak(FlatPeakValue flatPeakValue, FocusData data, double divideRatio)
        {
            data.wdSearch += data.wdStep * (data.maxLen / divideRatio);
            data.upAndDownCycles += CycleCounting(data, 1);

            Logger.Log(string.Format("AutoFocus - Right max at: {0} for new WD = {1}",
                flatPeakValue.maxIndex, FormatWd(data.wdSearch)));

            Logger.Log(string.Format("AutoFocus - Increase WD step to {0} (search level {1}) (right)",
                FormatWd(data.wdStep), data.searchLevel));
        }

        /// <summary>
        /// Chooses the reaction to one sweep. Flat results are handled first; otherwise the
        /// position of the maximum decides. With 8 samples, indices 2-5 go to CheckGoodPeak, 0-1
        /// shift the sweep down and 6-7 shift it up.
        /// </summary>
        private void CheckPeak(FlatPeakValue flatPeakValue, FocusData data)
        {
            this.CheckFlatResult(flatPeakValue, data);

            if (data.focusCycleShouldContinue)
            {
                return;
            }
            // At this point only the flat path can have set the terminate flag, and then the last
            // good peak is the result.
            if (data.focusCycleShouldTerminate)
            {
                data.wd = data.goodPeakWd;
                return;
            }

            // Peak in the middle
            if (flatPeakValue.maxIndex > 1 && flatPeakValue.maxIndex < (data.maxLen - 2))
            {
                this.CheckGoodPeak(flatPeakValue, data);
            }
            else if (flatPeakValue.maxIndex < 2) // Peak on the left
            {
                if (flatPeakValue.maxIndex == 0)
                {
                    this.CheckLeftPeak(flatPeakValue, data, 2.0);
                }
                else
                {
                    this.CheckLeftPeak(flatPeakValue, data, 3.0);
                }
            }
            else // Peak on the right
            {
                if (flatPeakValue.maxIndex == (data.maxLen - 1))
                {
                    this.CheckRightPeak(flatPeakValue, data, 2.0);
                }
                else
                {
                    this.CheckRightPeak(flatPeakValue, data, 3.0);
                }
            }
        }

        /// <summary>
        /// Spread test: the square root of the summed squared differences from the peak sample over
        /// the window, divided by the peak value, must reach MinimumDistributionWidth/100 (0.01).
        /// Example: a peak of 100 with neighbours 99.5, 99.7, 99.6 and 99.8 gives about 0.0073 and
        /// fails.
        /// </summary>
        private bool IsReliable(double[,] sharpness, int dataIndex, int maxIndex, int delta)
        {
            try
            {
                // Calculate distribution width
                double a = 0.0;
                for (int i = maxIndex - delta; i <= maxIndex + delta; i++)
                {
                    double help = sharpness[i, dataIndex] - sharpness[maxIndex, dataIndex];
                    a = a + (help * help);
                }
                a = Math.Sqrt(a);

                // With a zero peak value the ratio is infinite or NaN, and neither is below the
                // limit, so the test passes.
                double peakTest = a / sharpness[maxIndex, dataIndex];

                if (peakTest < LocalSettings.MinimumDistributionWidth / 100.0)
                {
                    Logger.Log(Severity.Warning, string.Format("AutoFocus - Reliability failed for small distribution {0:F3}; requested {1:F3}", peakTest, LocalSettings.MinimumDistributionWidth / 100.0));
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Any exception makes the peak count as unreliable.
                Logger.LogException(exc, "AutoFocus - TestReliability Exception");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves the search one level up (+1, step doubled) or down (-1, step halved). Returns 1
        /// when the direction differs from the previous call and 0 otherwise. Example: starting
        /// from 0.00001, four increases would give 0.00016; the fourth reaches MaxWdSearchingStep
        /// and throws.
        /// </summary>
        private int CycleCounting(FocusData data, int direction)
        {
            int returnCycle = 0;

            if (data.lastDirection != direction)
            {
                data.lastDirection = direction;
                returnCycle = 1;
            }
            // Updated before the step checks, so the level in the error message already includes
            // this move.
            data.searchLevel += direction;

            if (direction > 0) // up
            {
                double newWdStep = data.wdStep * LocalSettings.SensitivityRatio;
                if (newWdStep < LocalSettings.MaxWdSearchingStep)
                {
                    data.wdStep = newWdStep;
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format("Focus cycling error - too big WD step {0} (search level {1}).",
                        FormatWd(newWdStep), data.searchLevel) +
                        " Max allowed WD step is " + FormatWd(LocalSettings.MaxWdSearchingStep) + ".");
                }
            }
            if (direction < 0)
            {
                data.wdStep /= LocalSettings.SensitivityRatio;
            }

            // More than MaxSearchLevels net increases end the cycle.
            if (data.searchLevel > MaxSearchLevels)
            {
                throw new InvalidOperationException(string.Format(
                    "Focus cycling error - too many search levels ({0})", data.searchLevel));
            }

            return returnCycle;
        }

        /// <summary>
        /// Sweeps maxLen WD positions and returns a maxLen×3 sharpness table, where sample i is
        /// imaged at the left start plus i steps. Rows whose image or criteria fail stay zero.
        /// </summary>
        private double[,] CollectSharpnessData(int quadIndex, FocusData data, Rectangle rect)
        {
            // 1. step - collect data
            double wd = data.wdSearch;
            int maxLen = data.maxLen;
            // With 8 samples, 4 positions lie below the centre and 3 above it.
            int stepCount = maxLen / 2;

            // Also sets the WD to the left start position, where the first image is taken.
            double wdTemporary = this.PrepareWd(wd, data.wdStep, stepCount);
            data.wdLeftStartSearch = wdTemporary;

            double[,] sharpnessCriteria = new double[maxLen, 3]; // because standard SEM and VoltageContrast

            for (int i = 0; i < maxLen; i++)
            {
                this.AbortIfRequested();

                Fei.Imaging.AdornedImage image = null;
                try
                {
                    image = this.GetImage(quadIndex, rect);
                    // The next position is set as soon as the image is taken, before its sharpness
                    // is evaluated.
                    this.WorkingDistanceNoDegauss = new Length(wdTemporary + data.wdStep);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, string.Format("AutoFocus - Exception for {0}.cycle", i));
                    // A failed acquisition still advances the WD and the position counter, so
                    // later samples stay at their planned WDs.
                    this.WorkingDistanceNoDegauss = new Length(wdTemporary + data.wdStep);
                    wdTemporary = wdTemporary + data.wdStep;
                    continue;
                }

                this.AbortIfRequested();

                try
                {
                    double[] criteria = this.GetSharpnessCriteria(i, image);
                    for (int j = 0; j < 3; j++)
                    {
                        sharpnessCriteria[i, j] = criteria[j];
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogException(exc, string.Format("AutoFocus - Exception for {0}.cycle rect={1},{2}-{3},{4}", i, rect.Left, rect.Right, rect.Top, rect.Bottom));
                }
                wdTemporary = wdTemporary + data.wdStep;
            }
            return sharpnessCriteria;
        }

        /// <summary>
        /// Ramps the WD down from wd through stepCount+2 settings, 5 ms apart, ending one step
        /// below the start position. It then sets the start wd - stepCount·wdStep, so the start is
        /// reached from a lower value. Example: stepCount 4 ends the ramp at wd - 5 steps and
        /// returns wd - 4 steps.
        /// </summary>
        private double PrepareWd(double wd, double wdStep, int stepCount)
        {
            // 1. preparation steps
            double wdTemporary;
            for (int i = 0; i < stepCount + 2; i++)
            {
                this.WorkingDistanceNoDegauss = new Length(wd - (i * wdStep));
                Thread.Sleep(5);
            }

            // start position
            wdTemporary = wd - (wdStep * stepCount);
            this.WorkingDistanceNoDegauss = new Length(wdTemporary);
            return wdTemporary;
        }

        private double[] GetSharpnessCriteria(int i, AdornedImage image)
        {
            AdornedImage imageTemporary = null;
            try
            {
                // Bilateral smoothing before measuring; if it fails, imageTemporary stays null and
                // is passed on as it is.
                imageTemporary = Noising.Bilateral(image, null, 1, 30.0, 1.0, 0.3, 0.7);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Format("AutoFocus - AutoFocusCycle2 - Exception for {0}.cycle Bilateral", i));
            }

            double[] result = new double[3];
            try
            {
                // Three criteria of the same type with different extra arguments fill the three
                // columns, and their absolute values are stored.
                result[0] = Math.Abs(ImageQuality.SharpnessCriteria(imageTemporary,
                    LocalSettings.SharpnessCriteriaType));

                result[1] = Math.Abs(ImageQuality.SharpnessCriteria(imageTemporary,
                    LocalSettings.SharpnessCriteriaType, 16, 1));

                result[2] = Math.Abs(ImageQuality.SharpnessCriteria(imageTemporary,
                    LocalSettings.SharpnessCriteriaType, 64, 1));

                return result;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Format("AutoFocus - AutoFocusCycle3 Exception for {0}.cycle Criteria={1}", i, ex.Message));
            }

            // Any failure zeroes all three values, including those already computed.
            for (int j = 0; j < 3; j++)
            {
                result[j] = 0.0;
            }

            return result;
        }

        /// <summary>
        /// Waits HardwareDelay ms, requests a new frame from the source without using the returned
        /// value, then returns the rect part acquired through AcquisitionHelper.
        /// </summary>
        private AdornedImage GetImage(int quadIndex, Rectangle rect)
        {
            Thread.Sleep(LocalSettings.HardwareDelay);

            // ask for all new frames
            this.ImageDataSource(this.settings.BeamType, quadIndex).GetImage(GetImageValidation.FastUniqueFrame, LocalSettings.WaitFrames, 60.0, 8);

            // get ROI from it
            return AcquisitionHelper.GetImagePart(this.settings.BeamType, rect, quadIndex,
                this.settings.FrameCount, 60.0, 8, GetImageValidation.FastUniqueFrame);
        }

        /// <summary>
        /// Common formatting for WD values in log and error messages.
        /// </summary>
        private static string FormatWd(double distance)
        {
            return FormatingHelper.DistanceFormat(distance, 4);
        }
    }
}

/*
 * Runs an iterative working-distance autofocus for the selected beam. StartInternal saves the beam
 * and scan state, applies the configured scan settings and calls FindIdealFocus; its finally block
 * puts the saved state back, and it restores the original WD only when the run fails or is
 * aborted. FindIdealFocus walks the column levels from coarse to fine, and each level runs
 * FindFocusAtLevel for up to 30 search cycles. In each cycle CollectSharpnessData sweeps the WD
 * across a row of samples and scores each image at three gradient levels. QuantifyPeak then picks
 * a non-flat level, and CheckPeak decides whether to widen the step, recentre, refine by quadratic
 * regression or stop. The fields sharpnessData and wdSampleSteps hold only the latest sweep, so a
 * sweep must run before any peak check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Common.Types;
using Fei.Imaging;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.LocalSettings;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.Utilities;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView
{
    public class AutoFocus : AutoFunction<AutoFocusSettings>
    {
        /// <summary>
        /// Prefix used in every log line and exception message of this class, so log entries from
        /// the autofocus can be grouped.
        /// </summary>
        internal static string AfName { get; } = "AutoFocus_AutoSliceAndView";
        /// <summary>
        /// Number of sharpness values per WD sample, one per gradient level. LogAutoFocusResultData
        /// reads indexes 0 to 2 and EvaluateSharpness fills exactly three entries, so changing this
        /// value means changing both places.
        /// </summary>
        private const int NumGradientLevels = 3;
        /// <summary>
        /// CheckGoodPeak throws once UpAndDownCycles exceeds this value, so the thirteenth
        /// up-and-down cycle ends the level with an InvalidOperationException.
        /// </summary>
        private const int MaxUpAndDownCycles = 12;

        /// <summary>
        /// Sharpness of the latest sweep, with rows indexed by WD sample and columns by gradient
        /// level. Each call to CollectSharpnessData replaces it, and rows for samples whose image
        /// or evaluation failed stay at 0.0.
        /// </summary>
        private double[,] sharpnessData;
        /// <summary>
        /// Sampling WDs of the latest sweep, without the overdrive step, parallel to the rows of
        /// sharpnessData.
        /// </summary>
        private Length[] wdSampleSteps;
        /// <summary>
        /// Result of the current run, created anew in StartInternal and returned by ResultData; it
        /// stays null until the first run.
        /// </summary>
        private AutoFocusResultData afResultData;

        public AutoFocusColumnSettings ColumnSettings { get; private set; }

        /// <summary>
        /// Beam chosen by the BeamType setting; it is looked up on each access, so a change of
        /// BeamType takes effect immediately.
        /// </summary>
        protected IBeam Beam => Microscope.Beams[settings.BeamType];

        /// <summary>
        /// Write-only WD setter used for every WD change in the sweep. Electron beams get the value
        /// through TargetValueNoDegauss, and other beam types through the plain TargetValue.
        /// </summary>
        protected Length WorkingDistanceNoDegauss
        {
            set
            {
                if (settings.BeamType == BeamType.Electron)
                {
                    Beam.WorkingDistance.TargetValueNoDegauss = value;
                }
                else
                {
                    Beam.WorkingDistance.TargetValue = value;
                }
            }
        }

        /// <summary>
        /// Keeps the column-specific tuning (levels, delays, thresholds) and loads the default
        /// settings, so a new instance is ready to start.
        /// </summary>
        public AutoFocus(AutoFocusColumnSettings columnSettings) : base()
        {
            ColumnSettings = columnSettings;
            ResetSettings();
        }

        /// <summary>
        /// Replaces the settings with defaults read from the AutoFocus.xml resource in the settings
        /// namespace.
        /// </summary>
        public override void ResetSettings()
        {
            Settings = new AutoFocusSettings(typeof(AutoFocusSettings).Namespace + ".AutoFocus.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            // Big snapshot resolutions are only allowed with Grab acquisition. The check runs
            // before any state is saved or changed, so a rejected run leaves the microscope
            // untouched.
            if (AcquisitionHelper.IsBigSnapshot(settings.Resolution) && settings.AcquisitionMode == AcquisitionMode.Live)
            {
                throw new AflException($"A big snapshot resolution ({settings.Resolution.Width}x{settings.Resolution.Height})" +
                    " cannot be combined with Live acquisition mode.");
            }

            Logger.Log($"{AfName} - {nameof(ColumnSettings)}: {ColumnSettings}");

            var stopWatchAutoFocus = new System.Diagnostics.Stopwatch();
            stopWatchAutoFocus.Start();

            // remember original settings
            int originalLineIntegration = Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue;
            var originalWd = Beam.WorkingDistance.TargetValue;
            var originalReducedArea = ImageDataSource(settings.BeamType, DisplayIndex).ReadReducedAreaScanSettings();
            var originalCurrentScanSettings = ImageDataSource(settings.BeamType, DisplayIndex).ReadCurrentScanSettings();
            var originalHfw = Beam.HorizontalFieldWidth.TargetValue;
            var originalScanRotation = Beam.ScanRotation.TargetValue;

            afResultData = new AutoFocusResultData();

            try
            {
                // set current settings
                var imageScanSettings = (ScanSettings)originalReducedArea.Clone();
                imageScanSettings.DwellTime = settings.DwellTime;
                imageScanSettings.NumberOfFrames = settings.FrameCount;
                // Line averaging is used only when more than one frame is acquired; a single frame
                // gets no filter.
                if (imageScanSettings.NumberOfFrames != 1)
                {
                    imageScanSettings.Filter = FilterType.LineAveraging;
                }
                else
                {
                    imageScanSettings.Filter = FilterType.None;
                }
                imageScanSettings.LineIntegration = settings.LineIntegration;
                imageScanSettings.ColorDepth = settings.ColorDepth;
                imageScanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
                imageScanSettings.ReducedArea = settings.ReducedArea;

                ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(imageScanSettings);

                var resolution = new ImageResolution(settings.Resolution.Width, settings.Resolution.Height, settings.ColorDepth);
                // On return the beam sits at the found WD; any failure in FindIdealFocus comes out
                // as an exception and reaches the catch blocks below.
                FindIdealFocus(DisplayIndex, settings.ReducedArea, resolution);

                // Reads the actual WD, not the target, so the reported result is what the hardware
                // reached.
                var focusedWd = Beam.WorkingDistance.ActualValue;
                Logger.Log(AfName + " - successfully tuned WD to " + FormatWd((double)focusedWd) + ".");

                afResultData.FoundWd = focusedWd;

                // On success the WD is not restored; the focused WD stays on the beam while the
                // rest of the state is reset in finally.
                return AutoFunctionResult.Ok;
            }
            catch (AbortException)
            {
                RestoreOriginalSettings(originalWd);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                RestoreOriginalSettings(originalWd);
                throw;
            }
            finally
            {
                // Live acquisition started by FindIdealFocus is stopped here as well, because
                // FindIdealFocus skips its own stop when it throws.
                if (settings.AcquisitionMode == AcquisitionMode.Live)
                {
                    ImageDataSource(settings.BeamType, DisplayIndex).StopAcquiring();
                }
                // restore original settings
                Beam.ScanRotation.TargetValue = originalScanRotation;
                // HFW is restored through a helper that catches its own errors, so a failed HFW
                // write does not stop the remaining restores.
                BeamStateHelper.SetHorizontalFieldWidthCatchErrors("AutoFocus", Beam, originalHfw);
                // The reduced-area settings go back first and the original current scan settings
                // second, so the pre-run current settings are the last ones written.
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(ImageDataSource(settings.BeamType, DisplayIndex), originalReducedArea);
                ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(originalCurrentScanSettings);
                // Line integration is written after both scan-settings applications, which
                // themselves carry a line integration value, so the value captured at the start is
                // the one that remains.
                Beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = originalLineIntegration;

                // log result data
                LogAutoFocusResultData(afResultData, sharpnessData, wdSampleSteps);

                stopWatchAutoFocus.Stop();
                // Milliseconds divided by 10 gives hundredths; for example, 1 s 234 ms is logged
                // as 00:00:01.23.
                var elapsedTime = $"{stopWatchAutoFocus.Elapsed.Hours:00}:{stopWatchAutoFocus.Elapsed.Minutes:00}:{stopWatchAutoFocus.Elapsed.Seconds:00}." +
                    $"{stopWatchAutoFocus.Elapsed.Milliseconds / 10:00}";
                Logger.Log(AfName + " - AF total time:" + elapsedTime);
            }
        }

        protected override object ResultData()
        {
            return afResultData;
        }

        /// <summary>
        /// The parameter afResultData hides the field of the same name. Rows of sharpnessData line
        /// up with wdSteps because both come from the same call to CollectSharpnessData.
        /// </summary>
        private void LogAutoFocusResultData(AutoFocusResultData afResultData, double[,] sharpnessData, Length[] wdSteps)
        {
            // Both arrays stay null when no sweep ever ran, for example when the WD limits check
            // failed first; then nothing is added.
            if (wdSteps == null || sharpnessData == null)
            {
                return;
            }

            for (int i = 0; i < wdSteps.Length; i++)
            {
                double[] sharpnessLevels = new double[NumGradientLevels] { sharpnessData[i, 0], sharpnessData[i, 1], sharpnessData[i, 2] };
                afResultData.SharpnessData.Add(wdSteps[i], sharpnessLevels);
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            return $"beam {settings.BeamType}: WD = {Beam.WorkingDistance.ActualValue}";
        }

        /// <summary>
        /// Outcome of one level: the result code and the WD that the next level starts from.
        /// </summary>
        private class FocusResult
        {
            public ReturnResult result;
            public double wd;
        }

        /// <summary>
        /// Uses the no-degauss setter, so restoring an electron beam WD does not trigger a degauss.
        /// </summary>
        private void RestoreOriginalSettings(Length oldWd)
        {
            WorkingDistanceNoDegauss = oldWd;
            Logger.Log(Severity.Warning, $"{AfName} - failure. Restoring original WD {FormatWd((double)oldWd)}.");
        }

        private void FindIdealFocus(int quadIndex, Rect relativeReducedArea, IImageResolution resolution)
        {
            // Live acquisition runs for the whole search; images are then taken from the running
            // stream rather than grabbed one by one.
            if (settings.AcquisitionMode == AcquisitionMode.Live)
            {
                ImageDataSource(settings.BeamType, quadIndex).StartAcquiring();
            }

            double wd = Beam.WorkingDistance.TargetValue.Value;
            int len = settings.SampleCount;
            FocusResult returnResult = new FocusResult();
            ReturnResult iRetFinal = ReturnResult.Fail;

            // Levels run from coarse to fine. The step is WdStep times 2 to the power of the
            // level; with Levels = 3 and WdStep = 1 µm the steps are 4, 2 and 1 µm. Each level
            // starts from the WD found by the previous one.
            for (int iLevel = ColumnSettings.Levels - 1; iLevel >= 0; iLevel--)
            {
                // A level runs only while the previous one returned Ok. The fresh FocusResult
                // holds the enum's default value, so the first level runs only when that default
                // is Ok. After a Fail the remaining levels are skipped, and iRetFinal keeps that
                // Fail.
                if (returnResult.result == ReturnResult.Ok)
                {
                    AbortIfRequested();

                    Logger.Log($"{AfName} - level {iLevel}; WD = {FormatWd(wd)}");

                    Length wdStepSize = settings.WdStep * Math.Pow(2.0, iLevel);
                    returnResult = FindFocusAtLevel(iLevel, quadIndex, len, wd, wdStepSize.Value, relativeReducedArea, resolution);
                    wd = returnResult.wd;
                    iRetFinal = returnResult.result;
                }
            }

            // With zero levels, or after any failed level, iRetFinal is not Ok and the run ends
            // with an exception, which StartInternal turns into a WD restore.
            if (iRetFinal == ReturnResult.Ok || iRetFinal == ReturnResult.Ready)
            {
                Progress = 1.0;
                // The found WD is set explicitly, because the sweep leaves the beam at its last
                // sample rather than at the estimate.
                WorkingDistanceNoDegauss = new Length(wd);
            }
            else
            {
                throw new Exception(AfName + " - returned result is " + iRetFinal);
            }

            // Skipped when the exception above is thrown; StartInternal's finally stops
            // acquisition in that case.
            if (settings.AcquisitionMode == AcquisitionMode.Live)
            {
                ImageDataSource(settings.BeamType, quadIndex).StopAcquiring();
            }
        }

        private FocusResult FindFocusAtLevel(int level, int quadIndex, int maxLen, double expectedWd, double wdStep, Rect relativeReducedArea, IImageResolution resolution)
        {
            FocusResult ret = new FocusResult();
            // FocusData carries the search state across cycles: the centre WD, the step, the
            // sample count and the flags that CheckPeak sets.
            var data = new FocusData(expectedWd, wdStep, maxLen);
            var peak = new PeakData();

            // Each cycle is one full sweep followed by classification. The cycle continues until
            // CheckPeak sets FocusCycleShouldTerminate, for at most 30 sweeps.
            for (int searchCycle = 0; searchCycle < 30; searchCycle++)
            {
                AbortIfRequested();
                data.SearchIndex = searchCycle;

                try
                {
                    // The sweep must come first: QuantifyPeak and the peak checks read the
                    // sharpnessData field that this call replaces.
                    wdSampleSteps = CollectSharpnessData(quadIndex, data, relativeReducedArea, resolution);
                    LogSharpnessData(wdSampleSteps, sharpnessData);
                    peak = QuantifyPeak(data.MaxLen);
                    CheckPeak(wdSampleSteps, peak, data);

                    if (data.FocusCycleShouldTerminate)
                    {
                        // Ending because the whole WD range had to be sampled counts as failure,
                        // and the level's starting WD is handed back instead of the estimate.
                        if (data.WdLimitsRangeReached)
                        {
                            ret.result = ReturnResult.Fail;
                            ret.wd = expectedWd;
                        }
                        else
                        {
                            ret.result = ReturnResult.Ok;
                            ret.wd = data.Wd;
                        }
                        return ret;
                    }

                    // Progress within the run. For example, with Levels = 3, level 2 and cycle 15,
                    // the value is 15/30/3 + 2/3 ≈ 0.833.
                    Progress = searchCycle / 30.0 / ColumnSettings.Levels +
                        (double)level / ColumnSettings.Levels;
                }
                catch (AbortException)
                {
                    throw;
                }
                catch (Fei.Applications.SAL.Imaging.SALImagingException exc)
                {
                    Logger.LogException(exc, AfName + " - " + exc.Message);
                    throw;
                }
                catch (AflException exc)
                {
                    Logger.LogException(exc, AfName + " - " + exc.Message);
                    throw;

                }
                catch (InvalidOperationException exc)
                {
                    Logger.LogException(exc, AfName + " - AF invalid cycling Exception");
                    throw new InvalidOperationException("Focus cycling error", exc);
                }
                catch (Exception exc)
                {
                    Logger.LogException(exc, $"{AfName} - Exception for search cycle[{data.SearchIndex}]" +
                        $" - MaxSharpnessIndex[{peak.MaxSharpnessIndex}], MaxSharpness={peak.MaxSharpness}");
                    throw;
                }
            }

            // Reached only after 30 cycles without termination; the level fails and hands back
            // data.WdResult.
            Logger.Log(Severity.Warning, $"{AfName} - Failed and return original WD: " + FormatWd(data.WdResult));
            ret.result = ReturnResult.Fail;
            ret.wd = data.WdResult;

            return ret;
        }

        /// <summary>
        /// For each gradient level, finds the highest and lowest sharpness over the first maxLen
        /// samples and divides min by max. A low ratio means a pronounced peak. For example, max 10
        /// and min 7 give 0.7, which counts as non-flat if MinimumRelativePeakHeight is 0.8.
        /// </summary>
        private PeakData QuantifyPeak(int maxLen)
        {
            PeakData peak = new PeakData() { IsFlat = true };

            int[] maxIndex = new int[NumGradientLevels]; // index for maximum value
            double[] maxHeight = new double[NumGradientLevels]; // maximum value
            double[] minHeight = new double[NumGradientLevels]; // minimum value
            double[] normalizedPeakHeight = new double[NumGradientLevels]; // peak height

            // initialise
            for (int gi = 0; gi < NumGradientLevels; gi++)
            {
                maxIndex[gi] = 0;
                maxHeight[gi] = 0.0;
                // Large start value so the first sample always becomes the minimum.
                minHeight[gi] = 1.0e+45;
                normalizedPeakHeight[gi] = 0.0;
            }

            // get height
            for (int gi = 0; gi < NumGradientLevels; gi++)
            {
                for (int i = 0; i < maxLen; i++)
                {
                    AbortIfRequested();

                    // The strict comparison keeps the first index when several samples share the
                    // maximum. Because the maximum starts at 0.0, a level whose values are all
                    // zero keeps index 0.
                    if (sharpnessData[i, gi] > maxHeight[gi])
                    {
                        maxHeight[gi] = sharpnessData[i, gi];
                        maxIndex[gi] = i;
                    }
                    if (sharpnessData[i, gi] < minHeight[gi])
                    {
                        minHeight[gi] = sharpnessData[i, gi];
                    }
                }
                // When every value is 0 the ratio is 0/0 = NaN. The comparison below is then
                // false, so such a level counts as flat. A single zero row makes the ratio 0, so
                // that level counts as non-flat.
                normalizedPeakHeight[gi] = minHeight[gi] / maxHeight[gi];
            }

            // check if peaks are flat
            for (int i = 0; i < NumGradientLevels; i++)
            {
                if (normalizedPeakHeight[i] < ColumnSettings.MinimumRelativePeakHeight)
                {
                    peak.IsFlat = false;
                    peak.GradientIndex = i;
                    Logger.Log($"{AfName} - Non-flat peak for gradient index [{i}]");
                    break;
                }
            }

            peak.MaxSharpnessIndex = maxIndex[peak.GradientIndex];
            peak.MaxSharpness = maxHeight[peak.GradientIndex];

            return peak;
        }

        /// <summary>
        /// Only called when the peak index lies in [2, MaxLen-3], so the regression window of ±2
        /// samples always fits.
        /// </summary>
        private void CheckGoodPeak(System.Collections.Generic.IReadOnlyList<Length> wdSampleSteps, PeakData peak, FocusData data)
        {
            data.ToBeGoodResult();  // set as good peak

            double max = peak.MaxSharpnessIndex;
            double npos = data.WdResult;
            int gi = peak.GradientIndex;
            int searchLength = 2;
            // The window widens to ±3 only when the peak has at least 3 samples on each side. For
            // example, with MaxLen 9, index 4 gives min(4, 4) = 4 and a window of 1 to 7, while
            // index 2 keeps the window at 0 to 4.
            if ((Math.Min(peak.MaxSharpnessIndex, data.MaxLen - 1 - peak.MaxSharpnessIndex)) > 2)
            {
                searchLength = 3;
            }

            if (IsReliable(sharpnessData, gi, peak.MaxSharpnessIndex, searchLength))
            {
                Logger.Log(AfName + " - Peak reliable, estimating optimal WD through regression.");

                var quadratic_lsa = new QuadraticLeastSquareRegression();

                for (int i = peak.MaxSharpnessIndex - searchLength; i <= peak.MaxSharpnessIndex + searchLength; i++)
                {
                    // Points are x = offset from the peak index and y = sharpness, so the fitted
                    // vertex comes out as an offset relative to the peak.
                    quadratic_lsa.AddPoints(i - peak.MaxSharpnessIndex, sharpnessData[i, gi]);
                }

                // Vertex of a x² + b x + c, at x = -b / (2a).
                double temp = -quadratic_lsa.bTerm() / (2 * quadratic_lsa.aTerm());
                AbortIfRequested();

                max = peak.MaxSharpnessIndex + temp;

                // The fractional index is turned into a WD. Values before the first sample or at
                // or past the last sample are clamped to the end samples. Other values are
                // interpolated linearly; for example, 4.3 between samples at 2.000 and 2.010 mm
                // gives 2.003 mm.
                if (max < 0)
                {
                    npos = (double)wdSampleSteps.First();
                }
                else if (max >= wdSampleSteps.Count - 1)
                {
                    npos = (double)wdSampleSteps.Last();
                }
                else
                {
                    var intPart = (int)max;
                    var fraction = max - intPart;
                    var wdSmaller = wdSampleSteps[intPart];
                    var wdLarger = wdSampleSteps[intPart + 1];
                    npos = (double)(wdSmaller + fraction * (wdLarger - wdSmaller));
                }

                // On a coarse search level, the estimate becomes the new centre and is remembered
                // as the last good peak, and searching continues. Only search level 0 ends the
                // cycle with this WD.
                if (data.SearchLevel > 0)
                {
                    if (data.UpAndDownCycles > MaxUpAndDownCycles)
                    {
                        throw new InvalidOperationException($"Focus cycling error - too many up and down cycles ({data.UpAndDownCycles})");
                    }

                    Logger.Log($"{AfName} - Search level {data.SearchLevel}, optimal WD = {FormatWd(npos)}");
                    // Here the direction argument is -1; the unreliable, flat and edge cases pass
                    // +1. Each call passes SensitivityRatio as well.
                    data.CountCycles(-1, ColumnSettings.SensitivityRatio);
                    data.WdSearch = npos;
                    data.PeakIsGood = true;
                    data.GoodPeakWd = npos;
                    data.FocusCycleShouldContinue = true;
                }
                else
                {
                    Logger.Log($"{AfName} - The finest search level {data.SearchLevel} reached, optimal WD = {FormatWd(npos)}");
                    data.Wd = npos;   // ideal focus found!
                    data.FocusCycleShouldTerminate = true;
                }
            }
            else
            {
                // When the range limit was reached there is nothing wider to try, so the cycle
                // ends; FindFocusAtLevel then reports Fail because of the limit flag.
                if (data.WdLimitsRangeReached)
                {
                    data.FocusCycleShouldTerminate = true;
                }
                else
                {
                    Logger.Log($"{AfName} - Peak not reliable.");
                    data.CountCycles(1, ColumnSettings.SensitivityRatio);     // peak is too broad or dominated by noise
                    data.FocusCycleShouldContinue = true;
                }
            }
        }

        /// <summary>
        /// Called first for every sweep through CheckPeak; ToBeGoodResult runs before the flat
        /// test, and a non-flat peak changes nothing else here.
        /// </summary>
        private void CheckFlatResult(PeakData peak, FocusData data)
        {
            data.ToBeGoodResult();

            if (peak.IsFlat)
            { // peak is flat
                // The step is multiplied by SensitivityRatio, and SlowDownRatio is doubled each
                // time. For example, a ratio of 1 allows two such changes (1, then 2) before 4
                // falls through to the else branch.
                if (data.SlowDownRatio < 3)
                { // peak is flat (most probably in-focus area), increase sensitivity and search again
                    data.WdStep *= ColumnSettings.SensitivityRatio;

                    Logger.Log($"{AfName} - Increase WD step to {FormatWd(data.WdStep)} (search level {data.SearchLevel})");
                    data.SlowDownRatio *= 2;
                    data.FocusCycleShouldContinue = true;
                }
                else
                { // the 'MinimumRelativePeakHeight' may be too small
                    data.CountCycles(1, ColumnSettings.SensitivityRatio);

                    // Without any good peak so far the search keeps going. With one, CheckPeak
                    // ends the cycle and takes GoodPeakWd as the result.
                    if (!data.PeakIsGood)
                    {
                        Logger.Log($"{AfName} - Flat peak (check 'MinimumRelativePeakHeight'?)");
                        data.FocusCycleShouldContinue = true;
                    }
                    else
                    {
                        Logger.Log($"{AfName} - Use last good peak " + FormatWd(data.GoodPeakWd) + " for having flat peak");
                        data.FocusCycleShouldTerminate = true;
                    }
                }
            }
        }

        /// <summary>
        /// A peak within the first two samples recentres the next sweep on that sample. No continue
        /// or terminate flag is set here, so FindFocusAtLevel simply runs another cycle.
        /// </summary>
        private void CheckLeftPeak(IReadOnlyList<Length> wdSampleSteps, PeakData peak, FocusData data)
        {
            data.WdSearch = wdSampleSteps[peak.MaxSharpnessIndex].Value;
            data.CountCycles(1, ColumnSettings.SensitivityRatio);

            // maxsharpnessindex is near the left border of the searching area.
            Logger.Log($"{AfName} - Max sharpness found at WD sample[{peak.MaxSharpnessIndex}] = {FormatWd(data.WdSearch)} (left)");
        }

        /// <summary>
        /// Same as CheckLeftPeak for a peak within the last two samples.
        /// </summary>
        private void CheckRightPeak(IReadOnlyList<Length> wdSampleSteps, PeakData peak, FocusData data)
        {
            data.WdSearch = wdSampleSteps[peak.MaxSharpnessIndex].Value;
            data.CountCycles(1, ColumnSettings.SensitivityRatio);

            Logger.Log($"{AfName} - Max sharpness found at WD sample[{peak.MaxSharpnessIndex}] = {FormatWd(data.WdSearch)} (right)");
        }

        private void CheckPeak(IReadOnlyList<Length> wdSampleSteps, PeakData peak, FocusData data)
        {
            CheckFlatResult(peak, data);

            // Once the sweep spans the whole WD range, widening cannot help, so a flat result is
            // not allowed to request another cycle and the peak is classified below instead.
            if (data.WdLimitsRangeReached)
            {
                data.FocusCycleShouldContinue = false;
            }

            if (data.FocusCycleShouldContinue)
            {
                return;
            }

            if (data.FocusCycleShouldTerminate)
            {
                // Termination from the flat check means "use the last good peak", so its WD
                // becomes the result.
                data.Wd = data.GoodPeakWd;
                return;
            }

            // now, peak is not flat.
            if (peak.MaxSharpnessIndex >= 2 && peak.MaxSharpnessIndex < (data.MaxLen - 2))
            {
                CheckGoodPeak(wdSampleSteps, peak, data);
            }
            else if (peak.MaxSharpnessIndex < 2)
            {
                CheckLeftPeak(wdSampleSteps, peak, data);
            }
            else
            { // (peak.MaxSharpnessIndex >= (data.MaxLen-2))
                CheckRightPeak(wdSampleSteps, peak, data);
            }
        }

        /// <summary>
        /// Measures how far the samples around the peak fall away from it: the root of the summed
        /// squared differences, divided by the peak value. For example, 8, 9, 10, 9, 8 gives
        /// sqrt(10)/10 ≈ 0.316, which passes if MinimumDistributionWidth is 20, a percentage turned
        /// into 0.2.
        /// </summary>
        private bool IsReliable(double[,] sharpness, int dataIndex, int maxIndex, int delta)
        {
            try
            {
                double distance = 0.0;

                for (int i = maxIndex - delta; i <= maxIndex + delta; i++)
                {
                    double d = sharpness[i, dataIndex] - sharpness[maxIndex, dataIndex];
                    distance += d * d;
                }
                distance = Math.Sqrt(distance);
                var validWidth = distance / sharpness[maxIndex, dataIndex];

                if (validWidth < ColumnSettings.MinimumDistributionWidth / 100.0)
                {
                    Logger.Log(Severity.Warning, $"{AfName} - Reliability failed for small distribution {validWidth:F3}; " +
                        $"requested {(ColumnSettings.MinimumDistributionWidth / 100.0):F3}");
                    return false;
                }
            }
            catch (Exception exc)
            {
                Logger.LogException(exc, AfName + " - TestReliability Exception");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Drives the WD over the row of samples and returns the sampling WDs, filling the
        /// sharpnessData field row by row.
        /// </summary>
        private Length[] CollectSharpnessData(int quadIndex, FocusData data, Rect relativeReducedArea, IImageResolution resolution)
        {
            Length wd = new Length(data.WdSearch);
            Length wdStep = new Length(data.WdStep);
            int numOfStepsToSample = data.MaxLen;

            // Move magnetic lens one step to avoid hysterisis
            Length[] wdSteps = GenerateWdSteps(wd, ref wdStep, numOfStepsToSample, out int wd0Index, out int stepsLeftCount, out int overDriveStepsLeftCount,
                out int stepsRightCount, out bool wdRangeLimitReached);
            data.WdLimitsRangeReached = wdRangeLimitReached;
            // From the centre index the beam is stepped down to index 0, the overdrive step below
            // the first sample; for example indices 5, 4, 3, 2, 1, 0. The next call then moves up
            // to index 1, so every sample is approached from the lower WD.
            DoWdSteps(wdSteps, wd0Index, -stepsLeftCount - overDriveStepsLeftCount);   // sweep through the entire WD range to avoid hysteresis
            DoWdStep(wdSteps, overDriveStepsLeftCount);
            Length[] samplingWd = new Length[numOfStepsToSample];
            // Drops the overdrive step; the sampling WDs are wdSteps[1..numOfStepsToSample].
            Array.Copy(wdSteps, overDriveStepsLeftCount, samplingWd, 0, numOfStepsToSample);

            Length wdMin = samplingWd[0];
            Length wdMax = samplingWd[numOfStepsToSample - 1];
            Logger.Log(AfName + " - Searching around WD " + FormatWd((double)wd) + " in range [" + FormatWd((double)wdMin) + " - " + FormatWd((double)wdMax) +
                "] with step " + FormatWd((double)wdStep) + ".");

            sharpnessData = new double[numOfStepsToSample, NumGradientLevels];
            for (int i = 0; i < numOfStepsToSample; i++)
            {
                AbortIfRequested();
                AdornedImage image;

                try
                {
                    image = GetImage(quadIndex, relativeReducedArea, resolution);

                    if (Settings.LogImages)
                    {
                        LogImage(image, samplingWd[i]);
                    }

                    // The lens is moved to the next sample before this image is evaluated. The
                    // settling time comes from the HardwareDelay sleep in GetImage.
                    int nextStep = i + 1;
                    if (nextStep < numOfStepsToSample)
                    {
                        WorkingDistanceNoDegauss = samplingWd[nextStep];
                    }
                }
                catch (SALImagingException)
                {
                    throw;
                }
                catch (AflException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    Logger.LogException(exc, $"{AfName} - Exception for WD sample[{i}]. {exc.Message}");
                    if (i + 1 < numOfStepsToSample)
                    {
                        WorkingDistanceNoDegauss = samplingWd[i + 1];
                    }
                    continue;
                }

                AbortIfRequested();

                try
                {
                    double[] sharpnessArray = EvaluateSharpness(image, ColumnSettings.SharpnessCriteriaType);

                    for (int j = 0; j < NumGradientLevels; j++)
                    {
                        sharpnessData[i, j] = sharpnessArray[j];
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogException(exc, $"{AfName} - Exception for WD sample[{i}] rect={relativeReducedArea.Left},{relativeReducedArea.Right}" +
                        $"-{relativeReducedArea.Top},{relativeReducedArea.Bottom}");
                }
            }

            return samplingWd;
        }

        private static void LogImage(AdornedImage image, Length wd)
        {
            // The tag joins Unix seconds with the sample WD, so images of one sweep share a prefix
            // and differ by WD.
            long eopInSec = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            string imageTagAf = $"{eopInSec}_WD {FormatWd((double)wd)}";
            Logger.LogObject(image, imageTagAf);
        }

        private static void LogSharpnessData(System.Collections.Generic.IReadOnlyCollection<Length> wdSteps, double[,] sharpnessData)
        {
            string wdStepsString = FormatWdSteps(wdSteps);
            string sharpnessDataString = FormatSharpnessData(sharpnessData);
            Logger.Log($"{AfName} - SharpnessData:" + Environment.NewLine + wdStepsString + Environment.NewLine + sharpnessDataString);
        }

        private static string FormatWdSteps(System.Collections.Generic.IEnumerable<Length> wdSteps)
        {
            var result = new System.Text.StringBuilder("WD [mm]:          ");
            foreach (var entry in wdSteps)
            {
                // Value divided by 0.001 gives millimetres for the header, for example 0.0021 → "
                // 2.1000", with width 7 and 4 decimals.
                result.Append($"{entry.Value / 0.001,7:F4}, ");
            }
            return result.ToString();
        }

        /// <summary>
        /// The output is transposed from storage: one line per gradient level with one column per
        /// WD sample, matching the WD header line.
        /// </summary>
        private static string FormatSharpnessData(double[,] sharpnessData)
        {
            var result = new System.Text.StringBuilder();
            var numberOfValues = sharpnessData.GetLength(0);
            for (int i = 0; i < NumGradientLevels; i++)
            {
                result.Append($"gradient level {i}: ");
                for (int j = 0; j < numberOfValues; j++)
                {
                    result.Append($"{sharpnessData[j, i],7:F4}, ");
                }
                result.Append(Environment.NewLine);
            }
            return result.ToString();
        }

        private Length[] GenerateWdSteps(Length wd0, ref Length stepSize, int numOfStepsToSample, out int wd0Index,
            out int stepsLeftCount, out int overDriveStepsLeftCount, out int stepsRightCount, out bool wdRangeLimitReached)
        {
            // wd0 is the initial WD
            // stepSize is the step size
            // numOfStepsToSample number of WD steps around the initial WD to be measured

            overDriveStepsLeftCount = 1;

            // One overdrive step is added below the samples. For n = 9 that gives 4 left, centre
            // index 5, 4 right and 10 steps in all, with samples at centre-4·step to
            // centre+4·step. For n = 8 it gives 4 left and 3 right.
            stepsLeftCount = numOfStepsToSample / 2;
            wd0Index = overDriveStepsLeftCount + stepsLeftCount;
            stepsRightCount = numOfStepsToSample - 1 - stepsLeftCount;
            int numOfAllSteps = overDriveStepsLeftCount + stepsLeftCount + 1 + stepsRightCount;
            Length[] wdSteps = new Length[numOfAllSteps];

            // We need to stay within the tolerated wd limits
            // Reduce the step size if the range is too big
            var wdLimits = Beam.WorkingDistance.LogicalLimits;
            Length wdRange = wdLimits.Max - wdLimits.Min;

            wdRangeLimitReached = false;

            // safe WD range, 5 nm from low and high limits
            Length safeWdRange = new Length(5, SIPrefix.nano);
            // Span from the overdrive step to the last sample. If it exceeds the limits range
            // minus 5 nm at each end, the step is scaled so the span fits exactly. For example, a
            // 10 mm range with a 2 mm step over 10 steps spans 18 mm, so the step becomes about
            // 1.111 mm.
            Length wdDistanceTotal = stepSize * (numOfAllSteps - 1);

            if (wdDistanceTotal > wdRange - 2 * safeWdRange)
            {
                wdRangeLimitReached = true;
                Logger.Log(Severity.Warning, AfName + " - Cannot increase WD step anymore, the whole range of WD is going to be sampled.");
                double ratio = (wdRange - 2 * safeWdRange) / wdDistanceTotal;
                stepSize = stepSize * ratio;
            }

            // Generate WD steps
            for (int wdIndex = 0; wdIndex < numOfAllSteps; wdIndex++)
            {
                var indexOffset = wdIndex - wd0Index;
                wdSteps[wdIndex] = wd0 + indexOffset * stepSize;
            }

            Length nearLimit = wdSteps.Min();
            // shift the range if the steps go beyond the limits
            if (nearLimit < wdLimits.Min)
            {
                Length offset = wdLimits.Min - nearLimit + safeWdRange;
                for (int wdIndex = 0; wdIndex < numOfAllSteps; wdIndex++)
                {
                    wdSteps[wdIndex] += offset;
                }
            }
            Length farLimit = wdSteps.Max();
            if (farLimit > wdLimits.Max)
            {
                Length offset = farLimit - wdLimits.Max + safeWdRange;
                for (int wdIndex = 0; wdIndex < numOfAllSteps; wdIndex++)
                {
                    wdSteps[wdIndex] -= offset;
                }
            }

            // The down shift can push the low end below the minimum again; this final check turns
            // any sample outside the limits into an AflException before the lens moves.
            if (!wdSteps.All(x => x >= wdLimits.Min) || !wdSteps.All(x => x <= wdLimits.Max))
            {
                var minWd = wdSteps.Min();
                var maxWd = wdSteps.Max();
                throw new AflException($"The WD samples in range {minWd} - {maxWd} do not satisfy the WD limits {wdLimits.ToString()}.");
            }

            return wdSteps;
        }

        /// <summary>
        /// Waits a quarter of HardwareDelay after each move; integer division means, for example,
        /// 100 → 25 ms and 3 → 0 ms.
        /// </summary>
        private void DoWdStep(IReadOnlyList<Length> wdSteps, int index)
        {
            WorkingDistanceNoDegauss = wdSteps[index];

            System.Threading.Thread.Sleep(ColumnSettings.HardwareDelay / 4);
        }

        private void DoWdSteps(IReadOnlyList<Length> wdSteps, int startIndex, int stepCountDirectional)
        {
            int stepCountAbsolute = Math.Abs(stepCountDirectional);
            int increment = stepCountDirectional >= 0 ? 1 : -1;
            int currentIndex = startIndex;
            // The loop bound is inclusive, so the start index itself is visited and
            // |stepCountDirectional| + 1 positions are set in all.
            for (int i = 0; i <= stepCountAbsolute; i++)
            {
                DoWdStep(wdSteps, currentIndex);
                currentIndex += increment;
            }
        }

        private static double[] EvaluateSharpness(AdornedImage image, ImageQuality.SharpnessCriteriaType sharpnessType)
        {
            AdornedImage bilateralFilteredImage = null;
            try
            {
                // Failure of the bilateral filter is logged and the null result is still passed on
                // to the sharpness calls.
                bilateralFilteredImage = Noising.Bilateral(image, null, 2, 30, 1, 0.3, 0.7);
            }
            catch (Exception e)
            {
                Logger.LogException(e, AfName + " - Exception in Bilateral. " + e.Message);
            }

            double[] ret = new double[NumGradientLevels];

            try
            {
                // The three calls differ only in their paired arguments and fill gradient levels 0
                // to 2. Absolute values keep all scores non-negative, which the min/max ratio in
                // QuantifyPeak relies on.
                ret[0] = Math.Abs(ImageQuality.SharpnessCriteria(bilateralFilteredImage, sharpnessType, 1, 1));
                ret[1] = Math.Abs(ImageQuality.SharpnessCriteria(bilateralFilteredImage, sharpnessType, 4, 4));
                ret[2] = Math.Abs(ImageQuality.SharpnessCriteria(bilateralFilteredImage, sharpnessType, 16, 16));

                return ret;
            }
            catch (Exception e)
            {
                Logger.LogException(e, AfName + " - Exception in SharpnessCriteria. " + e.Message);
            }

            // A failed sharpness call can leave ret partly filled, so all three values are zeroed
            // and the sample is scored as zero.
            for (int i = 0; i < NumGradientLevels; i++)
            {
                ret[i] = 0;
            }

            return ret;
        }

        private AdornedImage GetImage(int quadIndex, Rect relativeReducedArea, IImageResolution resolution)
        {
            // Gives the lens time to settle after the preceding WD change before an image is
            // taken.
            if (ColumnSettings.HardwareDelay > 0)
            {
                System.Threading.Thread.Sleep(ColumnSettings.HardwareDelay);
            }

            AdornedImage image;
            switch (settings.AcquisitionMode)
            {
                case AcquisitionMode.Live:
                    // Live mode takes a part of the running image, so the relative reduced area is
                    // converted to pixels for the given resolution; Grab mode passes the relative
                    // area directly.
                    var reducedAreaInPixels = TypeConvertor.GetReducedAreaLocationInPixels(
                        new ReducedAreaLocation(relativeReducedArea.Left, relativeReducedArea.Top, relativeReducedArea.Right, relativeReducedArea.Bottom), resolution);
                    image = GetImageByLiveAcquisition(quadIndex, reducedAreaInPixels);
                    break;

                case AcquisitionMode.Grab:
                    image = GetImageByGrab(quadIndex, relativeReducedArea, resolution);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return image;
        }

        private AdornedImage GetImageByLiveAcquisition(int quadIndex, System.Drawing.Rectangle reducedAreaInPixels)
        {
            // A first image of WaitFrames frames is taken and discarded to let the signal settle;
            // only the second image is returned.
            if (ColumnSettings.WaitFrames != 0)
            {
                ImageDataSource(settings.BeamType, quadIndex).GetImage(GetImageValidation.IntensityProfile, ColumnSettings.WaitFrames, 60.0, settings.ColorDepth);
            }

            var image = AcquisitionHelper.GetImagePart(settings.BeamType, reducedAreaInPixels, quadIndex, settings.FrameCount, 60.0, settings.ColorDepth, GetImageValidation.IntensityProfile);
            return image;
        }

        private AdornedImage GetImageByGrab(int quadIndex, Rect relativeReducedArea, IImageResolution resolution)
        {
            var scanResolution = new ScanResolution(resolution.Width, resolution.Height);
            // Like the live path: one grab of WaitFrames frames is discarded before the grab that
            // is used.
            if (ColumnSettings.WaitFrames != 0)
            {
                AcquisitionHelper.GrabImagePart(settings.BeamType, quadIndex, scanResolution, relativeReducedArea,
                    settings.DwellTime, ColumnSettings.WaitFrames, settings.LineIntegration, resolution.BitDepth, DciStrategy.DropScan);
            }

            var image = AcquisitionHelper.GrabImagePart(settings.BeamType, quadIndex, scanResolution, relativeReducedArea,
                        settings.DwellTime, settings.FrameCount, settings.LineIntegration, resolution.BitDepth, DciStrategy.DropScan);
            return image;
        }

        /// <summary>
        /// Common WD formatting for every log line here, using the helper's distance format with
        /// the argument 4.
        /// </summary>
        internal static string FormatWd(double distance)
        {
            return FormatingHelper.DistanceFormat(distance, 4);
        }
    }
}

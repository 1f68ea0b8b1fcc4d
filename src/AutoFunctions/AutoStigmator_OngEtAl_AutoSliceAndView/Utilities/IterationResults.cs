/*
 * Keeps a sliding window of the most recent threshold results, newest first, and uses it to decide
 * whether stigmation is aligned, which axis to adjust next, and whether WD correction applies.
 * AddResult must be called at least once before any other member, since each of them reads the
 * newest entry. When the window is full, alignment and logging use averages over it; otherwise
 * they use only the newest result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_AutoSliceAndView.Utilities
{
    internal class IterationResults
    {
        private readonly double alignedAveragingThresholdForEach;
        private readonly int alignedNumOfAveragedResults;
        private readonly double alignedThreshold;
        private readonly bool doWDCorrection;
        /// <summary>
        /// The newest result sits at the head; when alignedNumOfAveragedResults is positive, the
        /// list never grows beyond that size.
        /// </summary>
        private readonly LinkedList<FourierThresholdHelper.ThresholdData> stigAndFocResults =
            new LinkedList<FourierThresholdHelper.ThresholdData>();

        public FourierThresholdHelper.ThresholdData LastResult
        {
            get { return this.stigAndFocResults.First.Value; }
        }

        public IterationResults(double alignedThreshold, int alignedNumOfAveragedResults,
            double alignedAveragingThresholdForEach, bool doWDCorrection)
        {
            this.alignedThreshold = alignedThreshold;
            this.alignedNumOfAveragedResults = alignedNumOfAveragedResults;
            this.alignedAveragingThresholdForEach = alignedAveragingThresholdForEach;
            this.doWDCorrection = doWDCorrection;
        }

        public void AddResult(FourierThresholdHelper.ThresholdData newResult)
        {
            // A window size of zero or below leaves the list unbounded, so older results are never
            // dropped.
            if (this.alignedNumOfAveragedResults > 0 &&
                this.stigAndFocResults.Count == this.alignedNumOfAveragedResults)
            {
                this.stigAndFocResults.RemoveLast();
            }
            this.stigAndFocResults.AddFirst(newResult);
        }

        public bool WeAreAligned()
        {
            double ax, ay;
            bool residualsSmallEnough = true;
            if (this.stigAndFocResults.Count == this.alignedNumOfAveragedResults)
            {
                ax = this.stigAndFocResults.Average(x => x.Ax);
                ay = this.stigAndFocResults.Average(x => x.Ay);
                // With a full window, each stored result must also have |Ax| and |Ay| strictly
                // below the per-result threshold, while the averages need only be within
                // alignedThreshold inclusive; for example, Ax values 0.2, -0.1 and 0.05 average
                // 0.05.
                residualsSmallEnough = this.stigAndFocResults.All(x => Math.Abs(x.Ax) < this.alignedAveragingThresholdForEach);
                residualsSmallEnough = residualsSmallEnough &&
                                       this.stigAndFocResults.All(
                                           x => Math.Abs(x.Ay) < this.alignedAveragingThresholdForEach);
            }
            else
            {
                var lastResult = this.stigAndFocResults.First.Value;
                ax = lastResult.Ax;
                ay = lastResult.Ay;
            }
            return residualsSmallEnough && Math.Abs(ax) <= this.alignedThreshold &&
                   Math.Abs(ay) <= this.alignedThreshold;
        }

        public string GetLastResultLogLine()
        {
            double ax, ay;
            FourierThresholdHelper.ThresholdData lastResult;
            // Averages are logged only once the window is full; before that, the line shows just
            // the newest result, with six decimals per value.
            if (this.stigAndFocResults.Count == this.alignedNumOfAveragedResults)
            {
                ax = this.stigAndFocResults.Average(x => x.Ax);
                ay = this.stigAndFocResults.Average(x => x.Ay);
                lastResult = this.stigAndFocResults.First.Value;
                return String.Format("Th: {0}, Ax: {1:0.000000}, Ay: {2:0.000000}, R: {3:0.000000}, AvgAx: {4:0.000000}, AvgAy: {5:0.000000}",
                       lastResult.Threshold, lastResult.Ax,
                       lastResult.Ay, lastResult.R, ax, ay);
            }
            var lastResult1 = this.stigAndFocResults.First.Value;
            return String.Format("Th: {0}, Ax: {1:0.000000}, Ay: {2:0.000000}, R: {3:0.000000}",
                lastResult1.Threshold, lastResult1.Ax,
                lastResult1.Ay, lastResult1.R);
        }

        public bool ShouldCorrectWD()
        {
            FourierThresholdHelper.ThresholdData lastResult = this.stigAndFocResults.First.Value;
            // |R| > 0.1 means the OF and UF totals differ by more than a ratio of about 1.22; 220
            // against 180 gives exactly 0.1 and does not trigger correction.
            return this.doWDCorrection && Math.Abs(lastResult.R) > 0.1;
        }

        public void ShouldChangeStigmation(out bool x, out bool y)
        {
            FourierThresholdHelper.ThresholdData lastResult = this.stigAndFocResults.First.Value;
            // At most one axis is chosen per call: x needs |Ax| above the threshold and strictly
            // larger than |Ay|, so with Ax = Ay = 0.3 and a threshold of 0.1, y is chosen instead.
            x = Math.Abs(lastResult.Ax) > this.alignedThreshold && Math.Abs(lastResult.Ax) > Math.Abs(lastResult.Ay);
            y = !x && Math.Abs(lastResult.Ay) > this.alignedThreshold;            
        }
    }
}

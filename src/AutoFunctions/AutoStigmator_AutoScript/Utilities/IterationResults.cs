/*
 * Keeps a short history of per-iteration threshold results, newest first. It answers the questions
 * a stigmation loop asks after each measurement: whether alignment is reached, whether to adjust X
 * or Y stigmation, and whether to correct working distance. The window length and limits come from
 * the AutoStigmatorSettings passed to the constructor. AddResult must run at least once before any
 * other member, because each reads the first list node and an empty list has none.
 */
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Settings;
using System;
using System.Linq;
using System.Collections.Generic;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Utilities
{
    class IterationResults
    {
        #region Private Fields
       
        private AutoStigmatorSettings settings;

        #endregion

        #region Public Properties
        
        public FourierThresholdHelper.ThresholdData LastResult { get { return this.stigAndFocResults.First.Value; } }
        #endregion

        #region Private Fields

        private LinkedList<FourierThresholdHelper.ThresholdData> stigAndFocResults = new LinkedList<FourierThresholdHelper.ThresholdData>();


        #endregion

        #region Constructor

        public IterationResults(AutoStigmatorSettings settings)
        {
            this.settings = settings;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The last result is always at the beggining.
        /// </summary>
        public void AddResult(FourierThresholdHelper.ThresholdData newResult)
        {
            // Dropping the oldest before adding keeps the list no longer than
            // AlignedNumOfAveragedResults; with a window of 3, adding a fourth result evicts the
            // first.
            if (this.stigAndFocResults.Count == this.settings.AlignedNumOfAveragedResults)
                this.stigAndFocResults.RemoveLast();

            this.stigAndFocResults.AddFirst(newResult);
        }

        /// <summary>
        /// Result; If needed, calculate set of last results to average.
        /// </summary>
        public bool WeAreAligned()
        {
            double avgAx, avgAy;
            bool residualsSmallEnough = true;

            // Averaging applies only when the window is full, and then every stored |Ax| and |Ay|
            // must also stay strictly below AlignedAveragingThresholdForEach. With the defaults,
            // Ax values 2, -1 and 5 average 2 and pass; 7, -1 and 0 also average 2 but fail on the
            // 7.
            if (this.stigAndFocResults.Count == this.settings.AlignedNumOfAveragedResults)
            {
                avgAx = this.stigAndFocResults.Average(x=>x.Ax);
                avgAy = this.stigAndFocResults.Average(x=>x.Ay);
                residualsSmallEnough = this.stigAndFocResults.All(x => Math.Abs(x.Ax) < this.settings.AlignedAveragingThresholdForEach);
                residualsSmallEnough = residualsSmallEnough && this.stigAndFocResults.All(x => Math.Abs(x.Ay) < this.settings.AlignedAveragingThresholdForEach);
            }
            else
            {
                FourierThresholdHelper.ThresholdData lastResult = this.stigAndFocResults.First.Value;
                avgAx = lastResult.Ax;
                avgAy = lastResult.Ay;
            }

            // The final limit test uses <=, while ShouldChangeStigmation uses > on the newest
            // result alone. A value exactly at AlignedThreshold therefore counts as aligned and
            // asks for no change.
            return residualsSmallEnough && 
                    (Math.Abs(avgAx) <= this.settings.AlignedThreshold &&
                    Math.Abs(avgAy) <= this.settings.AlignedThreshold);
        }

        public string GetLastResultLogLine()
        {
            double avgAx, avgAy;
            FourierThresholdHelper.ThresholdData lastResult;
            // Averages are logged only once the window is full, the same condition WeAreAligned
            // uses.
            if (this.stigAndFocResults.Count == this.settings.AlignedNumOfAveragedResults)
            {
                avgAx = this.stigAndFocResults.Average(x => x.Ax);
                avgAy = this.stigAndFocResults.Average(x => x.Ay);
                lastResult = this.stigAndFocResults.First.Value;
                return $"Th: {lastResult.Threshold}, Ax: {lastResult.Ax:0.000000}, Ay: {lastResult.Ay:0.000000}, R: {lastResult.R:0.000000}, AvgAx: {avgAx:0.000000}, AvgAy: {avgAy:0.000000}";
            }
            else
            {
                lastResult = this.stigAndFocResults.First.Value;
                return $"Th: {lastResult.Threshold}, Ax: {lastResult.Ax:0.000000}, Ay: {lastResult.Ay:0.000000}, R: {lastResult.R:0.000000}";
            }
        }

        public bool ShouldCorrectWD()
        {
            FourierThresholdHelper.ThresholdData lastResult = this.stigAndFocResults.First.Value;
            // Correction is requested only when |R| exceeds 0.1; pixel totals of 550 and 450 give
            // exactly 0.1, which does not trigger it.
            return this.settings.DoWDCorrection && Math.Abs(lastResult.R) > 0.1;
        }

        public void ShouldChangeStigmation(out bool x, out bool y)
        {
            FourierThresholdHelper.ThresholdData lastResult = this.stigAndFocResults.First.Value;
            x = Math.Abs(lastResult.Ax) > this.settings.AlignedThreshold;
            y = Math.Abs(lastResult.Ay) > this.settings.AlignedThreshold;
        }
        #endregion
    }
}

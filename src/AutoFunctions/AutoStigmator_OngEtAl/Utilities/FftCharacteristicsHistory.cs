/*
 * Keeps a sliding window of the most recent threshold characteristics and decides from it whether
 * auto stigmation may stop and what to adjust next. Add puts the newest item at the front and
 * drops the oldest once capacity is reached. Every query reads the front item, so at least one Add
 * must come before them. Termination uses window averages only once the window is full.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Utilities
{
    using System;
    using System.Linq;
    using System.Collections.Generic;


    /// <summary>
    /// keeps previous results of auto stigmatinon process, compares averages
    /// keeps maximum and average ax/ay values that permit to finish auto stigmation
    /// </summary>
    internal class FftCharacteristicsHistory
    {
        /// <summary>
        /// Bound on |Ax| and |Ay| (window averages when full, otherwise the last item) for
        /// stopping, and the level above which ShouldChangeStigmation asks for a change.
        /// </summary>
        private readonly double averagedAstigThreshold;

        private readonly int capacity;

        /// <summary>
        /// In a full window each item must have |Ax| and |Ay| strictly below this before
        /// termination is allowed.
        /// </summary>
        private readonly double individualAstigThreshold;

        private readonly bool doWdCorrection;

        /// <summary>
        /// Newest first: First is the last added item, Last the oldest.
        /// </summary>
        private readonly LinkedList<ThresholdedFftCharacteristics> items = new LinkedList<ThresholdedFftCharacteristics>();

        public bool HasEnoughItems => this.items.Count == this.capacity;

        /// <summary>
        /// Throws NullReferenceException when nothing has been added, because First is then null.
        /// </summary>
        public ThresholdedFftCharacteristics LastCharacteristics => this.items.First.Value;

        public string LastItemLogMessage
        {
            get
            {
                if (!HasEnoughItems)
                    return $"Th: {LastCharacteristics.Threshold}, Ax: {LastCharacteristics.Ax:0.000000}, Ay: {LastCharacteristics.Ay:0.000000}, R: {LastCharacteristics.R:0.000000}";

                double avgAx = items.Average(r => r.Ax);
                double avgAy = items.Average(r => r.Ay);

                return $"Th: {LastCharacteristics.Threshold}, Ax: {LastCharacteristics.Ax:0.000000}, Ay: {LastCharacteristics.Ay:0.000000}, R: {LastCharacteristics.R:0.000000}, AvgAx: {avgAx:0.000000}, AvgAy: {avgAy:0.000000}";
            }
        }

        public FftCharacteristicsHistory(double averagedAstigThreshold, int capacity, double individualAstigThreshold, bool doWdCorrection)
        {
            this.averagedAstigThreshold = averagedAstigThreshold;
            this.capacity = capacity;
            this.individualAstigThreshold = individualAstigThreshold;
            this.doWdCorrection = doWdCorrection;
        }

        /// <summary>
        /// Capacity must be at least 1: with 0 the window counts as full while empty, and
        /// RemoveLast on the empty list throws.
        /// </summary>
        public void Add(ThresholdedFftCharacteristics newItem)
        {
            if (HasEnoughItems)
                items.RemoveLast();

            items.AddFirst(newItem);
        }

        public bool ShouldTerminate()
        {
            double avgAx, avgAy;
            bool allItemsAreSuitable = true;

            if (HasEnoughItems)
            {
                avgAx = items.Average(r => r.Ax);
                avgAy = items.Average(r => r.Ay);

                // Example: capacity 3, individual threshold 0.05, averaged threshold 0.01, Ax
                // values 0.02, -0.01, 0.005: every |Ax| is below 0.05 and the average 0.005 is
                // within 0.01, so the X side allows termination.
                allItemsAreSuitable = items.All(r => Math.Abs(r.Ax) < this.individualAstigThreshold);
                allItemsAreSuitable = allItemsAreSuitable && items.All(r => Math.Abs(r.Ay) < this.individualAstigThreshold);
            }
            else
            {
                avgAx = LastCharacteristics.Ax;
                avgAy = LastCharacteristics.Ay;
            }

            return allItemsAreSuitable && Math.Abs(avgAx) <= this.averagedAstigThreshold && Math.Abs(avgAy) <= this.averagedAstigThreshold;
        }

        /// <summary>
        /// The 0.1 bound on |R| is fixed, not taken from the constructor.
        /// </summary>
        public bool ShouldCorrectWd() => doWdCorrection && Math.Abs(LastCharacteristics.R) > 0.1;

        public void ShouldChangeStigmation(out bool shouldChangeX, out bool shouldChangeY)
        {
            // At most one axis is chosen. With threshold 0.1, Ax 0.3 and Ay 0.3 give X false (not
            // strictly larger) and Y true; Ax 0.3 and Ay 0.2 give only X.
            shouldChangeX = Math.Abs(LastCharacteristics.Ax) > this.averagedAstigThreshold && Math.Abs(LastCharacteristics.Ax) > Math.Abs(LastCharacteristics.Ay);
            shouldChangeY = !shouldChangeX && Math.Abs(LastCharacteristics.Ay) > this.averagedAstigThreshold;
        }
    }
}

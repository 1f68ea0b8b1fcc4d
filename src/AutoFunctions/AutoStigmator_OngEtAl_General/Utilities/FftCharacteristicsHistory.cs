/*
 * Keeps the latest characteristics, up to capacity, newest first, and turns them into the
 * stigmation loop's decisions. Add must run before any member that reads LastCharacteristics,
 * since the first list node is null until then. Capacity must be at least 1, because a full
 * zero-capacity history makes Add remove from an empty list, which throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Utilities
{
    internal class FftCharacteristicsHistory
    {
        private readonly int capacity;
        private readonly double averagedAstigThreshold;
        private readonly double individualAstigThreshold;
        private readonly double individualDeFocusThreshold;

        private readonly LinkedList<ThresholdedFftCharacteristics> items = new LinkedList<ThresholdedFftCharacteristics>();

        public FftCharacteristicsHistory(int capacity, double averagedAstigThreshold,
            double individualAstigThreshold, double individualDeFocusThreshold)
        {
            this.capacity = capacity;
            this.averagedAstigThreshold = averagedAstigThreshold;
            this.individualAstigThreshold = individualAstigThreshold;
            this.individualDeFocusThreshold = individualDeFocusThreshold;
        }

        /// <summary>
        /// Add evicts before inserting, so the count never exceeds capacity.
        /// </summary>
        public bool HasEnoughItems { get { return items.Count == capacity; } }
        public ThresholdedFftCharacteristics LastCharacteristics { get { return items.First.Value; } }
        public string LastItemLogMessage
        {
            get
            {
                if (HasEnoughItems)
                {
                    double averageAx = items.Average(r => Math.Abs(r.Ax));
                    double averageAy = items.Average(r => Math.Abs(r.Ay));
                    return String.Format("Threshold: {0}, Ax: {1:0.000000}, Ay: {2:0.000000}, R: {3:0.000000}, average |Ax|: {4:0.000000}, average |Ay|: {5:0.000000}",
                        LastCharacteristics.Threshold, LastCharacteristics.Ax, LastCharacteristics.Ay, LastCharacteristics.R, averageAx, averageAy);
                }
                else
                {
                    return String.Format("Threshold: {0}, Ax: {1:0.000000}, Ay: {2:0.000000}, R: {3:0.000000}",
                        LastCharacteristics.Threshold, LastCharacteristics.Ax, LastCharacteristics.Ay, LastCharacteristics.R);
                }
            }
        }

        public void Add(ThresholdedFftCharacteristics newItem)
        {
            if (HasEnoughItems)
            {
                // The tail holds the oldest item, since new items go to the front.
                items.RemoveLast();
            }

            items.AddFirst(newItem);
        }

        /// <summary>
        /// With a full history, every |Ax| and |Ay| must be below the individual limit, and their
        /// averages must not exceed the averaged limit. Before that, only the last values are
        /// checked against the averaged limit. For example, with limits 0.5 and 1, Ax values {0.2,
        /// 0.9, 0.3} pass on X: all are below 1 and the average 0.467 ≤ 0.5.
        /// </summary>
        public bool ShouldTerminate(bool considerDefocus)
        {
            double averageAx;
            double averageAy;
            bool thresholdsFullfilled = true;
            if (HasEnoughItems)
            {
                // probably too restrictive, but enough for tests
                averageAx = items.Average(r => Math.Abs(r.Ax));
                averageAy = items.Average(r => Math.Abs(r.Ay));
                thresholdsFullfilled = items.All(r => Math.Abs(r.Ax) < individualAstigThreshold);
                thresholdsFullfilled = thresholdsFullfilled && items.All(r => Math.Abs(r.Ay) < individualAstigThreshold);
            }
            else
            {
                // These are the signed last values; the absolute value is taken in the check
                // below.
                averageAx = LastCharacteristics.Ax;
                averageAy = LastCharacteristics.Ay;
            }

            bool astigmatismOk = thresholdsFullfilled && Math.Abs(averageAx) <= averagedAstigThreshold && Math.Abs(averageAy) <= averagedAstigThreshold;
            // When considerDefocus is false, focus never blocks termination.
            bool focusOk = !considerDefocus || Math.Abs(LastCharacteristics.R) < individualDeFocusThreshold;
            return astigmatismOk && focusOk;
        }

        public bool ShouldCorrectWd()
        {
            // The comparison is strict, so |R| equal to the limit neither requests a WD correction
            // nor passes the strict focus check in ShouldTerminate.
            return Math.Abs(LastCharacteristics.R) > individualDeFocusThreshold;
        }

        public void ShouldChangeStigmation(out bool shouldChangeX, out bool shouldChangeY)
        {
            // Only the newest values are tested here, against the averaged limit, not the
            // individual one.
            shouldChangeX = Math.Abs(LastCharacteristics.Ax) > averagedAstigThreshold;
            shouldChangeY = Math.Abs(LastCharacteristics.Ay) > averagedAstigThreshold;
        }
    }
}

using System;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Logging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView
{
    /// <summary>
    /// Stores the data for a focusing (searching) cycle.
    /// </summary>
    internal class FocusData
    {
        /// <summary>
        /// Maximum number of search levels permitted in one focus cycle.
        /// </summary>
        private const int MaxSearchLevels = 6;

        /// <summary>
        /// For determination of whether there was a change in search direction.
        /// </summary>
        private int lastDirection;

        /// <summary>
        /// PeakIsGood
        /// </summary>
        public bool PeakIsGood { get; set; }

        /// <summary>
        /// Gets the level in search tree (the search depth). This depth may be increased in case
        /// the focus was not found. It is also decreased in case the optimum WD evaluation loop is not
        /// convergent (is a jumpy cycle). The depth is limited to <see cref="MaxSearchLevels"/>.
        /// </summary>
        /// <value>
        /// The search level.
        /// </value>
        public int SearchLevel { get; private set; }

        /// <summary>
        /// Gets the number of consecutive cycles in which there was a change in the search direction. Such
        /// cycles are considered non-convergent (hops back and forth). Too many such cycles end the search.
        /// </summary>
        /// <value>
        /// The up and down cycles.
        /// </value>
        public int UpAndDownCycles { get; private set; }

        /// <summary>
        /// Gets or sets the working distance of a good peak (sharpness).
        /// </summary>
        /// <value>
        /// The working distance of the good peak.
        /// </value>
        public double GoodPeakWd { get; set; }

        /// <summary>
        /// Used to ignore peaks if they are only secondary local peaks.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [sharpness stage]; otherwise, <c>false</c>.
        /// </value>
        public bool FocusCycleShouldContinue { get; set; }

        /// <summary>
        /// Used to determine if all sharpness values obtained for different WDs were less than 1. In
        /// that case indicates that auto focus turned out somehow wrong and should be terminated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [u status]; otherwise, <c>false</c>.
        /// </value>
        public bool FocusCycleShouldTerminate { get; set; }

        /// <summary>
        /// Indicates that the limits of the WD range were reached during the search.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the WD range limits were reached; otherwise, <c>false</c>.
        /// </value>
        public bool WdLimitsRangeReached { get; set; }

        /// <summary>
        /// Gets the default focus <see cref="Wd"/> expected by the camera. 
        /// </summary>
        /// <value>
        /// The wd result.
        /// </value>
        public double WdResult { get; }

        /// <summary>
        /// Gets or sets the focus search <see cref="Wd"/>.
        /// </summary>
        /// <value>
        /// The wd search.
        /// </value>
        public double WdSearch { get; set; }

        /// <summary>
        /// Gets or sets the focus search <see cref="WdStep"/>.
        /// </summary>
        /// <value>
        /// The wd step.
        /// </value>
        public double WdStep { get; set; }

        /// <summary>
        /// Check ratio between WD step and focus search WD. If ratio is too large (more than 10%), the search is 
        /// using unnecessarily small WD step (since focus search WD has probably leaved a "predefined WD" zone).
        /// This slowdown ratio will be considered in calculating next WD step. Gradually decrease the ratio so
        /// that eventually the search continues in full WD speed if WD probably remains in the predefined area.
        /// </summary>
        public int SlowDownRatio { get; set; } = 1;

        /// <summary>
        /// Gets or sets the current execution WD.
        /// </summary>
        /// <value>
        /// The wd.
        /// </value>
        public double Wd { get; set; }

        /// <summary>
        /// Gets the maximum length of the (result) queues used when search the optimal wd.
        /// </summary>
        /// <value>
        /// The maximum length of the queue.
        /// </value>
        public int MaxLen { get; }

        /// <summary>
        /// Gets or sets the index of search attempt.
        /// </summary>
        /// <value>
        /// The index of search attempt.
        /// </value>
        public int SearchIndex { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FocusData"/> class.
        /// </summary>
        /// <param name="wdExpectedResult">The wd expected result.</param>
        /// <param name="wdStep">The wd step.</param>
        /// <param name="maxLen">The maximum length.</param>
        public FocusData(double wdExpectedResult, double wdStep, int maxLen)
        {
            // WdResult keeps the expected WD for the object's lifetime. WdSearch starts at the
            // same value and is the one the search moves.
            this.WdResult = wdExpectedResult;
            this.WdSearch = wdExpectedResult;
            this.WdStep = wdStep;
            this.MaxLen = maxLen;
        }

        /// <summary>
        /// The sharpness is good enough and the cycling may be terminated.
        /// </summary>
        public void ToBeGoodResult()
        {
            // Clearing both flags stops cycling without marking the cycle as failed.
            FocusCycleShouldContinue = false;
            FocusCycleShouldTerminate = false;
        }


        /// <summary>
        /// Determines if yet another WD-sampling loop can be executed (() or the loop conditions have to be changed.
        /// Increments the search level when the optimum was not satisfied (when the sharpness values do not
        /// meet the criteria, i.e. integral of 1st derivative).
        /// </summary>
        /// <param name="direction">The direction of search (+/-1).</param>
        /// <param name="sensitivityRatio">The sensitivity ratio.</param>
        /// <exception cref="AflException"></exception>
        /// <exception cref="System.InvalidOperationException"></exception>
        public void CountCycles(int direction, double sensitivityRatio)
        {
            // UpAndDownCycles counts only calls whose direction differs from the previous call.
            // lastDirection starts at 0, so the first call with +1 or -1 already counts as one
            // change.
            int sudIncrement = 0;
            if (this.lastDirection != direction)
            {
                this.lastDirection = direction;
                sudIncrement = 1;
            }

            // The level moves by the direction value itself, so callers pass +1 or -1. With 0 the
            // level and the step stay unchanged, and only the direction-change count can move.
            this.SearchLevel += direction;

            if (direction > 0)
            {
                // This is checked before the step is widened. Once the WD limits have been
                // reached, any request to search wider ends the cycle.
                if (this.WdLimitsRangeReached)
                    throw new AflException(AutoFocus.AfName + " - whole WD range was searched but no optimum was found.");

                // The step scales geometrically with the level. For example, an initial step of 1
                // µm with ratio 2 becomes 2 µm at level 1 and 4 µm at level 2. Each -1 call
                // divides it back down, so with a fixed ratio the step is always the initial step
                // times ratio^SearchLevel.
                WdStep *= sensitivityRatio;
                Logger.Log(String.Format("{0} - Increase WD step to {1} (search level {2})",
                                         AutoFocus.AfName,
                                         AutoFocus.FormatWd(WdStep),
                                         SearchLevel));
            }
            else if (direction < 0)
            {
                WdStep /= sensitivityRatio;
                Logger.Log(String.Format("{0} - Decrease WD step to {1} (search level {2})",
                                           AutoFocus.AfName,
                                           AutoFocus.FormatWd(WdStep),
                                           SearchLevel));
            }

            // This check comes after the step has already been changed and logged. The throw
            // happens on the call that reaches level 7.
            if (this.SearchLevel > MaxSearchLevels)
                throw new InvalidOperationException(String.Format("Focus cycling error - too many search levels ({0} levels used, but only {1} allowed).", SearchLevel, MaxSearchLevels));

            // This runs last, so a throw above leaves UpAndDownCycles unchanged even though
            // lastDirection has already been updated.
            this.UpAndDownCycles += sudIncrement;
        }
    }
}

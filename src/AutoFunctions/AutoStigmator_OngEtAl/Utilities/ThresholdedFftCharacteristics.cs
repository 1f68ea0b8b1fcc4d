/*
 * Turns the octant counts of one threshold into astigmatism figures. BestFftThresholdFinder fills
 * both counters, then calls Compute, then IsUseful; the derived properties stay 0 until Compute
 * runs. Compute compares how the share of bright pixels along each pair of opposite segments
 * differs between the over-focus and under-focus images.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Utilities
{
    using System;


    /// <summary>
    /// stores results of octagonal analysis per One intensity threshold level, grid of 8. put together
    /// </summary>
    internal class ThresholdedFftCharacteristics
    {
        public byte Threshold { get; }

        public double Ax { get; private set; }

        public double Ay { get; private set; }

        public double R { get; private set; }

        public double Delta { get; private set; }

        public double DeltaS12 { get; private set; }

        public double DeltaS34 { get; private set; }

        public double DeltaR12 { get; private set; }

        public double DeltaR34 { get; private set; }

        /// <summary>
        /// Filled directly by BestFftThresholdFinder.AddPoint.
        /// </summary>
        internal readonly PixelCountsInOctants pixelCountsOverFocus = new PixelCountsInOctants();

        internal readonly PixelCountsInOctants pixelCountsUnderFocus = new PixelCountsInOctants();

        public ThresholdedFftCharacteristics(byte threshold)
        {
            this.Threshold = threshold;
        }

        public void Compute(bool swapAxes, bool swapXPolarity, bool swapYPolarity)
        {
            // The sums are doubles, so a zero total gives NaN percentages instead of an exception;
            // a NaN product fails the < 0 tests below, leaving Ax and Ay at 0.
            double inOverFocus = this.pixelCountsOverFocus.Sum();
            double inUnderFocus = this.pixelCountsUnderFocus.Sum();

            double r12OverFocus = (this.pixelCountsOverFocus.R1 + this.pixelCountsOverFocus.R2) / inOverFocus * 100.0;
            double r12UnderFocus = (this.pixelCountsUnderFocus.R1 + this.pixelCountsUnderFocus.R2) / inUnderFocus * 100.0;

            double r34OverFocus = (this.pixelCountsOverFocus.R3 + this.pixelCountsOverFocus.R4) / inOverFocus * 100.0;
            double r34UnderFocus = (this.pixelCountsUnderFocus.R3 + this.pixelCountsUnderFocus.R4) / inUnderFocus * 100.0;

            double s12OverFocus = (this.pixelCountsOverFocus.S1 + this.pixelCountsOverFocus.S2) / inOverFocus * 100.0;
            double s12UnderFocus = (this.pixelCountsUnderFocus.S1 + this.pixelCountsUnderFocus.S2) / inUnderFocus * 100.0;

            double s34OverFocus = (this.pixelCountsOverFocus.S3 + this.pixelCountsOverFocus.S4) / inOverFocus * 100.0;
            double s34UnderFocus = (this.pixelCountsUnderFocus.S3 + this.pixelCountsUnderFocus.S4) / inUnderFocus * 100.0;

            // Each delta is over-focus share minus under-focus share, in percentage points.
            this.DeltaR12 = r12OverFocus - r12UnderFocus;
            this.DeltaR34 = r34OverFocus - r34UnderFocus;
            this.DeltaS12 = s12OverFocus - s12UnderFocus;
            this.DeltaS34 = s34OverFocus - s34UnderFocus;

            // The axis swap runs before both polarity swaps, so the polarity flags act on the
            // already swapped values.
            if (swapAxes)
            {
                double deltaT = DeltaR12;
                DeltaR12 = DeltaS12;
                DeltaS12 = deltaT;

                deltaT = DeltaR34;
                DeltaR34 = DeltaS34;
                DeltaS34 = deltaT;
            }

            if (swapXPolarity)
            {
                double deltaT = DeltaR12;
                DeltaR12 = DeltaR34;
                DeltaR34 = deltaT;
            }

            if (swapYPolarity)
            {
                double deltaT = DeltaS12;
                DeltaS12 = DeltaS34;
                DeltaS34 = deltaT;
            }

            // Ax is nonzero only when the two deltas have opposite signs. Example: DeltaR12 -4 and
            // DeltaR34 6 give product -24, so Ax = (6 - (-4)) / 2 = 5; -4 and -6 give Ax 0.
            if (this.DeltaR12 * this.DeltaR34 < 0)
                this.Ax = (this.DeltaR34 - this.DeltaR12) / 2.0 * 1;
            else
                this.Ax = 0;

            // Ay subtracts in the opposite order to Ax, S12 minus S34.
            if (this.DeltaS12 * this.DeltaS34 < 0)
                this.Ay = (this.DeltaS12 - this.DeltaS34) / 2.0 * 1;
            else
                this.Ay = 0;

            // Ranges from -1 (only under-focus pixels) to 1 (only over-focus pixels).
            this.R = (inOverFocus - inUnderFocus) / (inOverFocus + inUnderFocus);

            // Example: Ax 5, Ay -2 and R 0.1 give (5 + 2 + 1) / 3 ≈ 2.67.
            this.Delta = (Math.Abs(this.Ax) + Math.Abs(this.Ay) + 10 * Math.Abs(this.R)) / 3;
        }

        /// <summary>
        /// Integer division: totals 150 and 49 give 199 / 2 = 99, below 100, so not useful.
        /// </summary>
        public bool IsUseful() => (this.pixelCountsOverFocus.Sum() + this.pixelCountsUnderFocus.Sum()) / 2 >= 100;
    }
}

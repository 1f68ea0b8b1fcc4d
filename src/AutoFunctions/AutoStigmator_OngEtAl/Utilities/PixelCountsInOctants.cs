/*
 * Holds eight pixel counters, one per 45° angular segment of an FFT image, under R and S names.
 * Array index i is the segment index used by BestFftThresholdFinder.AddPoint, which counts
 * counterclockwise from 0°, so the order R1, S1, R3, S3, R2, S2, R4, S4 puts each numbered pair
 * (R1 and R2, S3 and S4, and so on) on opposite sides of the centre.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Utilities
{
    /// <summary>
    /// wrapper for structure containing number of pixels in octants
    /// </summary>
    internal class PixelCountsInOctants
    {
        private readonly int[] pixelCountsInOctants;

        public PixelCountsInOctants() => pixelCountsInOctants = new int[8];

        public int R1
        {
            get => pixelCountsInOctants[0];
            set => pixelCountsInOctants[0] = value;
        }

        public int S1
        {
            get => pixelCountsInOctants[1];
            set => pixelCountsInOctants[1] = value;
        }

        public int R3
        {
            get => pixelCountsInOctants[2];
            set => pixelCountsInOctants[2] = value;
        }

        public int S3
        {
            get => pixelCountsInOctants[3];
            set => pixelCountsInOctants[3] = value;
        }

        public int R2
        {
            get => pixelCountsInOctants[4];
            set => pixelCountsInOctants[4] = value;
        }

        public int S2
        {
            get => pixelCountsInOctants[5];
            set => pixelCountsInOctants[5] = value;
        }

        public int R4
        {
            get => pixelCountsInOctants[6];
            set => pixelCountsInOctants[6] = value;
        }

        public int S4
        {
            get => pixelCountsInOctants[7];
            set => pixelCountsInOctants[7] = value;
        }

        /// <summary>
        /// Indices outside 0..7 are ignored silently rather than throwing.
        /// </summary>
        public void Increment(int iSegment)
        {
            if (iSegment < 0 || iSegment >= 8)
                return;

            pixelCountsInOctants[iSegment]++;
        }

        /// <summary>
        /// Total over all eight segments; used as the denominator for the percentages and in the
        /// usefulness check.
        /// </summary>
        public int Sum() => R1 + R2 + R3 + R4 + S1 + S2 + S3 + S4;
    }
}

/*
 * Counts pixels per 45° octant, with indices rising counterclockwise from the first segment. The
 * properties pair opposite octants: 0/4 are R1/R2, 1/5 are S1/S2, 2/6 are R3/R4 and 3/7 are S3/S4,
 * and Compute sums each pair.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Utilities
{
    internal class PixelCountsInOctants
    {
        private readonly int[] pixelCountsInOctants;

        public PixelCountsInOctants()
        {
            pixelCountsInOctants = new int[8];
        }

        public int R1 { get { return pixelCountsInOctants[0]; } }
        public int S1 { get { return pixelCountsInOctants[1]; } }
        public int R3 { get { return pixelCountsInOctants[2]; } }
        public int S3 { get { return pixelCountsInOctants[3]; } }
        public int R2 { get { return pixelCountsInOctants[4]; } }
        public int S2 { get { return pixelCountsInOctants[5]; } }
        public int R4 { get { return pixelCountsInOctants[6]; } }
        public int S4 { get { return pixelCountsInOctants[7]; } }

        public void Increment(int iSegment)
        {
            // Out-of-range indices, including the -1 returned for the centre pixel, are ignored.
            if (iSegment < 0 || iSegment >= 8)
            {
                return;
            }

            pixelCountsInOctants[iSegment]++;
        }

        public void IncrementUnsafe(int iSegment)
        {
            // The caller must pass 0..7; any other index throws IndexOutOfRangeException.
            pixelCountsInOctants[iSegment]++;
        }

        public int Sum()
        {
            return R1 + R2 + R3 + R4 + S1 + S2 + S3 + S4;
        }

        /// <summary>
        /// Adds element by element into this instance; c2 is only read.
        /// </summary>
        public void Add(PixelCountsInOctants c2)
        {
            for (int i = 0; i < 8; i++)
            {
                pixelCountsInOctants[i] += c2.pixelCountsInOctants[i];
            }
        }
    }
}

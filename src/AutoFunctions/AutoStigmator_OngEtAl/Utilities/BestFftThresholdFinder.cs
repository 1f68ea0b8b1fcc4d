/*
 * Picks an intensity threshold for comparing an over-focused and an under-focused FFT image. The
 * static entry point builds a finder that holds one ThresholdedFftCharacteristics per threshold in
 * [min, max). It walks both 8-bit images pixel by pixel, finds which of eight 45° angular segments
 * around the image centre each pixel falls in, and counts the pixel in that segment for every
 * threshold it exceeds. Once all pixels are fed, each threshold's counts become astigmatism
 * figures, and the threshold with the largest Delta among the still-populated ones is returned.
 * The constructor must run InitializeSegmentsStarts before any AddPoint call.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Utilities
{
    using System;

    using Fei.Imaging;

    using AutoFunctionLibrarySem.Infrastructure.Utilities;


    /// <summary>
    /// Finds best threshold (from next completed fourier image analysis).
    /// </summary>
    internal class BestFftThresholdFinder
    {
        /// <summary>
        /// Lowest threshold evaluated; thresholdData[i] holds threshold thresholdMin + i.
        /// </summary>
        private readonly byte thresholdMin;

        /// <summary>
        /// Exclusive upper bound; thresholdMin 20 and thresholdMax 25 give thresholds 20..24, five
        /// entries.
        /// </summary>
        private readonly byte thresholdMax;

        // storage of data (xAxis is threshold)
        private readonly ThresholdedFftCharacteristics[] thresholdData;

        /// <summary>
        /// Passed to every ThresholdedFftCharacteristics.Compute call, where it exchanges the R and
        /// S octant deltas before the polarity swaps.
        /// </summary>
        private readonly bool swapAxes;

        /// <summary>
        /// Passed to Compute, where it exchanges the R12 and R34 deltas.
        /// </summary>
        private readonly bool swapXPolarity;

        /// <summary>
        /// Passed to Compute, where it exchanges the S12 and S34 deltas.
        /// </summary>
        private readonly bool swapYPolarity;

        /// <summary>
        /// Added to every segment start, turning all eight segments together counterclockwise by
        /// this many degrees.
        /// </summary>
        private readonly double rotationOffsetDeg;

        /// <summary>
        /// Width of each of the eight segments; 8 × 45° covers the full circle.
        /// </summary>
        private const double SegmentSizeDeg = 45.0;

        /// <summary>
        /// Start angle of each segment in degrees; filled by InitializeSegmentsStarts and read by
        /// AddPoint.
        /// </summary>
        private double[] segmentStarts;

        /// <summary>
        /// Centre of the FFT image, where the DC term sits; pixel angles are measured around it,
        /// and for odd sizes the centre keeps its .5 and lies between pixels.
        /// </summary>
        private readonly double halfWidth, halfHeight;

        private BestFftThresholdFinder(
            int fftImageWidth,
            int fftImageHeight,
            byte thresholdMin,
            byte thresholdMax,
            bool swapAxes,
            bool swapXPolarity,
            bool swapYPolarity,
            double rotationOffsetDeg)
        {
            this.halfWidth = fftImageWidth / 2.0;
            this.halfHeight = fftImageHeight / 2.0;
            this.thresholdMin = thresholdMin;
            this.thresholdMax = thresholdMax;
            this.rotationOffsetDeg = rotationOffsetDeg;

            // A range with max equal to min gives an empty array and a null best result; max below
            // min makes the count negative and the array allocation throws.
            int count = thresholdMax - thresholdMin;
            this.thresholdData = new ThresholdedFftCharacteristics[count];
            // The byte cast cannot wrap, because i + thresholdMin stays below thresholdMax, which
            // is at most 255.
            for (int i = 0; i < count; i++)
                this.thresholdData[i] = new ThresholdedFftCharacteristics((byte)(i + thresholdMin));

            this.swapAxes = swapAxes;
            this.swapXPolarity = swapXPolarity;
            this.swapYPolarity = swapYPolarity;

            // Runs after rotationOffsetDeg is assigned, since the segment starts include it.
            InitializeSegmentsStarts();
        }

        /// <summary>
        /// Performs the octant analysis of the over- and under-focused FFT images for every threshold
        /// and returns the characteristics of the best threshold, used further by the auto stigmation.
        /// </summary>
        /// <param name="minimumIntensity">Lowest threshold to evaluate.</param>
        /// <param name="maximumIntensity">Upper bound (exclusive) of the thresholds to evaluate.</param>
        /// <param name="swapAxes">Whether the R and S octants are swapped.</param>
        /// <param name="swapXPolarity">Whether the X polarity is swapped.</param>
        /// <param name="swapYPolarity">Whether the Y polarity is swapped.</param>
        /// <param name="fftOverFocus">FFT image of the over-focused image.</param>
        /// <param name="fftUnderFocus">FFT image of the under-focused image.</param>
        /// <param name="rotationOffSetDeg">Rotation offset of the octants in degrees.</param>
        /// <returns>Characteristics of the best threshold, or null if no threshold is useful.</returns>
        public static unsafe ThresholdedFftCharacteristics GetCharacteristicsOfBestThreshold(
            byte minimumIntensity,
            byte maximumIntensity,
            bool swapAxes,
            bool swapXPolarity,
            bool swapYPolarity,
            RawImage fftOverFocus,
            RawImage fftUnderFocus,
            double rotationOffSetDeg)
        {
            // Dimensions come from the over-focus image only and the under-focus image is read
            // with them, so both images must have the same size.
            int width = fftOverFocus.Descriptor.Width;
            int height = fftOverFocus.Descriptor.Height;
            var finder = new BestFftThresholdFinder(width, height, minimumIntensity, maximumIntensity, swapAxes, swapXPolarity, swapYPolarity, rotationOffSetDeg);

            using (var overFocusReadAccess = fftOverFocus.GetReadAccess<byte>())
            using (var underFocusReadAccess = fftUnderFocus.GetReadAccess<byte>())
            {
                // Raw pointers to the first row; each outer iteration moves them forward by width
                // bytes, so rows are read as packed lines of width bytes.
                byte* overFocussedImage = (byte*)(void*)overFocusReadAccess.Ptr(0);
                byte* underFocussedImage = (byte*)(void*)underFocusReadAccess.Ptr(0);

                for (int i = 0; i < height; i++)
                {
                    // j is the column (x) and i the row (y), the order AddPoint expects.
                    for (int j = 0; j < width; j++)
                        finder.AddPoint(j, i, overFocussedImage[j], underFocussedImage[j]);

                    overFocussedImage += width;
                    underFocussedImage += width;
                }

                // All counts are complete here; the private overload only evaluates them.
                return finder.GetCharacteristicsOfBestThreshold();
            }
        }

        /// <summary>
        /// Example: with rotationOffsetDeg 0 the starts are -22.5, 22.5, 67.5, … 292.5, so segment
        /// 0 is centred on 0° and segment 2 on 90°.
        /// </summary>
        private void InitializeSegmentsStarts()
        {
            segmentStarts = new double[8];
            for (int i = 0; i < 8; i++)
                segmentStarts[i] = -22.5 + i * SegmentSizeDeg + rotationOffsetDeg;
        }

        private void AddPoint(int x, int y, byte oFValue, byte uFValue)
        {
            // dy is flipped (centre minus row) so angles grow counterclockwise with up as
            // positive. Example: in a 512×512 image, pixel (300, 256) gives dx 44, dy 0, angle 0°,
            // segment 0 (R1) with no offset; pixel (256, 200) gives dx 0, dy 56, angle 90°,
            // segment 2 (R3).
            double dx = x - halfWidth;
            double dy = halfHeight - y;

            // Atan2 returns radians in -π..π; converting to degrees matches the units of
            // segmentStarts.
            double angleDeg = MathEx.Rad2Deg(Math.Atan2(dy, dx));

            for (int iSegment = 0; iSegment < 8; iSegment++)
            {
                // Segment indices 0..7 map through PixelCountsInOctants.Increment to R1, S1, R3,
                // S3, R2, S2, R4, S4, going counterclockwise from 0°.
                if (!MathEx.IsAngleInRange(angleDeg, segmentStarts[iSegment], SegmentSizeDeg, RangeType.OpenedOpened))
                    continue;

                // A pixel is counted for every threshold it strictly exceeds, so counts never grow
                // as the threshold rises; a value of 30 with thresholds 20..24 adds one to every
                // entry, a value of 22 only to thresholds 20 and 21.
                for (int intensity = this.thresholdMin; intensity < this.thresholdMax; intensity++)
                {
                    int index = intensity - this.thresholdMin;

                    if (oFValue > intensity)
                        thresholdData[index].pixelCountsOverFocus.Increment(iSegment);
                    if (uFValue > intensity)
                        thresholdData[index].pixelCountsUnderFocus.Increment(iSegment);
                }

                // Segments do not overlap, so the search stops at the first one that contains the
                // angle; a pixel matching none is not counted.
                break;
            }
        }

        // do not remove
        private void AddPoint_Original(int x, int y, byte oFValue, byte uFValue)
        {
            double dx = x - halfWidth;
            double dy = halfHeight - y;

            double angle = Math.Atan2(dy, dx);

            int i;

            if (angle > -Math.PI / 8.0 && angle < Math.PI / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.R1++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.R1++;
                }

                return;
            }
            if (angle > Math.PI / 8.0 && angle < Math.PI * 3.0 / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.S1++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.S1++;
                }

                return;
            }
            if (angle > Math.PI * 3.0 / 8.0 && angle < Math.PI * 5.0 / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.R3++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.R3++;
                }

                return;
            }
            if (angle > Math.PI * 5.0 / 8.0 && angle < Math.PI * 7.0 / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.S3++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.S3++;
                }

                return;
            }
            if (angle > Math.PI * 7.0 / 8.0 || angle < -Math.PI * 7.0 / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.R2++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.R2++;
                }

                return;
            }
            if (angle > -Math.PI * 7.0 / 8.0 && angle < -Math.PI * 5.0 / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.S2++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.S2++;
                }

                return;
            }
            if (angle > -Math.PI * 5.0 / 8.0 && angle < -Math.PI * 3.0 / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.R4++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.R4++;
                }

                return;
            }
            if (angle > -Math.PI * 3.0 / 8.0 && angle < -Math.PI / 8.0)
            {
                for (i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    int index = i - this.thresholdMin;
                    if (oFValue > i)
                        thresholdData[index].pixelCountsOverFocus.S4++;
                    if (uFValue > i)
                        thresholdData[index].pixelCountsUnderFocus.S4++;
                }
            }
        }

        /// <summary>
        /// Computes thresholds in ascending order and keeps the one with the largest Delta; on
        /// equal Delta the lower threshold stays because the comparison is strict.
        /// </summary>
        private ThresholdedFftCharacteristics GetCharacteristicsOfBestThreshold()
        {
            int count = thresholdMax - thresholdMin;

            int i;
            int best_i = -1;
            for (i = 0; i < count; i++)
            {
                thresholdData[i].Compute(this.swapAxes, this.swapXPolarity, this.swapYPolarity);

                // Because counts only fall as the threshold rises, once one threshold has too few
                // pixels every higher one does too, so the loop stops and later entries are left
                // uncomputed.
                if (!thresholdData[i].IsUseful())
                    break;

                if (best_i == -1 || thresholdData[best_i].Delta < thresholdData[i].Delta) best_i = i;
            }

            // Null when the range is empty or even the lowest threshold is not useful; callers
            // must check for it.
            if (best_i == -1)
                return null;

            return thresholdData[best_i];
        }
    }
}

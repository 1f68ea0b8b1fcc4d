/*
 * Holds a per-level histogram and a linear noise model fitted to it. FindSnrRatio turns a
 * single-channel histogram into median, mean, standard deviation and the signed cube root of the
 * third central moment. It then fits sigma2, and sigma2 squared, against level, weighted by each
 * level's share of counts, giving alpha/beta, alpha2/beta2 and the snr and snr2 estimates at the
 * mean. The sigma2 array is read as it stands. Reset zeroes it with the other arrays and restores
 * the default fit values.
 */
using System;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Utilities
{
    public class ExtendedHistogramDescriptor
    {
        public uint[,] histogram;
        public uint[] histogramLevelCount;
        public uint[] cumulativeHistogram;
        public float[] sigma2;
        public float[] sigma3;
        public float alpha;
        public float alpha2;

        public float AveragedValue;
        public float MedianValue;
        public float Momentum2;
        public float Momentum3;

        public int LevelCount = 256;
        public int BinCount = 512;

        public float beta = 1;
        public float snr = 100;
        public float beta2 = 1;
        public float snr2 = 100;

        public uint MaxHistogramValue = 1;

        /// <summary>
        /// Default size is 256 levels by 512 bins, matching the field initialisers.
        /// </summary>
        public ExtendedHistogramDescriptor()
        {
            cumulativeHistogram = new uint[LevelCount];
            histogram = new uint[LevelCount, BinCount];
            histogramLevelCount = new uint[LevelCount];
            sigma2 = new float[LevelCount];
            sigma3 = new float[LevelCount];
        }

        /// <summary>
        /// cumulativeHistogram is allocated before LevelCount is reassigned, and its length is
        /// levels.
        /// </summary>
        public ExtendedHistogramDescriptor(int levels, int bins)
        {
            cumulativeHistogram = new uint[levels];
            LevelCount = levels;
            BinCount = bins;
            histogram = new uint[levels, bins];
            histogramLevelCount = new uint[LevelCount];
            sigma2 = new float[LevelCount];
            sigma3 = new float[LevelCount];
        }

        public void Reset()
        {
            MaxHistogramValue = 1;
            alpha = 0;
            alpha2 = 0;
            beta = 1;
            beta2 = 1;

            // Loop bounds come from LevelCount and BinCount, so these must still match the array
            // sizes.
            for (int k = 0; k < LevelCount; k++)
            {
                cumulativeHistogram[k] = 0;
                histogramLevelCount[k] = 0;
                sigma2[k] = 0;
                sigma3[k] = 0;
                for (int i = 0; i < BinCount; i++)
                    histogram[k, i] = 0;
            }
        }

        /// <summary>
        /// Takes this descriptor's own per-level counts, histogramLevelCount, as the histogram.
        /// </summary>
        public void FindSnrRatio()
        {
            // Copies the counts into a one-channel descriptor whose bins are the levels, so the
            // overload below can read channel 0.
            HistogramDescriptor levels = new HistogramDescriptor(1, LevelCount);
            for (int k = 0; k < LevelCount; k++)
                levels.histogram[k, 0] = (int)histogramLevelCount[k];
            FindSnrRatio(levels);
        }

        /// <summary>
        /// Reads channel 0 of the given histogram for levels 0 to LevelCount-1. That histogram must
        /// have at least LevelCount bins. An empty histogram makes num zero, so the averages become
        /// NaN.
        /// </summary>
        public void FindSnrRatio(HistogramDescriptor histogram)
        {
            float[] Average = new float[LevelCount];

            float num = 0.0f;
            for (int k = 0; k < LevelCount; k++)
                num += histogram.histogram[k, 0];
            float histsum = 0;
            for (int k = 0; k < LevelCount; k++)
            {
                histsum += histogram.histogram[k, 0];
                // The median is the first level whose running count exceeds half the total. Counts
                // 1, 1, 2 give running sums 1, 2, 4 and median 2. If no level qualifies,
                // MedianValue keeps its earlier value.
                if (histsum > num / 2)
                {
                    MedianValue = k;
                    break;
                }
            }
            
            AveragedValue = 0;
            for (int k = 0; k < LevelCount; k++)
            {
                Average[k] = (float)histogram.histogram[k, 0] / num;
                AveragedValue += Average[k] * k;
            }

            Momentum2 = 0;
            Momentum3 = 0;

            for (int k = 0; k < LevelCount; k++)
            {
                float Ak = k - AveragedValue;
                Momentum2 += Ak * Ak * histogram.histogram[k, 0];
                Momentum3 += Ak * Ak * Ak * histogram.histogram[k, 0];
            }
            // Momentum2 becomes the standard deviation and Momentum3 the signed cube root of the
            // third central moment. Equal counts at levels 0 and 2 give mean 1, Momentum2 1 and
            // Momentum3 0.
            Momentum2 = (float)Math.Sqrt(Momentum2 / num);
            if (Momentum3 >= 0)
                Momentum3 = (float)Math.Pow(Momentum3 / num, 1.0 / 3.0);
            else
                Momentum3 = -(float)Math.Pow(-Momentum3 / num, 1.0 / 3.0);


            float sum_x = 0;
            float sum_y = 0;
            float sum_xx = 0;
            float sum_xy = 0;
            float sum_w = 0;

            for (int k = 0; k < LevelCount; k++)
            {
                // Only levels with sigma2 above 0.001 enter the weighted least-squares fit of
                // sigma2 = alpha + beta·level.
                if (sigma2[k] > 0.001f)
                {
                    sum_w += 1;
                    float x = k;
                    float y = sigma2[k];
                    float w = Average[k];
                    sum_x += w * x;
                    sum_y += w * y;
                    sum_xx += w * x * x;
                    sum_xy += w * x * y;
                }
            }

            // The total weight is taken as 1 rather than the count accumulated in the loop. If no
            // level qualifies, every sum is zero and beta is 0/0, which is NaN.
            sum_w = 1;
            beta = (sum_w * sum_xy - sum_x * sum_y) / (sum_w * sum_xx - sum_x * sum_x);
            alpha = (sum_y - beta * sum_x) / sum_w;

            float X = AveragedValue;
            // snr is the mean level divided by the fitted sigma2 at that level.
            snr = X / (alpha + X * beta);

            sum_x = 0;
            sum_y = 0;
            sum_xx = 0;
            sum_xy = 0;
            sum_w = 0;
            // The second fit uses sigma2 squared and leaves out the top level; snr2 divides the
            // mean by the square root of the fitted value.
            for (int k = 0; k < LevelCount - 1; k++)
            {
                if (sigma2[k] > 0.001f)
                {
                    sum_w += 1;
                    float w = Average[k];
                    float x = k;
                    float S = sigma2[k];
                    S = S * S;

                    sum_x += w * x;
                    sum_y += w * S;
                    sum_xx += w * x * x;
                    sum_xy += w * x * S;
                }
            }
            sum_w = 1;
            beta2 = (float)((sum_w * sum_xy) - (sum_x * sum_y)) / (float)((sum_w * sum_xx) - (sum_x * sum_x));
            alpha2 = (float)((sum_y) - (beta2 * sum_x)) / sum_w;

            snr2 = X / (float)Math.Sqrt(alpha2 + beta2 * X);

        }

        public float MaxSigma2()
        {
            // Starting from 0 means the result is never negative.
            float Max = 0;
            for (int k = 0; k < LevelCount; k++)
            {
                Max = (float)Math.Max(Max, sigma2[k]);
            }

            return Max;
        }

    }
}

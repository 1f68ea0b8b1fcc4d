/*
 * Holds a two-dimensional histogram with per-level statistics and fits a noise model to them to
 * give signal-to-noise estimates. The constructors size every array from the level and bin counts,
 * and Reset zeroes them for reuse. FindSnrRatio computes the median, mean and spread of a
 * per-level count histogram. It then fits sigma2 against level, and its square against level,
 * weighting each level by its share of the counts; snr and snr2 come from those fits evaluated at
 * the mean.
 */
using System;
using System.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_VolumeScope.Utilities
{
    public class ExtendedHistogramDescriptor
    {
        /// <summary>
        /// Indexed [level, bin] and sized LevelCount by BinCount; only Reset touches it, and
        /// FindSnrRatio does not read it.
        /// </summary>
        public uint[,] histogram;
        public uint[] histogramLevelCount;
        public uint[] cumulativeHistogram;
        public float[] sigma2;
        public float[] sigma3;
        public float alpha;     // offset  in variance and X relationship
        public float alpha2;    // offset in sigma and X relationship
        public float AveragedValue;     // average level in image
        public float MedianValue;     // Median
        public float Momentum2;
        public float Momentum3;
        public int LevelCount = 256;
        public int BinCount = 512;

        public float beta = 1.0f;    // coef of quazi-poisson equation
        public float snr = 100.0f;   // SNR
        public float beta2 = 1.0f;   // coef of quazi-poisson equation
        public float snr2 = 100.0f;   // SNR
        public uint MaxHistogramValue = 1;

        public ExtendedHistogramDescriptor()
        {
            cumulativeHistogram = new uint[LevelCount];
            histogram = new uint[LevelCount, BinCount];
            histogramLevelCount = new uint[LevelCount];
            sigma2 = new float[LevelCount];
            sigma3 = new float[LevelCount];
        }                                 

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

        /// <summary>
        /// Resetting histograms parameters and Upper and Lower boundaries
        /// </summary>
        public void Reset()
        {
            // Clears the arrays and fit coefficients; snr, snr2, AveragedValue, MedianValue and
            // the two moments keep their last values.
            MaxHistogramValue = 1;
            alpha = 0;
            alpha2 = 0;
            beta = 1;
            beta2 = 1;
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                cumulativeHistogram[counter1] = 0;
                histogramLevelCount[counter1] = 0;
                sigma2[counter1] = 0;
                sigma3[counter1] = 0;
                for (int counter2 = 0; counter2 < BinCount; counter2++)
                {
                    histogram[counter1, counter2] = 0;
                }
            }
        }

        /// <summary>
        /// Takes this descriptor's own per-level counts, histogramLevelCount, as the histogram.
        /// </summary>
        public void FindSnrRatio()
        {
            // A one-channel descriptor whose bin count equals LevelCount, so column 0 holds the
            // per-level counts that the overload below reads.
            HistogramDescriptor levelHistogram = new HistogramDescriptor(1, LevelCount);
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                levelHistogram.histogram[counter1, 0] = (int)histogramLevelCount[counter1];
            }
            FindSnrRatio(levelHistogram);
        }
        /// <summary>
        /// Reads column 0 of the first LevelCount bins, so the passed histogram needs at least that
        /// many bins. If every count is zero, the float divisions by summHistogram give NaN instead
        /// of throwing, and MedianValue keeps its previous value.
        /// </summary>
        public void FindSnrRatio(HistogramDescriptor histogram)
        {
            float[] probHistogram = new float[LevelCount];  // probability hystogram
            float summHistogram = 0;
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                summHistogram += histogram.histogram[counter1,0];
            }
            float comulativeHist = 0;
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                comulativeHist += histogram.histogram[counter1, 0];
                // The median is the first level where the running count passes half the total.
                // With counts 2, 1, 3 and a total of 6, level 0 reaches 2 and level 1 reaches 3,
                // neither above 3, so level 2 is chosen.
                if (comulativeHist > summHistogram/2)
                {
                    MedianValue = counter1;
                    break;
                }
            }

            AveragedValue = 0;
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                probHistogram[counter1] = histogram.histogram[counter1, 0]/summHistogram;
                AveragedValue += probHistogram[counter1] * counter1;
            }
            Momentum2 = 0;
            Momentum3 = 0;
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                float tmp = counter1 - AveragedValue;
                Momentum2 += tmp* tmp* histogram.histogram[counter1, 0];
                Momentum3 += tmp * tmp * tmp * histogram.histogram[counter1, 0];
            }
            // Momentum2 becomes the standard deviation. Momentum3 becomes the cube root of the
            // third central moment with its sign kept, since Math.Pow returns NaN for a negative
            // base with a fractional exponent.
            Momentum2 = (float)Math.Sqrt(Momentum2 / summHistogram);
            if (Momentum3 >= 0)
            {
                Momentum3 = (float)Math.Pow(Momentum3 / summHistogram,1.0/3.0);
            }
            else
            {
                Momentum3 = -(float)Math.Pow(-Momentum3 / summHistogram, 1.0 / 3.0);
            }
            float xy = 0.0f;
            float xx = 0.0f;
            float xav = 0.0f;
            float yav = 0.0f;
            float n = 0.0f;
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                // Levels whose sigma2 is at most 0.001 are left out of the fit.
                if (sigma2[counter1] > .001f)
                {
                    n++;
                    float x = (float)counter1;
                    float y = (float)sigma2[counter1];
                    float weight = probHistogram[counter1];
                    xav += weight * x;
                    yav += weight * y;
                    xx += weight * x * x;
                    xy += weight * x * y;
                }
            }
            // With n set to 1, the next two lines give beta = (xy - xav*yav)/(xx - xav*xav) and
            // alpha = yav - beta*xav: a line through sigma2 against level, with the probability
            // weights in the sums.
            n = 1;

            beta = (n * xy - xav * yav) / (n * xx - xav * xav);
            alpha = (yav - beta * xav) / n;

            float x0 = 127;
            // The model is evaluated at the mean level; snr is the mean divided by the fitted
            // sigma2 there.
            x0 = AveragedValue;
            snr = x0 / (alpha + x0 * beta);
            xav = 0.0f;
            yav = 0.0f;
            xx = 0.0f;
            xy = 0.0f;
            n = 0;
            // The second fit uses the square of sigma2 and leaves out the last level, since the
            // loop stops at LevelCount - 2.
            for (int counter1 = 0; counter1 < LevelCount-1; counter1++)
            {
                if (sigma2[counter1] > .001f)
                {
                    n++;
                    float weight = probHistogram[counter1];
                    float x = (float)counter1;
                    float y = (float)sigma2[counter1];
                    y = y * y;
                    xav += weight * x;
                    yav += weight * y;
                    xx += weight * x * x;
                    xy += weight * x * y;
                }
            }
            n = 1;
            beta2 = (n * xy - xav * yav) / (n * xx - xav * xav);
            alpha2 = (yav - beta2 * xav) / n;
            // The fitted square gives alpha2 + beta2*x0, and its square root is the spread that
            // divides the mean.
            snr2 = x0 / (float)Math.Sqrt(alpha2 + beta2 * x0);
        }
        /// <summary>
        /// Starts from 0, so it returns 0 when every entry is zero or negative.
        /// </summary>
        public float MaxSigma2()
        {
            float value = 0;
            for (int counter1 = 0; counter1 < LevelCount; counter1++)
            {
                value = (float)Math.Max(value, sigma2[counter1]);
            }
            return value;
        }

    }
}

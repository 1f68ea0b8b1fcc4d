/*
 * Scores a pair of same-sized 8-bit Fourier images, held as OF and UF, by splitting the plane
 * around the image centre into eight 45-degree angular segments. For every intensity threshold in
 * a range, it counts how many pixels of each image lie above that threshold in each segment.
 * GetFourierThreshold builds a helper and feeds every pixel through AddPoint. ComputeResults then
 * turns each threshold's counts into percentages, opposite-segment deltas, the residuals Ax and
 * Ay, and the OF/UF balance R. It returns the threshold with the largest combined Delta, scanning
 * upward only while enough pixels remain.
 */
using System;
using System.Runtime.InteropServices;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_AutoSliceAndView.Utilities
{
    internal class FourierThresholdHelper
    {
        /// <summary>
        /// Eight segments of 45 degrees cover the full circle; InitializeSegmentsStarts derives its
        /// count from this (360 / 45 = 8), which matches the eight counters in PixelCountInOctants.
        /// </summary>
        private const double segmentSizeDEG = 45;

        private readonly double RotationOffsetDeg;
        /// <summary>
        /// Start angle in degrees of each segment, filled once by the constructor; index i here is
        /// also the counter index passed to IncreaseSegment.
        /// </summary>
        private double[] segmentStarts;
        private readonly bool swapAxes;
        private readonly bool swapXPolarity;
        private readonly bool swapYPolarity;
        private readonly ThresholdData[] thresholdData;
        private readonly byte thresholdMax;
        private readonly byte thresholdMin;
        /// <summary>
        /// Image centre, kept as doubles so an odd width such as 5 gives 2.5 instead of truncating
        /// to 2.
        /// </summary>
        private readonly double widthDiv2, heightDiv2;

        private FourierThresholdHelper(int width, int height, byte thresholdMin, byte thresholdMax, bool swapAxes,
            bool swapXPolarity, bool swapYPolarity, double rotationOffsetDeg)
        {
            this.widthDiv2 = width / 2.0;
            this.heightDiv2 = height / 2.0;
            this.thresholdMin = thresholdMin;
            this.thresholdMax = thresholdMax;
            this.RotationOffsetDeg = rotationOffsetDeg;
            // Thresholds run from thresholdMin up to but not including thresholdMax, so min 10 and
            // max 14 give four entries for 10, 11, 12 and 13; equal bounds give none, and
            // ComputeResults then returns null.
            var nrOfThresholds = thresholdMax - thresholdMin;
            this.thresholdData = new ThresholdData[nrOfThresholds];
            for (var i = 0; i < nrOfThresholds; i++)
            {
                this.thresholdData[i] = new ThresholdData((byte) (i + thresholdMin));
            }

            this.swapAxes = swapAxes;
            this.swapXPolarity = swapXPolarity;
            this.swapYPolarity = swapYPolarity;
            // Must run after RotationOffsetDeg is set, since every segment start includes it.
            this.InitializeSegmentsStarts();
        }

        //Only 45 degree segments are handled
        private void InitializeSegmentsStarts()           
        {
            const int segments = (int) (360/segmentSizeDEG);
            this.segmentStarts = new double[segments];
            for (var i = 0; i < segments; i++)
            {
                // Each segment is centred on i * 45 plus the offset: with offset 0, segment 0
                // spans -22.5 to 22.5 degrees (pointing right), segment 2 is centred on 90 (up)
                // and segment 4 on 180 (left).
                this.segmentStarts[i] = -22.5 + i*segmentSizeDEG + this.RotationOffsetDeg;
            }
        }

        public static unsafe ThresholdData GetFourierThreshold(byte minimumIntensity, byte maximumIntensity, bool swapAxes,
                                                               bool swapXPolarity, bool swapYPolarity, RawImage fourierImageOF,
                                                               RawImage fourierImageUF, double rotationOffSetDeg)
        {
            // Both images are read using the OF image's size, so the UF image must have the same
            // width and height.
            var width = fourierImageOF.Descriptor.Width;
            var height = fourierImageOF.Descriptor.Height;
            var counter = new FourierThresholdHelper(width, height, minimumIntensity, maximumIntensity, swapAxes,
                                                     swapXPolarity, swapYPolarity, rotationOffSetDeg);
            using (var dataAccessorOF = fourierImageOF.GetReadAccess<byte>())
            using (var dataAccessorUF = fourierImageUF.GetReadAccess<byte>())
            {
                var pOF = (byte*) dataAccessorOF.Ptr(0);
                var pUF = (byte*) dataAccessorUF.Ptr(0);

                // Both pointers advance by width bytes per row, so the pixel data is taken as rows
                // packed back to back with no padding.
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        counter.AddPoint(x, y, pOF[x], pUF[x]);
                    }
                    pOF += width;
                    pUF += width;
                }
                // Both read accessors are disposed only after ComputeResults returns, once all
                // counting is done.
                return counter.ComputeResults();
            }
        }

        private void AddPoint(int x, int y, byte oFValue, byte uFValue)
        {
            var deltaX = x - this.widthDiv2;
            // Angle of the pixel about the centre in degrees; y is flipped so that up is positive
            // and angles grow counter-clockwise, so a pixel straight above the centre gives 90.
            var theta = MathEx.Rad2Deg(Math.Atan2(this.heightDiv2 - y, deltaX));

            for (int i = 0; i < this.segmentStarts.Length; i++)
            {
                if (MathEx.IsAngleInRange(theta, this.segmentStarts[i], segmentSizeDEG, RangeType.OpenedOpened))
                {
                    // Counts are cumulative over thresholds because the test is strictly greater
                    // than: a pixel of value 12, with thresholds 10 to 13, is counted under 10 and
                    // 11 only.
                    for (int j = this.thresholdMin; j < this.thresholdMax; j++)
                    {
                        int threshIndex = j - this.thresholdMin;
                        if (oFValue > j)
                        {
                            this.thresholdData[threshIndex].oFPixelsCount.IncreaseSegment(i);
                        }
                        if (uFValue > j)
                        {
                            this.thresholdData[threshIndex].uFPixelsCount.IncreaseSegment(i);
                        }
                    }
                    // Stops at the first matching segment, so a pixel is counted in at most one
                    // segment; a pixel that falls in none is ignored.
                    return;
                }
            }            
        }

        private ThresholdData ComputeResults()
        {
            var nrThresholds = this.thresholdMax - this.thresholdMin;
            
            int thresholdIndex = -1;
            for (int i = 0; i < nrThresholds; i++)
            {
                this.thresholdData[i].ComputeResults(this.swapAxes, this.swapXPolarity, this.swapYPolarity);
                // Counts can only fall as the threshold rises, so once one threshold is below the
                // pixel minimum every higher one is too, and the scan stops there.
                if (!this.thresholdData[i].IsUseful())
                {
                    break;
                }

                // Keeps the largest Delta; because the comparison is strict, a tie keeps the lower
                // threshold.
                if (thresholdIndex == -1 || this.thresholdData[thresholdIndex].Delta < this.thresholdData[i].Delta)
                {
                    thresholdIndex = i;
                }
            }

            // Null when even the lowest threshold is not useful or there are no thresholds.
            return thresholdIndex != -1 ? this.thresholdData[thresholdIndex] : null;
        }

        #region Nested type: PixelCountInOctants

        /// <summary>
        /// Eight per-segment pixel counters whose r and s names map to array slots out of numeric
        /// order: r1 and r2 are slots 0 and 4, r3 and r4 are 2 and 6, s1 and s2 are 1 and 5, s3 and
        /// s4 are 3 and 7. Each r pair and each s pair therefore lies 180 degrees apart.
        /// </summary>
        internal class PixelCountInOctants
        {
            private readonly int[] segments;

            public PixelCountInOctants()
            {
                this.segments = new int[8];
            }

            public int r1
            {
                get { return this.segments[0]; }
                set { this.segments[0] = value; }
            }

            public int s1
            {
                get { return this.segments[1]; }
                set { this.segments[1] = value; }
            }

            public int r3
            {
                get { return this.segments[2]; }
                set { this.segments[2] = value; }
            }

            public int s3
            {
                get { return this.segments[3]; }
                set { this.segments[3] = value; }
            }

            public int r2
            {
                get { return this.segments[4]; }
                set { this.segments[4] = value; }
            }

            public int s2
            {
                get { return this.segments[5]; }
                set { this.segments[5] = value; }
            }

            public int r4
            {
                get { return this.segments[6]; }
                set { this.segments[6] = value; }
            }

            public int s4
            {
                get { return this.segments[7]; }
                set { this.segments[7] = value; }
            }

            public void IncreaseSegment(int iSegment)
            {
                // Indexes outside 0 to 7 are ignored instead of throwing.
                if (iSegment < 0 || iSegment >= 8)
                    return;
                this.segments[iSegment]++;
            }

            public int GetTotal()
            {
                return this.r1 + this.r2 + this.r3 + this.r4 + this.s1 + this.s2 + this.s3 + this.s4;
            }
        };

        #endregion

        #region Nested type: ThresholdData

        /// <summary>
        /// Per-threshold counts for both images plus the measures derived from them; the derived
        /// properties stay zero until ComputeResults is called.
        /// </summary>
        public class ThresholdData
        {
            #region Percentages... to use greater precision than the fractions
            //In [%]
            public double POF { get; private set; }

            public double PUF { get; private set; }

            public double PR12OF { get; private set; }

            public double PR12UF { get; private set; }

            public double PR34OF { get; private set; }

            public double PR34UF { get; private set; }

            public double PS12OF { get; private set; }

            public double PS12UF { get; private set; }

            public double PS34OF { get; private set; }

            public double PS34UF { get; private set; }
            #endregion

            #region Delta values

            public double DeltaS12 { get; private set; }

            public double DeltaS34 { get; private set; }

            public double DeltaR12 { get; private set; }

            public double DeltaR34 { get; private set; }

            #endregion

            public double Ax { get; private set; }

            public double Ay { get; private set; }

            public double R { get; private set; }

            /// <summary>
            /// Normalized residual deltas, (abs Ax + abs Ay + 10 * abs R) / 3
            /// </summary>
            public double Delta { get; private set; }

            public byte Threshold { get; private set; }

            internal PixelCountInOctants oFPixelsCount = new PixelCountInOctants();
            internal PixelCountInOctants uFPixelsCount = new PixelCountInOctants();

            public ThresholdData(byte threshold)
            {
                this.Threshold = threshold;
            }

            public void ComputeResults(bool swapAxes, bool swapXPolarity, bool swapYPolarity)
            {
                // POF and PUF hold raw pixel totals, and the other P values below are percentages
                // of them: r1 + r2 = 50 out of 200 OF pixels gives PR12OF = 25.
                this.POF = this.oFPixelsCount.GetTotal();
                this.PUF = this.uFPixelsCount.GetTotal();
                this.PR12OF = (this.oFPixelsCount.r1 + this.oFPixelsCount.r2)/this.POF*100;
                this.PR12UF = (this.uFPixelsCount.r1 + this.uFPixelsCount.r2)/this.PUF*100;
                this.PR34OF = (this.oFPixelsCount.r3 + this.oFPixelsCount.r4)/this.POF*100;
                this.PR34UF = (this.uFPixelsCount.r3 + this.uFPixelsCount.r4)/this.PUF*100;
                this.PS12OF = (this.oFPixelsCount.s1 + this.oFPixelsCount.s2)/this.POF*100;
                this.PS12UF = (this.uFPixelsCount.s1 + this.uFPixelsCount.s2)/this.PUF*100;
                this.PS34OF = (this.oFPixelsCount.s3 + this.oFPixelsCount.s4)/this.POF*100;
                this.PS34UF = (this.uFPixelsCount.s3 + this.uFPixelsCount.s4)/this.PUF*100;
                // Each delta is the OF percentage minus the UF percentage for one opposite pair;
                // with PR12UF = 20, the example above gives DeltaR12 = 5.
                this.DeltaR12 = this.PR12OF - this.PR12UF;
                this.DeltaR34 = this.PR34OF - this.PR34UF;
                this.DeltaS12 = this.PS12OF - this.PS12UF;
                this.DeltaS34 = this.PS34OF - this.PS34UF;

                //Swap axes and polarity according to user settings
                if (swapAxes)
                {
                    var temp = this.DeltaR12;
                    this.DeltaR12 = this.DeltaS12;
                    this.DeltaS12 = temp;
                    temp = this.DeltaR34;
                    this.DeltaR34 = this.DeltaS34;
                    this.DeltaS34 = temp;
                }
                // The polarity swaps run after the axis swap, so they act on whichever pair now
                // sits in the R or S slots.
                if (swapXPolarity)
                {
                    var temp = this.DeltaR12;
                    this.DeltaR12 = this.DeltaR34;
                    this.DeltaR34 = temp;
                }
                if (swapYPolarity)
                {
                    var temp = this.DeltaS12;
                    this.DeltaS12 = this.DeltaS34;
                    this.DeltaS34 = temp;
                }
                
                // Ax is non-zero only when the two pairs move in opposite directions: DeltaR12 = 5
                // and DeltaR34 = -3 give Ax = (-3 - 5) / 2 = -4.
                if (this.DeltaR12*this.DeltaR34 < 0) // opposite signs
                {
                    this.Ax = (this.DeltaR34 - this.DeltaR12)/2;
                }
                else
                {
                    this.Ax = 0;
                }

                if (this.DeltaS12*this.DeltaS34 < 0) // opposite signs
                {
                    // Unlike Ax, the 12 term comes first here: DeltaS12 = 2 and DeltaS34 = -4 give
                    // Ay = 3.
                    this.Ay = (this.DeltaS12 - this.DeltaS34)/2;
                }
                else
                {
                    this.Ay = 0;
                }

                // Balance of the OF total against the UF total, in the range -1 to 1: 220 and 180
                // pixels give R = 40 / 400 = 0.1.
                this.R = (this.POF - this.PUF)/(this.POF + this.PUF);

                // R, a fraction, is scaled by 10 before being averaged with the percentage
                // residuals; with Ax = -4, Ay = 0 and R = 0.1 this gives (4 + 0 + 1) / 3 ≈ 1.67.
                this.Delta = (Math.Abs(this.Ax) + Math.Abs(this.Ay) + 10*Math.Abs(this.R))/3;
            }

            public bool IsUseful()
            {
                // Uses the raw counters, so the result does not depend on ComputeResults having
                // run; 150 OF and 40 UF pixels average 95 and fail the check.
                var avgNrOfPixels = (this.oFPixelsCount.GetTotal() +this.uFPixelsCount.GetTotal()) / 2.0;
                return avgNrOfPixels >= 100; //No threshold resulting in less number of pixels than 100
            }
        }

        #endregion
    }
}

/*
 * Picks an intensity threshold for a pair of 8-bit Fourier images, OF and UF, by counting how many
 * pixels brighter than each candidate threshold fall into eight angular sectors around the image
 * centre. GetFourierThreshold builds a helper with one ThresholdData per threshold in [min, max)
 * and feeds every pixel of both images through AddPoint. ComputeResults then turns each set of
 * counts into percentage differences, the asymmetries Ax and Ay, the balance R and a score Delta.
 * Thresholds are scored in rising order until one has too few pixels, and the best-scoring one is
 * returned, or null if none qualifies.
 */
using Fei.Imaging;
using System;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Utilities
{
    /// <summary>
    /// FourierThreshold method with fixed number of spokes in each quadrant.
    /// See OctantLimits class for details of spoke division.
    /// </summary>
    class FourierThresholdHelper
    {
        #region Private Structs & Constants

        /// <summary>
        /// Eight sectors of pi/4 each, centred on multiples of pi/4 as returned by Math.Atan2: r1
        /// at 0, s1 at pi/4, r3 at pi/2, s3 at 3pi/4, r2 at pi, s2 at -3pi/4, r4 at -pi/2 and s4 at
        /// -pi/4. The r sectors therefore lie along the horizontal and vertical axes and the s
        /// sectors along the diagonals, and each 12 or 34 pair is two opposite sectors. r2
        /// straddles the ±pi cut, which is why r2Min is larger than r2Max.
        /// </summary>
        private static class OctantLimits
        {
            public const double r1Min = -1.0*Math.PI / 8.0;
            public const double r1Max = Math.PI / 8.0;
            public const double s1Min = Math.PI / 8.0;
            public const double s1Max = 3.0*Math.PI / 8.0;
            public const double r3Min = 3.0*Math.PI / 8.0;
            public const double r3Max = 5.0 * Math.PI / 8.0;
            public const double s3Min = 5.0 * Math.PI / 8.0;
            public const double s3Max = 7.0*Math.PI / 8.0;
            public const double r2Min =  7.0*Math.PI / 8.0;
            public const double r2Max = -7.0*Math.PI / 8.0;
            public const double s2Min = -7.0*Math.PI / 8.0;
            public const double s2Max = -5.0 * Math.PI / 8.0;
            public const double r4Min = -5.0 * Math.PI / 8.0;
            public const double r4Max = -3.0*Math.PI / 8.0;
            public const double s4Min = -3.0*Math.PI / 8.0;
            public const double s4Max = -1.0*Math.PI / 8.0;
        }

        /// <summary>
        /// Pixel counts per sector for one image at one threshold; GetTotal gives the number of
        /// pixels counted across all eight sectors.
        /// </summary>
        internal struct PixelCountInOctants
        {
            public int r1;
            public int r2;
            public int r3;
            public int r4;
            public int s1;
            public int s2;
            public int s3;
            public int s4;

            public int GetTotal() { return r1 + r2 + r3 + r4 + s1 + s2 + s3 + s4; }
        }
        /// <summary>
        /// Counts and derived figures for one candidate threshold. AddPoint fills the two count
        /// fields, and every property except Threshold stays zero until ComputeResults runs.
        /// </summary>
        public struct ThresholdData
        {
            internal PixelCountInOctants oFPixelsCount;
            internal PixelCountInOctants uFPixelsCount;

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
            public double DeltaS12 { get; private set; }
            public double DeltaS34 { get; private set; }
            public double DeltaR12 { get; private set; }
            public double DeltaR34 { get; private set; }
            public double Ax { get; private set; }
            public double Ay { get; private set; }
            public double R { get; private set; }
            public double Delta { get; private set; }
            public byte Threshold { get; private set; }

            /// <summary>
            /// Chaining to this() zeroes every field and auto-property backing field, so the struct
            /// is fully assigned before Threshold is set.
            /// </summary>
            public ThresholdData(byte threshold) : this()
            {
                Threshold = threshold;
            }

            public void ComputeResults(bool swapAxes, bool swapXPolarity, bool swapYPolarity)
            {
                POF = oFPixelsCount.GetTotal();
                PUF = uFPixelsCount.GetTotal();

                // Each percentage is the share of that image's counted pixels lying in an
                // opposite-sector pair. If an image's total is zero, the division is 0/0 in double
                // and yields NaN rather than throwing.
                PR12OF = ((double)(oFPixelsCount.r1 + oFPixelsCount.r2) / POF) *100.0;
                PR12UF = ((double)(uFPixelsCount.r1 + uFPixelsCount.r2) / PUF) *100.0;
                PR34OF = ((double)(oFPixelsCount.r3 + oFPixelsCount.r4) / POF) *100.0;
                PR34UF = ((double)(uFPixelsCount.r3 + uFPixelsCount.r4) / PUF) *100.0;

                PS12OF = ((double)(oFPixelsCount.s1 + oFPixelsCount.s2) / POF) *100.0;
                PS12UF = ((double)(uFPixelsCount.s1 + uFPixelsCount.s2) / PUF) *100.0;
                PS34OF = ((double)(oFPixelsCount.s3 + oFPixelsCount.s4) / POF) *100.0;
                PS34UF = ((double)(uFPixelsCount.s3 + uFPixelsCount.s4) / PUF) *100.0;

                // Deltas are percentage points, OF minus UF. Example: OF with r1+r2=200 and
                // r3+r4=100 out of 500 gives 40 and 20; UF with 100 and 200 out of 500 gives 20
                // and 40; so DeltaR12=20 and DeltaR34=-20.
                DeltaR12 = PR12OF - PR12UF;
                DeltaR34 = PR34OF - PR34UF;
                DeltaS12 = PS12OF - PS12UF;
                DeltaS34 = PS34OF - PS34UF;

                // The axis swap runs first, so the polarity swaps below act on values that may
                // have come from the other axis.
                if (swapAxes == true)
                {
                    double tmpBackup;
                    tmpBackup = this.DeltaR12;
                    this.DeltaR12 = this.DeltaS12;
                    this.DeltaS12 = tmpBackup;

                    tmpBackup = this.DeltaR34;
                    this.DeltaR34 = this.DeltaS34;
                    this.DeltaS34 = tmpBackup;
                }

                // Exchanging the two R deltas leaves their product unchanged and only flips the
                // sign of Ax; the Y swap below does the same for Ay.
                if (swapXPolarity == true)
                {
                    double tmpBackup;
                    tmpBackup = this.DeltaR12;
                    this.DeltaR12 = this.DeltaR34;
                    this.DeltaR34 = tmpBackup;
                }

                if (swapYPolarity == true)
                {
                    double tmpBackup;
                    tmpBackup = this.DeltaS12;
                    this.DeltaS12 = this.DeltaS34;
                    this.DeltaS34 = tmpBackup;
                }

                // Ax is nonzero only when the two opposite pairs moved in opposite directions.
                // Continuing the example, 20 * -20 < 0, so Ax = (-20 - 20) / 2 = -20. A zero or
                // NaN product takes the else branch and gives 0.
                if ((DeltaR12 * DeltaR34) < 0)
                    Ax = (DeltaR34 - DeltaR12) / 2;
                else
                    Ax = 0;

                if ((DeltaS12 * DeltaS34) < 0)
                    Ay = (DeltaS12 - DeltaS34) / 2; 
                else
                    Ay = 0;

                // R lies in [-1, 1] and is 0 when both images count the same number of pixels;
                // totals of 550 and 450 give 0.1.
                R = (POF - PUF) / (POF + PUF);
                // R is weighted by 10 against the percentage-point asymmetries. In the example,
                // Ax=-20, Ay=0 and R=0 give Delta = 20/3 ≈ 6.67.
                Delta = (Math.Abs(Ax) + Math.Abs(Ay) + 10.0 * Math.Abs(R)) / 3d;
            }

            /// <summary>
            /// Requires the two images to average at least 100 counted pixels; totals of 120 and 70
            /// average 95 and fail.
            /// </summary>
            public bool IsUseful()
            {
                double averagePixelCount = (this.oFPixelsCount.GetTotal() + this.uFPixelsCount.GetTotal()) / 2.0;
                return averagePixelCount >= 100;
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Candidate thresholds run from thresholdMin to thresholdMax - 1, and thresholdData[i]
        /// belongs to threshold thresholdMin + i.
        /// </summary>
        private byte thresholdMin;
        private byte thresholdMax;
        /// <summary>
        /// Image centre, used as the origin for pixel angles; for an even width such as 1024 the
        /// centre column is x = 512.
        /// </summary>
        private double widthDiv2;
        private double heightDiv2;
        private ThresholdData[] thresholdData;

        private bool swapAxes;
        private bool swapXPolarity;
        private bool swapYPolarity;

        #endregion

        #region Private Constructor

        /// <summary>
        /// If thresholdMax equals thresholdMin the array is empty and ComputeResults returns null.
        /// If it is smaller, the negative length makes the array allocation throw
        /// OverflowException.
        /// </summary>
        private FourierThresholdHelper(int width, int height, byte thresholdMin, byte thresholdMax, bool swapAxes, bool swapXPolarity, bool swapYPolarity)
        {
            widthDiv2 = width / 2.0;
            heightDiv2 = height / 2.0;
            this.thresholdMin = thresholdMin;
            this.thresholdMax = thresholdMax;
            int thresholdsCount = thresholdMax - thresholdMin;
            thresholdData = new ThresholdData[thresholdsCount];
            for (int i= 0; i < thresholdsCount; i++)
            {
                thresholdData[i] = new ThresholdData((byte)(i + thresholdMin));
            }
            this.swapAxes = swapAxes;
            this.swapXPolarity = swapXPolarity;
            this.swapYPolarity = swapYPolarity;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Finds the appropriate threshold for stigmation. Returns null if no threshold possible.
        /// </summary>
        public static ThresholdData? GetFourierThreshold(byte minimumIntensity, byte maximumIntensity, bool swapAxes, bool swapXPolarity, bool swapYPolarity, RawImage fourierImageOF, RawImage fourierImageUF)
        {
            // Width and height come from the OF image only, so the UF image must have at least the
            // same size and layout.
            int width = fourierImageOF.Descriptor.Width;
            int height = fourierImageOF.Descriptor.Height;
            FourierThresholdHelper thresholdHelper = new FourierThresholdHelper(width, height, minimumIntensity, maximumIntensity, swapAxes, swapXPolarity, swapYPolarity);
            // The raw pointers below come from these accessors and are used only inside their
            // scope; the result is computed before both accessors are disposed.
            using (RawImage.ReadAccessor<byte> fourierOFRawBytes = fourierImageOF.GetReadAccess<byte>())
            using (RawImage.ReadAccessor<byte> fourierUFRawBytes = fourierImageUF.GetReadAccess<byte>())
            unsafe
            {
                byte* pixelOFPtr = (byte*)fourierOFRawBytes.Ptr(0);
                byte* pixelUFPtr = (byte*)fourierUFRawBytes.Ptr(0);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        thresholdHelper.AddPoint(x, y, pixelOFPtr[x], pixelUFPtr[x]);
                    }
                    // Rows are stepped by exactly width bytes, so both buffers are read as one
                    // byte per pixel with no row padding.
                    pixelOFPtr += width;
                    pixelUFPtr += width;
                }
                return thresholdHelper.ComputeResults();
            }
        }

        #endregion

        #region Private methods
        private void AddPoint(int x, int y, byte oFValue, byte uFValue)
        {
            // Coordinates are taken relative to the centre with y pointing up, so Atan2 measures
            // angles counterclockwise from the positive x axis, in the range -pi to pi. The centre
            // pixel gives Atan2(0, 0) = 0 and lands in r1.
            double rX = x - widthDiv2;
            double rY = (heightDiv2 - y);
            double rAngle = Math.Atan2(rY, rX);
            // The most often case is in the middle. This way we will take longer, but quadrant determination will be easier.
            if (rAngle > OctantLimits.r1Min && rAngle < OctantLimits.r1Max)
            {
                // A pixel is counted for every candidate threshold it strictly exceeds, so counts
                // never rise as the threshold rises. The work per pixel grows with thresholdMax -
                // thresholdMin.
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i)++this.thresholdData[thresholdIndex].oFPixelsCount.r1;
                    if (uFValue > i)++this.thresholdData[thresholdIndex].uFPixelsCount.r1;
                }
                return;
            }
            // Every sector test uses strict comparisons, so an angle exactly equal to a limit
            // matches no branch and the pixel is counted in no sector.
            if (rAngle > OctantLimits.s1Min && rAngle < OctantLimits.s1Max)
            {
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i) ++this.thresholdData[thresholdIndex].oFPixelsCount.s1;
                    if (uFValue > i) ++this.thresholdData[thresholdIndex].uFPixelsCount.s1;
                }
                return;
            }
            if (rAngle > OctantLimits.r3Min && rAngle < OctantLimits.r3Max)
            {
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i) ++this.thresholdData[thresholdIndex].oFPixelsCount.r3;
                    if (uFValue > i) ++this.thresholdData[thresholdIndex].uFPixelsCount.r3;
                }
                return;
            }
            if (rAngle > OctantLimits.s3Min && rAngle < OctantLimits.s3Max)
            {
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i) ++this.thresholdData[thresholdIndex].oFPixelsCount.s3;
                    if (uFValue > i) ++this.thresholdData[thresholdIndex].uFPixelsCount.s3;
                }
                return;
            }
            // r2 wraps across ±pi, so it is tested with OR: above 7pi/8 (s3Max, equal to r2Min) or
            // below -7pi/8.
            if (rAngle > OctantLimits.s3Max || rAngle < OctantLimits.r2Max)
            {
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i) ++this.thresholdData[thresholdIndex].oFPixelsCount.r2;
                    if (uFValue > i) ++this.thresholdData[thresholdIndex].uFPixelsCount.r2;
                }
                return;
            }
            if (rAngle > OctantLimits.s2Min && rAngle < OctantLimits.s2Max)
            {
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i) ++this.thresholdData[thresholdIndex].oFPixelsCount.s2;
                    if (uFValue > i) ++this.thresholdData[thresholdIndex].uFPixelsCount.s2;
                }
                return;
            }
            if (rAngle > OctantLimits.r4Min && rAngle < OctantLimits.r4Max)
            {
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i) ++this.thresholdData[thresholdIndex].oFPixelsCount.r4;
                    if (uFValue > i) ++this.thresholdData[thresholdIndex].uFPixelsCount.r4;
                }
                return;
            }
            if (rAngle > OctantLimits.s4Min && rAngle < OctantLimits.s4Max)
            {
                for (int i = this.thresholdMin; i < this.thresholdMax; i++)
                {
                    var thresholdIndex = i - this.thresholdMin;
                    if (oFValue > i) ++this.thresholdData[thresholdIndex].oFPixelsCount.s4;
                    if (uFValue > i) ++this.thresholdData[thresholdIndex].uFPixelsCount.s4;
                }
                return;
            }
        }
        
        private ThresholdData? ComputeResults()
        {
            // Thresholds are scored from the lowest upward. Counts never rise with the threshold,
            // so once one threshold is not useful, no later threshold can be either, and the loop
            // stops there.
            int validThresholdDataCount = this.thresholdMax - this.thresholdMin;
            // validThresholdDataCount means count of possible iterations of pixel values
            int bestResultIndex = -1;
            for (int i = 0; i < validThresholdDataCount; i++)
            {
                this.thresholdData[i].ComputeResults(this.swapAxes, this.swapXPolarity, this.swapYPolarity);
                if (this.thresholdData[i].IsUseful() == false)
                    break;
                // The strict < keeps the earliest threshold when two have the same Delta.
                if (bestResultIndex == -1 || this.thresholdData[bestResultIndex].Delta < this.thresholdData[i].Delta)
                {
                    bestResultIndex = i;
                }
            }
            // Null when the range is empty or the lowest threshold is already not useful;
            // otherwise a copy of the winning struct is returned.
            if (bestResultIndex != -1)
                return this.thresholdData[bestResultIndex];
            return null;
        }

        #endregion
    }
}

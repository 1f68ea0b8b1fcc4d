/*
 * Finds a bright spot in an 8-bit image and measures it. GetSpotCharacteristics can first binarize
 * a clone of the image with IsoDataThreshold. It sums columns and rows, puts the centre at the
 * column and row with the largest sum, and picks a threshold. It then counts above-threshold
 * pixels along the centre row and column to get width, height and where the centre lies in each
 * run. SpotCharacteristics holds the results, and IndicateWrongImage flags degenerate ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope_AutoSliceAndView.Utilities
{
    internal class SpotCharacteristicsEstimator
    {
        public class SpotCharacteristics
        {
            private readonly int imageSizeX;
            private readonly int imageSizeY;
            
            public DoublePair Center { get; set; }
            public DoublePair Size { get; set; }
            public DoublePair CenterPositionInWholeSpot { get; set; }

            public SpotCharacteristics(int imageSizeX, int imageSizeY)
            {
                this.imageSizeX = imageSizeX;
                this.imageSizeY = imageSizeY;
            }

            /// <summary>
            /// A result counts as wrong when the centre is at (0,0), when either size is zero, or
            /// when the spot spans the whole image in both directions.
            /// </summary>
            public bool IndicateWrongImage()
            {
                return (Utils.DoublesAreCloseEnough(Center.X, 0.0) && Utils.DoublesAreCloseEnough(Center.Y, 0.0)) ||
                       Utils.DoublesAreCloseEnough(Size.X, 0.0) || Utils.DoublesAreCloseEnough(Size.Y, 0.0) ||
                       (Utils.DoublesAreCloseEnough(Size.X, imageSizeX) && Utils.DoublesAreCloseEnough(Size.Y, imageSizeY));
            }
        }
        /// <summary>
        /// When true, the image is binarized to 0 or 255 before measuring, and the size scan uses
        /// the fixed threshold 128.
        /// </summary>
        private readonly bool thresholdBeforeEstimating;

        public SpotCharacteristicsEstimator(bool thresholdBeforeEstimating)
        {
            this.thresholdBeforeEstimating = thresholdBeforeEstimating;
        }
        
        /// <summary>
        /// All indexing is y * sizeX + x on a byte pointer, so img must be 8-bit with rows stored
        /// back to back. thresholdedImage is assigned only when thresholdBeforeEstimating is true.
        /// </summary>
        public unsafe SpotCharacteristics GetSpotCharacteristics(RawImage img, ref RawImage thresholdedImage)
        {
            long sizeX = img.Descriptor.Width;
            long sizeY = img.Descriptor.Height;
            SpotCharacteristics scRet = new SpotCharacteristics((int) sizeX, (int) sizeY);
            double[] sumColumns = new double[sizeX];
            double[] sumRows = new double[sizeY];
            double meanValue = 0.0;

            for (long x = 0; x < sizeX; ++x)
                sumColumns[x] = 0.0;

            for (long y = 0; y < sizeY; ++y)
                sumRows[y] = 0.0;
            // The clone leaves the caller's image unchanged. The binarized copy is returned
            // through thresholdedImage and measured in place of img.
            if (thresholdBeforeEstimating)
            {
                thresholdedImage = img.Clone(RawImage.Access.Full);
                img = thresholdedImage;
            }

            using (RawImage.WriteAccessor<byte> nodes = img.GetWriteAccess<byte>())
            {
                if (thresholdBeforeEstimating)
                {
                    byte* tempData = (byte*) nodes.Ptr().ToPointer();
                    // One threshold covers the whole image, seeded at 128. Pixels at or above it
                    // become 255 and the rest become 0.
                    byte imageThreshold = IsoDataThreshold(tempData, (uint) (sizeX * sizeY), 128);
                    for (long y = 0; y < sizeY; ++y)
                    {
                        for (long x = 0; x < sizeX; ++x)
                        {
                            if (tempData[x] >= imageThreshold)
                                tempData[x] = 255;
                            else
                                tempData[x] = 0;
                        }
                        tempData += sizeX;
                    }
                }
                
                byte* data = (byte*) nodes.Ptr().ToPointer();

                for (long y = 0; y < sizeY; ++y)
                {
                    for (long x = 0; x < sizeX; ++x)
                    {
                        sumColumns[x] += data[x];
                        sumRows[y] += data[x];
                        meanValue += data[x];
                    }
                    data += sizeX;
                }
                // meanValue becomes the average pixel value, which is later rounded to seed the
                // per-line thresholds.
                meanValue /= sizeX * sizeY;

                double sumCenter = 0.0;
                List<int> centers = new List<int>();

                // Every column whose sum matches the running maximum within tolerance is kept, and
                // a strictly larger sum restarts the list. The centre is the mean index of the
                // ties: columns 10, 11 and 12 give 11. Sums are never negative, so column 0 always
                // enters and an all-zero image gives the middle index.
                for (int x = 0; x < sizeX; ++x)
                {
                    if (sumColumns[x] > sumCenter || Utils.DoublesAreCloseEnough(sumColumns[x], sumCenter))
                    {
                        if (sumColumns[x] > sumCenter)
                        {
                            centers.Clear();
                            sumCenter = sumColumns[x];
                        }
                        centers.Add(x);
                    }
                }
                double centerX = centers.Average();
                centers.Clear();
                sumCenter = 0.0;

                for (int y = 0; y < sizeY; ++y)
                {
                    if (sumRows[y] > sumCenter || Utils.DoublesAreCloseEnough(sumRows[y], sumCenter))
                    {
                        if (sumRows[y] > sumCenter)
                        {
                            centers.Clear();
                            sumCenter = sumRows[y];
                        }
                        centers.Add(y);
                    }
                }
                double centerY = centers.Average();
                // Rounded to the nearest pixel for indexing, so 10.5 becomes 11. Center keeps the
                // unrounded values.
                int cx = (int)(centerX + 0.5);
                int cy = (int)(centerY + 0.5);
                scRet.Center = new DoublePair(centerX, centerY);

                data = (byte*)nodes.Ptr().ToPointer();

                double threshold;

                if (thresholdBeforeEstimating)
                    threshold = 128;
                else
                {
                    // Separate thresholds are computed for the centre row and the centre column,
                    // both seeded with the rounded mean. The higher one is used, so the stricter
                    // line decides the run length.
                    byte thresh1 = IsoDataThreshold(data + cy * sizeX, (uint) sizeX,
                        (byte) (meanValue + 0.5));
                    // Column pixels lie sizeX apart in memory, so they are copied into a
                    // contiguous array and pinned with fixed.
                    byte[] centerColumn = new byte[sizeY];
                    for (long y = 0; y < sizeY; ++y)
                    {
                        centerColumn[y] = data[y * sizeX + cx];
                    }

                    byte thresh2;
                    fixed (byte* datap = centerColumn)
                    {
                        thresh2 = IsoDataThreshold(datap, (uint) sizeY, (byte) (meanValue + 0.5));
                    }

                    threshold = Math.Max(thresh1, thresh2);
                }
                // Each scan stops at the first pixel below the threshold or at the image edge.
                // Only the unbroken run through the centre is counted, and pixels beyond a gap are
                // ignored.
                long xSize = 0;
                long xCenterPosition = 0;
                long posX = cx;
                long ySize = 0;
                long yCenterPosition = 0;

                // The first loop counts the centre pixel and the pixels to its right; the second
                // adds the pixels to its left. xSize ends as the full width and xCenterPosition
                // as the count left of the centre.
                while (posX < sizeX && data[cy * sizeX + posX] >= threshold)
                {
                    xSize++;
                    posX = posX + 1;
                }
                posX = cx - 1;

                while (posX >= 0 && data[cy * sizeX + posX] >= threshold)
                {
                    xSize++;
                    xCenterPosition++;
                    posX = posX - 1;
                }

                long posY = cy;
                // The vertical scan mirrors the horizontal one: ySize is the full height and
                // yCenterPosition is the count above the centre.
                while (posY < sizeY && data[posY * sizeX + cx] >= threshold)
                {
                    ySize++;
                    posY = posY + 1;
                }
                posY = cy - 1;

                while (posY >= 0 && data[posY * sizeX + cx] >= threshold)
                {
                    ySize++;
                    yCenterPosition++;
                    posY = posY - 1;
                }

                scRet.Size = new DoublePair(xSize, ySize);
                // This gives the centre's relative position in the run; for example, 5 pixels left
                // of the centre in a width of 11 gives 0.4545. If the centre pixel is below
                // threshold, xSize or ySize is 0 and the result is NaN or infinite.
                scRet.CenterPositionInWholeSpot = new DoublePair((double) xCenterPosition/xSize, (double) yCenterPosition/ySize);
            }
            return scRet;
        }

        /// <summary>
        /// Values at or below the current threshold form one class and the rest form the other. The
        /// threshold moves to the rounded midpoint of the two class means. This repeats until the
        /// threshold stops changing, returns to its value from two rounds earlier, or dataLen
        /// rounds have run. For {10, 10, 200, 200} seeded at 128, the means 10 and 200 give 105,
        /// and the next round repeats 105 and stops.
        /// </summary>
        internal static unsafe byte IsoDataThreshold(byte* data, uint dataLen, byte initThreshold)
        {
            byte prevPrevThr;
            byte prevThr = initThreshold;
            byte curThr = initThreshold;
            int cycles = 0;
            do
            {
                cycles++;
                prevPrevThr = prevThr;
                prevThr = curThr;
                double sum1 = 0.0;
                int number1 = 0;
                double sum2 = 0.0;
                int number2 = 0;
                for (uint i = 0; i < dataLen; ++i)
                {
                    if (data[i] <= prevThr)
                    {
                        number1++;
                        sum1 += data[i];
                    }
                    else
                    {
                        number2++;
                        sum2 += data[i];
                    }
                }
                // If one class is empty, r is 1 and that class adds 0, so the new threshold is
                // simply the other class's mean.
                double r = 0;
                if (number1 != 0)
                {
                    sum1 /= number1;
                    r += 1.0;
                }
                if (number2 != 0)
                {
                    sum2 /= number2;
                    r += 1.0;
                }
                curThr = (byte)((sum1 + sum2) / r + 0.5);
            } while ((curThr != prevThr) && ((curThr != prevPrevThr)) && cycles < dataLen);

            // Using all dataLen rounds is logged as a warning. Inputs of up to 1024 values are
            // dumped in full, and larger ones are reported only by count.
            if (cycles == dataLen)
            {
                if (dataLen <= 1024)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < dataLen; ++i)
                    {
                        if (i != 0)
                            sb.Append(", ");

                        sb.Append(data[i]);
                    }

                    Logger.Log(Severity.Warning, "IsoDataThreshold cycling detected! Data were: {0}", sb);
                }
                else
                    Logger.Log(Severity.Warning, "IsoDataThreshold cycling detected! Data too large to dump ({0} elements)", dataLen);
            }
            // Returns prevThr, the last threshold tested, not the newly computed curThr.
            return prevThr;
        }
    }
}

/*
 * Finds the center and extent of a bright spot in an 8-bit image from row and column intensity
 * sums. GetSpotCharacteristics can first binarize a copy of the image with an ISODATA threshold.
 * It then takes the column and row with the largest sums as the center, picks an intensity
 * threshold, and walks outward along the center row and column while pixels stay at or above it.
 * The results go into a SpotCharacteristics, whose IndicateWrongImage flags results that do not
 * look like a spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fei.Imaging;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Infrastructure.Structures;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_VolumeScope.Utilities
{
    class SpotCharacteristicsEstimator
    {
        public class SpotCharacteristics
        {
            private int imageSizeX;
            private int imageSizeY;

            public DoublePair Center { get; set; }
            public DoublePair Size { get; set; }
            public DoublePair CenterPositionInWholeSpot { get; set; }

            /// <summary>
            /// The image size is kept so IndicateWrongImage can recognise a spot as wide and as
            /// tall as the whole image.
            /// </summary>
            public SpotCharacteristics(int imageSizeX, int imageSizeY)
            {
                this.imageSizeX = imageSizeX;
                this.imageSizeY = imageSizeY;
            }

            public bool IndicateWrongImage()
            {
                // Returns true when the center is at (0, 0), when either size is zero, or when the
                // spot spans the full image in both directions. Each comparison uses
                // DoublesAreCloseEnough.
                if ((Utils.DoublesAreCloseEnough(Center.X, 0.0)
                    && Utils.DoublesAreCloseEnough(Center.Y, 0.0))
                    || (Utils.DoublesAreCloseEnough(Size.X, 0.0)
                    || Utils.DoublesAreCloseEnough(Size.Y, 0.0)
                    || (Utils.DoublesAreCloseEnough(Size.X, imageSizeX) && Utils.DoublesAreCloseEnough(Size.Y, imageSizeY))))
                {
                    return true;
                }
                
                return false;
            }
        }

        /// <summary>
        /// This is fixed per estimator. When it is set, estimation runs on a binarized copy and the
        /// walk threshold is 128.
        /// </summary>
        private bool thresholdBeforeEstimating;

        public SpotCharacteristicsEstimator(bool thresholdBeforeEstimating)
        {
            this.thresholdBeforeEstimating = thresholdBeforeEstimating;
        }

        // estimets center and size of spot on image using histogram analysis
        // does not take into account asymmetry of spot
        public unsafe SpotCharacteristics GetSpotCharacteristics(RawImage img, ref RawImage thresholdedImage)
        {
            int sizeX = img.Descriptor.Width;
            int sizeY = img.Descriptor.Height;
            SpotCharacteristics res = new SpotCharacteristics(sizeX, sizeY);

            double[] xHisto = new double[sizeX];
            double[] yHisto = new double[sizeY];
            double mean = 0;

            // reset histos
            for (int x = 0; x < sizeX; x++)
                xHisto[x] = 0;
            for (int y = 0; y < sizeY; y++)
                yHisto[y] = 0;

            if (thresholdBeforeEstimating)
            {
                // The clone is handed back through thresholdedImage and replaces img, so the
                // binarization below never touches the caller's image. Without thresholding,
                // thresholdedImage stays as passed.
                thresholdedImage = img.Clone(RawImage.Access.Write);
                img = thresholdedImage;
            }

            using (var wa = img.GetWriteAccess<Byte>())
            {
                byte* skan;

                // compute means in X and Y directions
                if (thresholdBeforeEstimating)
                {
                    byte* imgPtr = ((byte*)wa.Ptr().ToPointer());
                    // The threshold is computed over all pixels, starting from 128. Pixels below
                    // it become 0 and the rest become 255. Every row is taken as sizeX bytes, so
                    // the image must have one byte per pixel and no row padding.
                    byte thr = this.IsoDataThreshold(imgPtr, (uint)(sizeX * sizeY), 128);

                    // apply threshold
                    for (int y = 0; y < sizeY; y++)
                    {
                        for (int x = 0; x < sizeX; x++)
                        {
                            if (imgPtr[x] < thr)
                                imgPtr[x] = 0;
                            else
                                imgPtr[x] = 255;
                        }
                        imgPtr += sizeX;
                    }
                }

                skan = (byte*)(wa.Ptr().ToPointer());
                for (int y = 0; y < sizeY; y++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        xHisto[x] += skan[x];
                        yHisto[y] += skan[x];
                        mean += skan[x];
                    }
                    skan += sizeX;
                }
                mean /= (sizeX * sizeY);

                // estimate X and Y center
                double max = 0;
                List<int> maxIndices = new List<int>();
                for (int x = 0; x < sizeX; x++)
                {
                    // All columns whose sums tie with the maximum are kept and averaged: sums [10,
                    // 50, 50, 20] give xCenter 1.5, which is rounded to column 2 below. Because
                    // max starts at 0, an all-black image ties every column and yields the middle,
                    // 383.5 for a width of 768.
                    if (xHisto[x] > max || Utils.DoublesAreCloseEnough(xHisto[x], max))
                    {
                        if (xHisto[x] > max)
                        {
                            maxIndices.Clear();
                            max = xHisto[x];
                        }

                        maxIndices.Add(x);
                    }
                }

                double xCenter = maxIndices.Average();

                // now Y
                maxIndices.Clear();
                max = 0;
                for (int y = 0; y < sizeY; y++)
                {
                    if (yHisto[y] > max || Utils.DoublesAreCloseEnough(yHisto[y], max))
                    {
                        if (yHisto[y] > max)
                        {
                            maxIndices.Clear();
                            max = yHisto[y];
                        }

                        maxIndices.Add(y);
                    }
                }

                double yCenter = maxIndices.Average();

                // Rounded half up to the nearest pixel; this picks the row and column the walk
                // follows.
                int centerXint = (int)(xCenter + 0.5);
                int centerYint = (int)(yCenter + 0.5);

                res.Center = new DoublePair(xCenter, yCenter);

                skan = (byte*)(wa.Ptr().ToPointer());
                byte minThreshold;
                if (thresholdBeforeEstimating)
                    minThreshold = 128;
                else
                {
                    // make threshold
                    minThreshold = this.IsoDataThreshold(skan + centerYint * sizeX, (uint)sizeX, (byte)(mean + 0.5));
                    byte[] colBytes = new byte[sizeY];
                    for (int y = 0; y < sizeY; y++)
                    {
                        colBytes[y] = skan[y * sizeX + centerXint];
                    }

                    fixed (byte* pcol = colBytes)
                    {
                        byte minThreshold2 = this.IsoDataThreshold(pcol, (uint)sizeY, (byte)(mean + 0.5));
                        minThreshold = Math.Max(minThreshold, minThreshold2);
                    }
                }

                // compute spot size and position of center in spot
                {
                int xSize = 0, ySize = 0, x, y;
                int xCenterPosition = 0, yCenterPosition = 0;

                x = centerXint;

                // Counting goes right from the center, then left from the pixel next to the
                // center, and the left count is also the center's offset inside the run. Example:
                // pixels 3..7 above threshold with center 5 give xSize 5 and xCenterPosition 2.
                while (x < sizeX && skan[centerYint * sizeX + x] >= minThreshold)
                {
                    ++xSize;
                    ++x;
                }

                x = centerXint - 1;
                while (x >= 0 && skan[centerYint * sizeX + x] >= minThreshold)
                {
                    ++xSize;
                    ++xCenterPosition;
                    x--;
                }

                y = centerYint;
                while (y < sizeY && skan[y * sizeX + centerXint] >= minThreshold)
                {
                    ++ySize;
                    y++;
                }

                y = centerYint - 1;
                while (y >= 0 && skan[y * sizeX + centerXint] >= minThreshold)
                {
                    ++ySize;
                    ++yCenterPosition;
                    y--;
                }

                res.Size = new DoublePair(xSize, ySize);
                // The offset is stored as a fraction of the run, 2 / 5 = 0.4 in that example. A
                // zero size gives NaN here, and IndicateWrongImage reports that case through the
                // zero size.
                res.CenterPositionInWholeSpot = new DoublePair((double)xCenterPosition / (double)xSize, (double)yCenterPosition / (double)ySize);
                }
            }

            return res;
        }

        // Iterative method for threshold computation
        // Based on ISODATA method
        // Implementation partially based on http://fiji.sc/javadoc/ij/process/AutoThresholder.html
        private unsafe byte IsoDataThreshold(byte* data, uint dataLen, byte initThreshold)
        {
            // Each pass splits the values at the previous threshold into those at or below it and
            // those above. The new threshold is the rounded average of the nonempty group means.
            // Example: [10, 20, 200, 210] from 128 gives (15 + 205) / 2, rounded to 110, and the
            // next pass gives 110 again.
            byte prevThr = initThreshold;
            byte curThr = initThreshold;
            byte prevprev;

            int i = 0;
            do
            {
                ++i;
                prevprev = prevThr;
                prevThr = curThr;
                double sum1 = 0;
                int n1 = 0;
                double sum2 = 0;
                int n2 = 0;

                for (int x = 0; x < dataLen; x++)
                {
                    if (data[x] <= prevThr)
                    {
                        n1++;
                        sum1 += data[x];
                    }
                    else
                    {
                        n2++;
                        sum2 += data[x];
                    }
                }

                double cnt = 0;
                if (n1 != 0)
                {
                    sum1 /= n1;
                    cnt += 1;
                }
                if (n2 != 0)
                {
                    sum2 /= n2;
                    cnt += 1;
                }

                curThr = (byte)((sum1 + sum2) / cnt + 0.5);
            } while (curThr != prevThr && curThr != prevprev && i < dataLen);

            // The loop stops when the threshold repeats, when it returns to its value from two
            // steps earlier, or after dataLen iterations. Only reaching that cap is logged, and
            // the data are dumped when there are at most 1024 values.
            if (i == dataLen)
            {
                if (dataLen <= 1024)
                {
                    var sb = new System.Text.StringBuilder();
                    for (int x = 0; x < dataLen; x++)
                    {
                        if (x != 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(data[x]);
                    }
                    Logger.Log(Severity.Warning, "IsoDataThreshold cycling detected! Data were: {0}", sb);
                }
                else
                {
                    Logger.Log(Severity.Warning, "IsoDataThreshold cycling detected! Data too large to dump ({0} elements)", dataLen);
                }
            }

            // prevThr is the threshold that produced the last split, and it equals curThr when the
            // loop ended on convergence.
            return prevThr;
        }

    }
}

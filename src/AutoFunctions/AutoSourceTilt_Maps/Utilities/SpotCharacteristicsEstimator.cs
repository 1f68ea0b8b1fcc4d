/*
 * Finds a bright spot in an 8-bit image and reports its center, bounding-box size and the center's
 * relative position in that box. GetSpotCharacteristics binarizes a clone to 0/255 using
 * IsoDataThreshold, sums columns and rows, takes the first and last non-empty ones as extents and
 * picks the middle of the tied maxima as a first center. It then refines one center coordinate
 * along the spot's longer axis. An all-dark result becomes zeros, which IndicateWrongImage reports
 * as suspect.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.Utilities
{
    using System.Collections.Generic;

    using Fei.Imaging;

    using AutoFunctionLibrarySem.Infrastructure.Logging;
    using AutoFunctionLibrarySem.Infrastructure.Structures;
    using AutoFunctionLibrarySem.Infrastructure.Utilities;

    internal partial class SpotCharacteristicsEstimator
    {
        private int minimalSpotThreshold;

        /// <summary>
        /// Result record for one spot. The stored image size is not read by any code here.
        /// </summary>
        public class SpotCharacteristics
        {
            int imageSizeX, imageSizeY;


            public SpotCharacteristics(int imageSizeX, int imageSizeY)
            {
                this.imageSizeX = imageSizeX;
                this.imageSizeY = imageSizeY;
            }

            public DoublePair Center { get; set; }
            public DoublePair Size { get; set; }
            public DoublePair CenterPositionInWholeSpot { get; set; }

            /// <summary>
            /// Spot with zero size may indicate, that wrong image was taken (completely white image, completely black image, etc.)
            /// </summary>
            public bool IndicateWrongImage()
            {
                // True if the center is (0,0) or either size is zero, within
                // Utils.DoublesAreCloseEnough.
                return (Utils.DoublesAreCloseEnough(Center.X, 0.0) && Utils.DoublesAreCloseEnough(Center.Y, 0.0)) ||
                    Utils.DoublesAreCloseEnough(Size.X, 0.0) || Utils.DoublesAreCloseEnough(Size.Y, 0.0);
            }
        }

        public SpotCharacteristicsEstimator(int minimalSpotThreshold)
        {
            this.minimalSpotThreshold = minimalSpotThreshold;
        }


        /// <summary>
        /// thresholdedImage receives the binarized clone, and img is not modified. Pixels must be
        /// bytes, with rows exactly width bytes apart.
        /// </summary>
        public unsafe SpotCharacteristics GetSpotCharacteristics(RawImage img, ref RawImage thresholdedImage)
        {
            int width = img.Descriptor.Width;
            int height = img.Descriptor.Height;

            SpotCharacteristics spotCharacteristics = new SpotCharacteristics(width, height);

            double[] sumXBins = new double[width];
            double[] sumYBins = new double[height];

            for (int j = 0; j < width; ++j)
            {
                sumXBins[j] = 0.0;
            }

            for (int i = 0; i < height; ++i)
            {
                sumYBins[i] = 0.0;
            }

            // The rest of the method works on the clone through img.
            thresholdedImage = img.Clone(RawImage.Access.ReadWrite);
            img = thresholdedImage;

            using (var imgAccess = img.GetWriteAccess<byte>())
            {
                byte* data = (byte*)imgAccess.Ptr(0);
                byte threshold = IsoDataThreshold(data, (uint)(width * height), 1, 128);
                for (int i = 0; i < height; ++i)
                {
                    for (int j = 0; j < width; ++j)
                    {
                        // data has been moved to the current row, so j indexes within the row.
                        if (data[j] >= threshold)
                        {
                            data[j] = 255;
                        }
                        else
                        {
                            data[j] = 0;
                        }
                    }

                    data += width;
                }

                // Sums use the binarized values, so each lit pixel adds 255.
                byte* dataFix = (byte*)imgAccess.Ptr(0);
                for (int i = 0; i < height; ++i)
                {
                    for (int j = 0; j < width; ++j)
                    {
                        /* for calculation of statistics, use fixed image dataFix, make sure we use the same image all the time */
                        sumXBins[j] += dataFix[j];
                        sumYBins[i] += dataFix[j];
                    }

                    dataFix += width;
                }


                // find central pixel, note: pixel must be column majored
                // in which longer axis is used
                int x1 = width - 1;
                // Scans from the right for the last non-empty column, then from the left for the
                // first. If no column is lit, x1 ends at width and x2 at −1.
                while (x1 >= 0 && sumXBins[x1] == 0)
                {
                    --x1;
                }
                int x2 = x1;
                x1 = 0;
                while (x1 < width && sumXBins[x1] == 0)
                {
                    ++x1;
                }

                int xh = 0;
                if (x1 <= x2)
                {

                    //solves issues with "well shaped" spots - if maximum is on the edge, (which happens even with decent spots)
                    //finds all values, which are equal to maximum, then takes the one in the middle
                    double sumXPom = 0;
                    List<int> xLocalMaximaPositions = new List<int>();
                    for (int i = x1; i <= x2; ++i)
                    {
                        // A bin equal to the running maximum is appended to the ties, and a larger
                        // one restarts them. x1 is non-empty, so the initial 0 is replaced at
                        // once.
                        if (sumXBins[i] > sumXPom || Utils.DoublesAreCloseEnough(sumXBins[i], sumXPom))
                        {
                            if (sumXBins[i] > sumXPom)
                            {
                                xLocalMaximaPositions.Clear();
                                sumXPom = sumXBins[i];
                            }
                            xLocalMaximaPositions.Add(i);
                        }
                    }
                    if (xLocalMaximaPositions.Count > 0)
                    {
                        // Middle of the ties, taking the upper middle on even counts: 3 ties give
                        // index 1, 4 give index 2.
                        xh = xLocalMaximaPositions[xLocalMaximaPositions.Count / 2];
                    }
                }

                int y1 = height - 1;
                while (y1 >= 0 && sumYBins[y1] == 0)
                {
                    --y1;
                }
                int y2 = y1;
                y1 = 0;
                while (y1 < height && sumYBins[y1] == 0)
                {
                    ++y1;
                }
                int yh = 0;

                if (y1 <= y2)
                {
                    double sumYPom = 0;

                    List<int> yLocalMaximaPositions = new List<int>();
                    for (int i = y1; i <= y2; ++i)
                    {
                        if (sumYBins[i] > sumYPom || Utils.DoublesAreCloseEnough(sumYBins[i], sumYPom))
                        {
                            if (sumYBins[i] > sumYPom)
                            {
                                yLocalMaximaPositions.Clear();
                                sumYPom = sumYBins[i];
                            }
                            yLocalMaximaPositions.Add(i);
                        }
                    }
                    if (yLocalMaximaPositions.Count > 0)
                    {
                        yh = yLocalMaximaPositions[yLocalMaximaPositions.Count / 2];
                    }
                }

                // No lit column or row means a blank image: all fields are set to zero.
                if (x1 > x2 || y1 > y2)
                {
                    spotCharacteristics.Center = new DoublePair(0, 0);
                    spotCharacteristics.Size = new DoublePair(0, 0);
                    spotCharacteristics.CenterPositionInWholeSpot = new DoublePair(0, 0);

                    Logger.Log("Spot characteristics:  Center: {0}  Size: {1}", spotCharacteristics.Center, spotCharacteristics.Size);
                    return spotCharacteristics;
                }

                // find axis - what is a proper pixel
                int pixelOnAxis = 128;

                dataFix = (byte*)imgAccess.Ptr(0);
                // On a wider spot, xh stays and yh becomes the middle lit row in column xh.
                // Otherwise yh stays and xh becomes the middle lit column in row yh.
                if ((x2 - x1) > (y2 - y1)) // horizontal is longer
                {
                    List<int> justPixelsAboveThreshold = new List<int>();
                    for (int i = 0; i < height; ++i)
                    {
                        if (dataFix[xh + i * width] > pixelOnAxis)
                        {
                            justPixelsAboveThreshold.Add(i);
                        }
                    }

                    if (justPixelsAboveThreshold.Count > 0)
                    {
                        yh = justPixelsAboveThreshold[justPixelsAboveThreshold.Count / 2];
                    }
                    else
                    {
                        yh = 0;
                    }
                }
                else
                {
                    List<int> justPixelsAboveThreshold = new List<int>();
                    for (int i = 0; i < width; ++i)
                    {
                        if (dataFix[i + yh * width] > pixelOnAxis)
                        {
                            justPixelsAboveThreshold.Add(i);
                        }
                    }

                    if (justPixelsAboveThreshold.Count > 0)
                    {
                        xh = justPixelsAboveThreshold[justPixelsAboveThreshold.Count / 2];
                    }
                    else
                    {
                        xh = 0;
                    }
                }

                spotCharacteristics.Center = new DoublePair(xh, yh);


                // get characteristic of spot
                spotCharacteristics.Size = new DoublePair((x2 - x1) + 1, (y2 - y1) + 1);
                // Size counts pixels inclusively. Relative position uses pixel centers: x1 = 10,
                // x2 = 19, xh = 14 gives (14 − 10 + 0.5) / 10 = 0.45.
                spotCharacteristics.CenterPositionInWholeSpot = new DoublePair(((xh - x1) + 0.5) / ((x2 - x1) + 1), ((yh - y1) + 0.5) / ((y2 - y1) + 1));

            } // access closed

            Logger.Log("Spot characteristics:  Center: {0}  Size: {1}", spotCharacteristics.Center, spotCharacteristics.Size);

            return spotCharacteristics;
        }
    }
}

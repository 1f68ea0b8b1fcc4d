/*
 * Picks the intensity threshold that best contrasts an over-focus and an under-focus 8-bit FFT
 * image. Each pixel is binned by its angle around the image centre into one of eight 45° octants,
 * starting at -22.5° plus the rotation offset. Per image, it is also binned by intensity into one
 * ThresholdedFftCharacteristics entry per threshold from thresholdMin to thresholdMax-1. A suffix
 * sum then makes each entry count every pixel brighter than its threshold. Entries are computed in
 * ascending order until one has too few pixels, and the one with the largest Delta wins.
 */
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using Fei.Common.Quantities;
using Fei.ImageProcessing.RawImageImplementation;
using Fei.Imaging;
using OpenCvSharp;
using System;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Utilities
{
    internal class BestFftThresholdFinder
    {
        private readonly byte thresholdMin;
        private readonly byte thresholdMax;
        private readonly double halfWidth;
        private readonly double halfHeight;

        /// <summary>
        /// Entry i stands for threshold thresholdMin + i. After FillThresholdData, it holds
        /// per-octant counts of pixels with intensity above that threshold and at most
        /// thresholdMax.
        /// </summary>
        private readonly ThresholdedFftCharacteristics[] thresholdData;

        private readonly bool swapAxes;
        private readonly bool swapXPolarity;
        private readonly bool swapYPolarity;

        private readonly double rotationOffsetDeg;

        // These should be used only here, to make it easier
        private double segmentsStartNormalizedRad;
        private const double SegmentSizeDeg = 45d;
        /// <summary>
        /// 45° is π/4 ≈ 0.785 rad; eight segments cover the full circle.
        /// </summary>
        private const double SegmentSizeRad = SegmentSizeDeg * Math.PI / 180d;
        private double[] segmentStarts;

        private BestFftThresholdFinder(int fftImageWidth, int fftImageHeight,
            byte thresholdMin, byte thresholdMax,
            bool swapAxes, bool swapXPolarity, bool swapYPolarity,
            double rotationOffsetDeg)
        {
            this.halfWidth = fftImageWidth / 2d;
            this.halfHeight = fftImageHeight / 2d;
            this.thresholdMin = thresholdMin;
            this.thresholdMax = thresholdMax;
            this.rotationOffsetDeg = rotationOffsetDeg;

            // thresholdMax must exceed thresholdMin. Equal values give no entries, so the result
            // is null; a smaller max gives a negative array size, which throws.
            int thresholdCount = thresholdMax - thresholdMin;
            thresholdData = new ThresholdedFftCharacteristics[thresholdCount];
            for (int i = 0; i < thresholdCount; i++)
            {
                thresholdData[i] = new ThresholdedFftCharacteristics((byte)(i + thresholdMin));
            }

            this.swapAxes = swapAxes;
            this.swapXPolarity = swapXPolarity;
            this.swapYPolarity = swapYPolarity;

            InitializeSegmentsStarts();
        }

        private int GetSegmentIndex(double x, double y)
        {
            // The half-pixel shifts measure from the geometric centre, with y pointing up. With an
            // even size, for example a width of 4 where halfWidth is 2, no pixel lands exactly on
            // the centre. The centre check below can therefore only hit when both dimensions are
            // odd.
            double xNorm = x - halfWidth + 0.5;
            double yNorm = halfHeight - y - 0.5;
            if (xNorm == 0 && yNorm == 0)
            {
                return -1;
            }

            // Atan2 gives (-π, π]; the next step maps it into [0, 2π).
            double angleRad = Math.Atan2(yNorm, xNorm);
            if (angleRad < 0)
            {
                angleRad += 2 * Math.PI;
            }

            // Adding a full turn below the start keeps the difference within [0, 2π), so the index
            // is 0..7. For example, if the start is 337.5°, a pixel straight right (0°) becomes
            // 360°, giving (360-337.5)/45 = 0.5 → segment 0. A pixel straight up gives
            // (450-337.5)/45 = 2.5 → segment 2.
            if (angleRad < segmentsStartNormalizedRad)
            {
                angleRad += 2 * Math.PI;
            }

            int iSegment = (int)((angleRad - segmentsStartNormalizedRad) / (SegmentSizeRad));
            return iSegment;
        }

        public static ThresholdedFftCharacteristics GetCharacteristicsOfBestThreshold(byte minimumIntensity, byte maximumIntensity,
            bool swapAxes, bool swapXPolarity, bool swapYPolarity,
            RawImage fftOverFocus, RawImage fftUnderFocus,
            double rotationOffSetDeg)
        {
            // Size and bit depth come from the over-focus image only; the under-focus image is
            // indexed with the same width and height.
            int width = fftOverFocus.Descriptor.Width;
            int height = fftOverFocus.Descriptor.Height;
            int bits = fftOverFocus.Descriptor.Bits;
            if (bits != 8)
            {
                throw new AflException(
                    string.Format("The method '{0}' cannot work with {1}bit images.", nameof(GetCharacteristicsOfBestThreshold), bits));
            }

            BestFftThresholdFinder thresholdFinder =
                new BestFftThresholdFinder(width, height, minimumIntensity, maximumIntensity, swapAxes, swapXPolarity, swapYPolarity, rotationOffSetDeg);
            int thresholdCount = thresholdFinder.thresholdMax - thresholdFinder.thresholdMin;

            using (Mat<byte> fftOverFocusMat = new Mat<byte>(RawImageConverter.ToMat(fftOverFocus)))
            using (Mat<byte> fftUnderFocusMat = new Mat<byte>(RawImageConverter.ToMat(fftUnderFocus)))
            {
                // Shift the intensities so that the thresholds map to 1..thresholdCount, all other values are zeroed out.
                Cv2.Subtract(fftOverFocusMat, new Scalar(thresholdFinder.thresholdMin), fftOverFocusMat);
                Cv2.Threshold(fftOverFocusMat, fftOverFocusMat, 0, 0, ThresholdTypes.Tozero);
                // Byte subtraction saturates at zero, and this step zeroes values above
                // thresholdCount. For example, with min 100 and max 110, intensity 105 becomes 5,
                // while 100 and 111 both become 0.
                Cv2.Threshold(fftOverFocusMat, fftOverFocusMat, thresholdCount, thresholdCount, ThresholdTypes.TozeroInv);
                Cv2.Subtract(fftUnderFocusMat, new Scalar(thresholdFinder.thresholdMin), fftUnderFocusMat);
                Cv2.Threshold(fftUnderFocusMat, fftUnderFocusMat, 0, 0, ThresholdTypes.Tozero);
                Cv2.Threshold(fftUnderFocusMat, fftUnderFocusMat, thresholdCount, thresholdCount, ThresholdTypes.TozeroInv);
                var ofIndexer = fftOverFocusMat.GetIndexer();
                var ufIndexer = fftUnderFocusMat.GetIndexer();
                FillThresholdData(thresholdFinder, ofIndexer, ufIndexer,
                                  fftOverFocusMat, fftUnderFocusMat, width, height);
            }

            // Returns null when even the lowest threshold has too few pixels.
            return thresholdFinder.GetCharacteristicsOfBestThreshold();
        }

        private void InitializeSegmentsStarts()
        {
            // -22.5 + 45 * {0..7}, shifted by the rotation offset
            segmentStarts = new double[8];
            for (int i = 0; i < 8; i++)
            {
                segmentStarts[i] = (-22.5d + i * SegmentSizeDeg) + rotationOffsetDeg;
            }

            // Only the first start is turned into the normalized radian value that GetSegmentIndex
            // uses; the other octants follow from SegmentSizeRad.
            segmentsStartNormalizedRad = new Angle(segmentStarts[0], AngleUnit.degree)
                                                    .GetNormalizedAngle(validateDomain: false)
                                                    .GetValue(AngleUnit.radian);
        }

        private ThresholdedFftCharacteristics GetCharacteristicsOfBestThreshold()
        {
            int thresholdCount = thresholdMax - thresholdMin;
            int iUseful = -1;
            // Cumulative counts can only fall as the threshold rises, so once an entry is below
            // the usefulness limit, every later one is too, and the loop stops.
            for (int i = 0; i < thresholdCount; i++)
            {
                thresholdData[i].Compute(swapAxes, swapXPolarity, swapYPolarity);
                if (!thresholdData[i].IsUseful())
                {
                    break;
                }

                // The comparison is strict, so on equal Delta the lower threshold is kept.
                if (iUseful == -1 || thresholdData[iUseful].Delta < thresholdData[i].Delta)
                {
                    iUseful = i;
                }
            }

            return iUseful == -1 ? null : thresholdData[iUseful];
        }

        private static void FillThresholdData(BestFftThresholdFinder thresholdFinder,
            MatIndexer<byte> fftOverFocusIndexer, MatIndexer<byte> fftUnderFocusIndexer,
            Mat<byte> fftOverFocusMat, Mat<byte> fftUnderFocusMat,
            int width, int height)
        {
            try
            {
                for (int yi = 0; yi < height; yi++)
                {
                    // These start at MinValue so the log in the catch shows which values had been
                    // read before a failure.
                    int ofValue = int.MinValue;
                    int ufValue = int.MinValue;
                    int iSegment = int.MinValue;

                    for (int xi = 0; xi < width; xi++)
                    {
                        try
                        {
                            iSegment = thresholdFinder.GetSegmentIndex(xi, yi);
                            if (iSegment < 0)
                            {
                                // center pixel, skip that one
                                continue;
                            }

                            ofValue = fftOverFocusIndexer[yi, xi];
                            if (ofValue > 0)
                            {
                                // A shifted value v in 1..thresholdCount goes to entry v-1. For
                                // example, intensity 105 with min 100 goes to entry 4, whose
                                // threshold is 104.
                                thresholdFinder.thresholdData[ofValue - 1].pixelCountsOverFocus.IncrementUnsafe(iSegment);
                            }

                            ufValue = fftUnderFocusIndexer[yi, xi];
                            if (ufValue > 0)
                            {
                                thresholdFinder.thresholdData[ufValue - 1].pixelCountsUnderFocus.IncrementUnsafe(iSegment);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, $"Exception in FillThresholdData indexer loop (x,y)=({xi},{yi}), ofValue={ofValue}, ufValue={ufValue}, iSegment={iSegment}");
                            throw;
                        }
                    }
                }

                // Entry j adds the raw counts of every higher entry i. An entry is only changed
                // once the outer loop passes it, so each source is still raw when it is added. For
                // example, a pixel of 105 with min 100 ends up counted in entries 0..4 (thresholds
                // 100..104).
                for (int i = 1; i < thresholdFinder.thresholdData.Length; i++)
                {
                    for (int j = i - 1; j >= 0; j--)
                    {
                        try
                        {
                            thresholdFinder.thresholdData[j].pixelCountsOverFocus.Add(thresholdFinder.thresholdData[i].pixelCountsOverFocus);
                            thresholdFinder.thresholdData[j].pixelCountsUnderFocus.Add(thresholdFinder.thresholdData[i].pixelCountsUnderFocus);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, $"Exception in FillThresholdData thresholdData loop (i,j) = ({i},{j})");
                            throw;
                        }
                    }
                }
            }
            catch
            {
                // The inner catch has already logged the failing index; this adds the sizes
                // involved and rethrows the same exception to the caller.
                Logger.Log(Severity.Info, $"FillThresholdData used params:\r\n" +
                           $"width={width}, height={height}\r\n" +
                           $"fftOverFocusMat.(colxrow)=({fftOverFocusMat.Cols}x{fftOverFocusMat.Rows})\r\n" +
                           $"fftUnderFocusMat.(colxrow)=({fftUnderFocusMat.Cols}x{fftUnderFocusMat.Rows})\r\n" +
                           $"thresholdFinder.thresholdData.Length={thresholdFinder.thresholdData.Length}"
                           );
                throw;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    /// <summary>
    /// Estimates how big a value change is needed to cancel an image shift, from the value change
    /// per pixel seen so far on each axis.
    /// </summary>
    internal class DoublePairValueChangeSizeFromImageShiftLinearPredictor
    {
        private readonly DoublePair minDoublePairValueChangeStep;
        private readonly double maxErrorInOneDirection;
        private readonly bool allow1PixelShifts;
        private readonly List<double> doublePairValueChangePerOnePixelX = new List<double>();
        private readonly List<double> doublePairValueChangePerOnePixelY = new List<double>();
        /// <summary>
        /// The fallback coefficients double on each use without history, so the steps grow as 1x,
        /// 2x, 4x the minimal step.
        /// </summary>
        private DoublePair defaultReturnCoefficients = new DoublePair(1.0, 1.0);

        /// <param name="minDoublePairValueChangeStep">Minimal application precision of the value - X field value e.g. if there is a 
        /// 0.5 deg step of the value, there will be a [0.5, NaN] double pair used </param>
        /// <param name="maxErrorInOneDirection">How close to X=0 and Y=0 will be it considered to be still aligned </param>
        /// <param name="allow1pXShifts">Are 1p X shifts acceptable or should 2p shifts be required in X? - allowing 1p shifts can
        /// cause more noise so protection shouldn't be weaken if possible.</param>
        public DoublePairValueChangeSizeFromImageShiftLinearPredictor(
            DoublePair minDoublePairValueChangeStep, double maxErrorInOneDirection, bool allow1pXShifts)
        {
            this.minDoublePairValueChangeStep = minDoublePairValueChangeStep;
            this.maxErrorInOneDirection = maxErrorInOneDirection;
            this.allow1PixelShifts = allow1pXShifts;
        }

        /// <summary>
        /// Tries to predict values from history of how the value size grows with pixel shift size for each dimension.
        /// Falls back to multiplying minimal possible change size by a coefficient that gets bigger for each iteration.
        /// </summary>
        /// <param name="currentShift">Current image shift to estimate correct size of value change from</param>
        public DoublePair GetDoublePairChangeSize(DoublePair currentShift)
        {
            var estimatedChangeSize = new DoublePair(0, 0);
            // An axis within maxErrorInOneDirection counts as aligned and gets a change of 0.
            if (Math.Abs(currentShift.X) > maxErrorInOneDirection)
            {
                if (doublePairValueChangePerOnePixelX.Count != 0)
                {
                    var avgValueChangePerOnePixel = doublePairValueChangePerOnePixelX.Average();
                    // Example: 0.1 per pixel on average and a 6 px shift give a change of 0.6.
                    estimatedChangeSize.X = Math.Abs(currentShift.X) * avgValueChangePerOnePixel;
                }
                else
                {
                    estimatedChangeSize.X = minDoublePairValueChangeStep.X * defaultReturnCoefficients.X;
                    defaultReturnCoefficients.X *= 2;
                }
            }
            if (Math.Abs(currentShift.Y) > maxErrorInOneDirection)
            {
                if (doublePairValueChangePerOnePixelY.Count != 0)
                {
                    var avgValueChangePerOnePixel = doublePairValueChangePerOnePixelY.Average();
                    estimatedChangeSize.Y = Math.Abs(currentShift.Y) * avgValueChangePerOnePixel;
                }
                else
                {
                    estimatedChangeSize.Y = minDoublePairValueChangeStep.Y * defaultReturnCoefficients.Y;
                    defaultReturnCoefficients.Y *= 2;
                }
            }
            return estimatedChangeSize;
        }

        public void RememberRealShiftData(DoublePair doublePairChangeUsed, 
            DoublePair lastShift, DoublePair currentShift)
        {
            // Only the magnitudes of the change and the shift difference are stored, so the ratio
            // is always positive and the direction comes from elsewhere.
            var shiftDifference = lastShift - currentShift;
            // A zero change on an axis adds nothing, which avoids storing a ratio of 0.
            if (!Utils.DoublesAreCloseEnough(0, doublePairChangeUsed.X))
            {
                // Without allow1PixelShifts at least 2 px are effectively needed, since shifts
                // under one pixel are noise.
                if ((allow1PixelShifts && Math.Abs(shiftDifference.X) >= 1.0)
                    || Math.Abs(shiftDifference.X) > 1.0)
                {
                    doublePairValueChangePerOnePixelX.Add(
                        Math.Abs(doublePairChangeUsed.X) / Math.Abs(shiftDifference.X));
                }
            }
            if (!Utils.DoublesAreCloseEnough(0, doublePairChangeUsed.Y))
            {
                if ((allow1PixelShifts && Math.Abs(shiftDifference.Y) >= 1.0)
                    || Math.Abs(shiftDifference.Y) > 1.0)
                {
                    doublePairValueChangePerOnePixelY.Add(
                        Math.Abs(doublePairChangeUsed.Y) / Math.Abs(shiftDifference.Y));
                }
            }
        }
    }
}

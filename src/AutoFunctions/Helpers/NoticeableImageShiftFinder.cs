/*
 * Searches for a value step large enough to shift the image noticeably. A reference image is
 * taken, then each pass sets original value plus step, grabs an image and measures its shift
 * against the reference. The step doubles after the first pass until the shift length reaches the
 * threshold or iterations run out. A step reaching the limits is cut to a fraction of the
 * remaining room and ends the search, and a shift growing out of proportion to the step stops it
 * early with the previous step. The value is left at the last one set.
 */
using System;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    internal class NoticeableImageShiftFinder
    {
        private readonly string valueName;
        private readonly int maxIterations;
        private readonly double noticeableImageShiftThreshold;
        private readonly double maxAllowedShift;
        private readonly double allowedShiftRaisingDeviation;
        private readonly double limitsLoweringCoeff;
        private readonly Action<double> setValueFn;
        private readonly Func<bool, AdornedImage> getImageFn;
        private readonly Func<AdornedImage, AdornedImage, DoublePair> getShiftOfImagesFn;
        private readonly Func<double, string> valueFormattingFn;
        private readonly double originalValue;
        private readonly Limits<double> valueLimits;
        /// <summary>
        /// Not readonly: each search doubles and clips it, and the result persists into later
        /// calls.
        /// </summary>
        private double currentValueStep;

        public NoticeableImageShiftFinder(string valueName, int maxIterations, 
            double noticeableImageShiftThreshold, double maxAllowedShift, double allowedShiftRaisingDeviation,
            double limitsLoweringCoeff, Action<double> setValueFn, 
            Func<bool, AdornedImage> getImageFn,
            Func<AdornedImage, AdornedImage, DoublePair> getShiftOfImagesFn,  Func<double, string> valueFormattingFn,
            double originalValue, double currentValueStep, Limits<double> valueLimits)
        {
            this.valueName = valueName;
            this.maxIterations = maxIterations;
            this.noticeableImageShiftThreshold = noticeableImageShiftThreshold; 
            this.maxAllowedShift = maxAllowedShift;
            this.allowedShiftRaisingDeviation = allowedShiftRaisingDeviation;
            this.limitsLoweringCoeff = limitsLoweringCoeff;
            this.setValueFn = setValueFn;
            this.getImageFn = getImageFn;
            this.getShiftOfImagesFn = getShiftOfImagesFn;
            this.valueFormattingFn = valueFormattingFn;
            this.originalValue = originalValue;
            this.currentValueStep = currentValueStep;
            this.valueLimits = valueLimits;
        }

        /// <returns>False if this algorithm shouldn't be used since already aligned</returns>
        public bool FindNoticeableImageShift(out double noticeableValueChange)
        {
            // Every shift is measured against this one reference image, not against the previous
            // pass.
            var originalImage = getImageFn(false);
            Logger.LogObject(originalImage.Image);
            double lastValueStep = 0;
            // Ratio of this step to the previous one; it stays 0 on the first pass, where no
            // previous shift can trigger the range check.
            var changeCoefficient = 0.0;

            var imageShift = new DoublePair();
            var iteration = 0;
            // Post-increment: with maxIterations 3, passes run as iteration 1, 2, 3, and on
            // running out iteration ends at 4, which the already-aligned test relies on.
            while (imageShift.Length() < noticeableImageShiftThreshold && iteration++ < maxIterations)
            {
                // The first pass uses the given step; later passes double it, e.g. 0.5, 1, 2.
                if (iteration != 1)
                {
                    lastValueStep = currentValueStep;
                    currentValueStep *= 2.0;
                    var limitsWarning = false;
                    // Example: original 10, max 12, step doubled to 4 gives 14 ≥ 12, so the step
                    // becomes 2 × limitsLoweringCoeff, 1.8 with 0.9. The min check may shrink it
                    // again.
                    if (originalValue + currentValueStep >= valueLimits.Max)
                    {
                        currentValueStep = (valueLimits.Max - originalValue) * limitsLoweringCoeff;
                        limitsWarning = true;
                    }
                    if (originalValue - currentValueStep <= valueLimits.Min)
                    {
                        currentValueStep = (originalValue - valueLimits.Min) * limitsLoweringCoeff;
                        limitsWarning = true;
                    }
                    if (limitsWarning)
                    {
                        // The loop condition's iteration++ < maxIterations then fails, so this
                        // clipped step is the last one tried.
                        iteration = maxIterations;
                        Logger.Log(Severity.Warning,
                            "It was not possible to use {0} step {1} as using this step would cross {0} limits. " +
                            "Using {2} instead and terminating iterations.",
                            valueName, valueFormattingFn(lastValueStep * 2.0), valueFormattingFn(currentValueStep));
                    }
                    // Normally 2; after clipping smaller, e.g. previous 2 and clipped 1.8 gives
                    // 0.9.
                    changeCoefficient = currentValueStep / lastValueStep;
                }

                setValueFn(originalValue + currentValueStep);
                var imageAfterChange = getImageFn(true);
                Logger.LogObject(imageAfterChange.Image);

                var previousImageShift = imageShift;
                imageShift = getShiftOfImagesFn(originalImage, imageAfterChange);
                Logger.Log("{0} search iteration: {1}, {0} step: {2}, image shift length: {3:F2}px, vector: {4}", 
                    valueName, iteration, valueFormattingFn(currentValueStep), imageShift.Length(), imageShift);

                var lastImageShiftLength = previousImageShift.Length();
                // Proportion is checked only once the previous shift exceeded maxAllowedShift.
                // Example: previous 4px, coefficient 2, deviation 0.25 gives an accepted range of
                // 6px to 10px.
                if (lastImageShiftLength > maxAllowedShift)
                {
                    var expectedImageShift = lastImageShiftLength * changeCoefficient;
                    var expMin = expectedImageShift * (1.0 - allowedShiftRaisingDeviation);
                    var expMax = expectedImageShift * (1.0 + allowedShiftRaisingDeviation);
                    var imageShiftLength = imageShift.Length();
                    bool shiftOutOfExpectedRange = imageShiftLength < expMin || imageShiftLength > expMax;
                    if (shiftOutOfExpectedRange)
                    {
                        Logger.Log(Severity.Warning, "{0} search early stop - shift not within expected range <{1}px, {2}px>",
                            valueName, expMin, expMax);
                        // Reports the last step whose shift was proportional, though setValueFn
                        // was last called with the rejected one.
                        currentValueStep = lastValueStep;
                        break;
                    }
                }
            }
            noticeableValueChange = currentValueStep;
            Logger.Log("{0} search result {0} step: {1}", valueName, valueFormattingFn(noticeableValueChange));
            // Counts as aligned only when passes ran out and the final shift is still under
            // maxAllowedShift. An early break or reaching the threshold leaves iteration at most
            // maxIterations, so true is returned.
            if (iteration > maxIterations && imageShift.Length() < maxAllowedShift)
            {
                // already aligned
                Logger.Log("Already aligned");
                return false;
            }
            return true;
        }
    }
}

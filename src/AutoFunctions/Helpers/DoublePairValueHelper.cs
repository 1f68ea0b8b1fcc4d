using System;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    internal class DoublePairValueHelper
    {
        public delegate void LogFunction(Severity severity, string messageFormat, params object[] args);

        /// <summary>
        /// Mutates change in place so that currentValue + change stays inside the limits scaled by
        /// coefficient.
        /// </summary>
        public static void CorrectDoublePairChangeByLimits(DoublePair currentValue, DoublePair change, Limits<DoublePair> limits, double coefficient)
        {
            var valueAfterChange = currentValue + change;
            // The check uses the unscaled limit, but the clamp uses the scaled one; e.g. max 10,
            // coefficient 0.9, current 8 gives a change of 1.
            if (valueAfterChange.X > limits.Max.X)
                change.X = limits.Max.X * coefficient - currentValue.X;

            if (valueAfterChange.Y > limits.Max.Y)
                change.Y = limits.Max.Y * coefficient - currentValue.Y;

            if (valueAfterChange.X < limits.Min.X)
                change.X = limits.Min.X * coefficient - currentValue.X;

            if (valueAfterChange.Y < limits.Min.Y)
                change.Y = limits.Min.Y * coefficient - currentValue.Y;
        }

        /// <summary>
        /// Sets new value for a double pair, retrying unless it is successfully set. If it is not set successfully,
        /// the change is made smaller by the function repeatPctChange.
        /// </summary>
        /// <param name="valueName">The value name (for logging)</param>
        /// <param name="currentValue">Original value</param>
        /// <param name="change">Change to apply on top of original value</param>
        /// <param name="setFn">What to do to set a new value</param>
        /// <param name="numberOfAttempts">How many attempts should we try at with decreasing change?</param>
        /// <param name="repeatPctChange">How much is the change changed in each iteration</param>
        public static void UpdateCurrentDoublePairValueAndCorrectChangeWhenClipped(string valueName, DoublePair currentValue,
            DoublePair change, Action<DoublePair> setFn, int numberOfAttempts, double repeatPctChange)
        {
            // Every failed attempt multiplies the change by repeatPctChange; e.g. 0.5 halves it
            // each time.
            var valueSuccessfullySet = false;
            var attemptsLeft = numberOfAttempts;
            DoublePair newValue = null;
            // With numberOfAttempts of 0 or less, nothing is tried and the method throws.
            while (!valueSuccessfullySet && attemptsLeft-- > 0)
            {
                try
                {
                    newValue = currentValue + change;
                    setFn(newValue);
                    // currentValue is updated in place only after setFn succeeds, so the caller's
                    // object reflects the value that was applied.
                    currentValue.CopyValueFrom(newValue);
                    valueSuccessfullySet = true;
                    Logger.Log(
                        $"New {valueName} value {currentValue} set,"
                        + $" used {valueName} change was {change}.");
                }
                catch (Exception ex)
                {
                    change *= repeatPctChange;
                    Logger.Log(Severity.Warning,
                        $"Exception occurred while setting new {valueName} value {newValue},"
                        + $" attempted {valueName} change was {change}. "
                        + $"\r\n {ex}");
                }
            }
            if (!valueSuccessfullySet)
            {
                throw new InvalidOperationException(
                    "Impossible to set new " + valueName +
                    " value - probably correct " + valueName + " is outside limits?"
                    );
            }
        }

        /// <summary>
        /// Each axis gets only the sign mapping from positiveImageShiftToChangeDirection, or 0 when
        /// within tolerance; the magnitude comes from elsewhere.
        /// </summary>
        public static DoublePair GetDirectionVectorFromShiftVector(DoublePair currentShift,
            double maxErrorInOneDirection, IDoublePair positiveImageShiftToChangeDirection)
        {
            var directionVector = new DoublePair(0, 0);
            if (currentShift.X > maxErrorInOneDirection)
                directionVector.X = positiveImageShiftToChangeDirection.X;
            else if (currentShift.X < -maxErrorInOneDirection)
                directionVector.X = -positiveImageShiftToChangeDirection.X;
            if (currentShift.Y > maxErrorInOneDirection)
                directionVector.Y = positiveImageShiftToChangeDirection.Y;
            else if (currentShift.Y < -maxErrorInOneDirection)
                directionVector.Y = -positiveImageShiftToChangeDirection.Y;
            return directionVector;
        }
    }
}

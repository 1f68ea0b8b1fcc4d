/*
 * Angle and interval helpers in degrees: conversion between radians and degrees, normalising to
 * [0,360), a signed shortest difference in (-180,180], and membership tests for a numeric interval
 * or for an arc that may cross 0°. IsAngleInRange builds on AngleDiffIn_180plus180, which builds
 * on NormalizeAngleToRange0_360.
 */
using System;
using AutoFunctionLibrarySem.Interfaces.Structures;

namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    public static class MathEx
    {
        private const double RadToDeg = 180 / System.Math.PI;
        private const double DegToRad = System.Math.PI / 180;

        public static bool IsValueInRange(double x, double left, double right, RangeType rangeType = RangeType.ClosedClosed)
        {
            switch (rangeType)
            {
                case RangeType.OpenedOpened:
                    return x > left && x < right;
                case RangeType.OpenedClosed:
                    return x > left && x <= right;
                case RangeType.ClosedOpened:
                    return x >= left && x < right;
                case RangeType.ClosedClosed:
                    return x >= left && x <= right;
                default:
                    // An undefined RangeType value counts as out of range.
                    return false;
            }
        }

        public static double Rad2Deg(double x)
        {
            return x * RadToDeg;
        }

        public static double Deg2Rad(double x)
        {
            return x * DegToRad;
        }

        /// <summary>
        /// Normalizes the angle to X, where 0 ≤ X &lt; 360
        /// </summary>
        public static double NormalizeAngleToRange0_360(double xDeg)
        {
            // C# % keeps the sign of the dividend, so -30 % 360 is -30 and the correction below
            // gives 330.
            double res = xDeg % 360.0;
            if (res < 0.0)
            {
                res = res + 360.0;
            }
            return res;
        }

        /// <summary>
        /// Calculates the difference, while the result is in the interval (-180,180]
        /// The (-180,180] is symmetrical in some sense
        /// </summary>
        public static double AngleDiffIn_180plus180(double xDeg, double yDeg)
        {
            double res = MathEx.NormalizeAngleToRange0_360(xDeg - yDeg);
            // Example: x 10, y 350 gives 20; x 350, y 10 gives -20.
            if (res > 180)
            {
                res = res - 360;
            }
            return res;
        }

        /// <summary>
        /// Indicates, whether the angle X lies between interval specified by endpoints (leftBoundDeg and leftBoundDeg + deltaDeg);
        /// </summary>
        public static bool IsAngleInRange(double xDeg, double leftBoundDeg, double deltaDeg, RangeType rangeType = RangeType.ClosedClosed)
        {
            var diff = MathEx.AngleDiffIn_180plus180(xDeg, leftBoundDeg);
            // Folds the difference back into [0,360) so the arc is measured forward from
            // leftBoundDeg. Example: x 5, left 350, delta 20 gives diff 15, which is inside the
            // range.
            if (diff < 0)
            {
                diff += 360;
            }
            return MathEx.IsValueInRange(diff, 0, deltaDeg, rangeType);
        }
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl.Utilities
{
    using System;


    /// <summary>
    /// static class that provides fourrier transformations of images
    /// </summary>
    public static class FourierHelper
    {
        /// <summary>
        /// Hann window weight, 0 at both ends and 1 in the middle. A sequenceLength of 1 divides by
        /// zero.
        /// </summary>
        private static double Hann(int sampleValue, int sequenceLength) => 0.5 * (1 - Math.Cos(2 * Math.PI * sampleValue / (sequenceLength - 1)));
    }
}

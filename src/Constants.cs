namespace AutoFunctionLibrarySem
{
    /// <summary>
    /// Contains auto functions constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// MPC screen width in pixels.
        /// </summary>
        public const double MpcScreenWidthPx = 1920.0;

        /// <summary>
        /// Minimal HV value for using HV-WD modulator independently on the WD-modulator state.
        /// </summary>
        public const double HvForHvWdModulatorThreshold = 3000.0;
    }
}

namespace AutoFunctionLibrarySem.Interfaces.Settings
{
    /// <summary>
    /// Enumeration defines the wobbling type used by the automatic lens alignment.
    /// </summary>
    public enum AutoLensAlignmentWobblingType
    {
        /// <summary>
        /// Wobbling of the working distance.
        /// </summary>
        WD,

        /// <summary>
        /// Wobbling of the high voltage.
        /// </summary>
        HV,

        /// <summary>
        /// Algorithm is making its own decision, which wobbling to use.
        /// </summary>
        Automatic
    }
}

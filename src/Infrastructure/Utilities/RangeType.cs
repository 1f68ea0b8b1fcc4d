namespace AutoFunctionLibrarySem.Infrastructure.Utilities
{
    /// <summary>
    /// Type of interval.
    /// </summary>
    public enum RangeType
    {
        /// <summary>
        /// ()
        /// </summary>
        OpenedOpened,

        /// <summary>
        /// (]
        /// </summary>
        OpenedClosed,

        /// <summary>
        /// [)
        /// </summary>
        ClosedOpened,

        /// <summary>
        /// []
        /// </summary>
        ClosedClosed,
    }
}

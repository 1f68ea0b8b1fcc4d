namespace AutoFunctionLibrarySem.Infrastructure.Logging
{
    /// <summary>
    /// Log message severity levels.
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// Logging error messages.
        /// </summary>
        Error,

        /// <summary>
        /// Logging warning messages.
        /// </summary>
        Warning,

        /// <summary>
        /// Logging information messages.
        /// </summary>
        Info
    }
}

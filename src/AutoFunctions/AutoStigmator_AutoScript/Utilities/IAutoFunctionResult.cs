namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Utilities
{
    /// <summary>
    /// Only Success marks a usable result. NotReliable and Exception call for another run, and
    /// Aborted means no result was computed.
    /// </summary>
    internal enum AutoFunctionResultReliability
    {
        /// <summary>
        /// Algorithm has finished and completed with success
        /// and defocus can be considered as reliable.
        /// </summary>
        Success,

        /// <summary>
        /// Algorithm has finished and completed with failure
        /// and the reached result should not be considered
        /// as reliable.
        /// Algorithm should be run again.
        /// </summary>
        NotReliable,

        /// <summary>
        /// There was an exception during algorithm processing.
        /// The result should not be considered as reliable.
        /// Algorithm should be run again.
        /// </summary>
        Exception,

        /// <summary>
        /// Algorithm abort has been requested.
        /// The result was not computed and is not reliable at all.
        /// </summary>
        Aborted
    };

    internal interface IAutoFunctionResult
    {
        AutoFunctionResultReliability Reliability { get; }
    }
}

namespace AutoFunctionLibrarySem
{
    /// <summary>
    /// Auto function library attributes available in auto function support library configuration file.
    /// </summary>
    public enum AutoFunctionLibraryAttribute
    {
        /// <summary>
        /// The autofunction as main header
        /// </summary>
        AutoFunction = 0,

        /// <summary>
        /// A name of the auto function
        /// </summary>
        Name = 1,

        /// <summary>
        /// A type of the auto function.
        /// </summary>
        Type = 2,

        /// <summary>
        /// Provider of the auto function
        /// </summary>
        Owner = 3,

        /// <summary>
        /// A creator class of the auto function.
        /// </summary>
        CreatorClass = 4,

        /// <summary>
        /// A description of the auto function
        /// </summary>
        Description = 5,
    };
}

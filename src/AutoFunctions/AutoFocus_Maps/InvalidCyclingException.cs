/*
 * Declares an exception derived from the library's AflException that carries only a message.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps
{
    using global::AutoFunctionLibrarySem.Infrastructure.Logging;
    using global::AutoFunctionLibrarySem.Infrastructure.Structures;
    using global::AutoFunctionLibrarySem.Infrastructure.Utilities;
    using global::AutoFunctionLibrarySem.Interfaces.Settings;
    using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.LocalSettings;
    using AutoFunctionLibrarySem.Interfaces.Structures;
    using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.Utilities;

    public class InvalidCyclingException : Infrastructure.Structures.AflException
    {
        /// <summary>
        /// Passes the message unchanged to the AflException base constructor and adds no other
        /// state.
        /// </summary>
        public InvalidCyclingException(string message) : base(message) { }
    }
}

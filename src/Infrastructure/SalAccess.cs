using Fei.Applications.SAL;
using Fei.Applications.SAL.Alignments;

namespace AutoFunctionLibrarySem.Infrastructure
{
    /// <summary>
    /// Process-wide holder of the microscope and connection, set by the AutoFunctionLibrary
    /// constructor.
    /// </summary>
    internal static class SalAccess
    {
        public static IMicroscope Get { get { lock (microscopeLock) { return microscope; } } }
        /// <summary>
        /// Returns null if the microscope does not implement IMicroscopeAlignments.
        /// </summary>
        public static IAlignments Alignments { get { lock (microscopeLock) { return (microscope as IMicroscopeAlignments)?.Alignments; } } }
        public static IConnection GetConnection { get { lock (microscopeLock) { return microscopeConnection; } } }

        // I'm locking the microscope handling, because if the CSharpWrappers are used across threads, their code doesn't work (results in NaNs and bogus exceptions)
        // despite the fact it works OK when run on single thread.
        private static readonly object microscopeLock = new object();
        private static IMicroscope microscope;
        private static IConnection microscopeConnection;

        /// <summary>
        /// Not locked; assignments from another thread are not synchronized with the locked
        /// getters.
        /// </summary>
        public static void Initialize(IMicroscope micr, IConnection connection)
        {
            microscope = micr;
            microscopeConnection = connection;
        }
    }

}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using AutoFunctionLibrarySem;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using FeiSdkStandIn;

namespace AutoFunctionLibrarySem.Tests
{
    /// <summary>
    /// What the example host does: a simulated microscope from a state file under example/, the library on
    /// it with a fresh data folder, and the log collected.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public TestHost(string stateFile, string dataDir = null)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "afl-tests-" + Guid.NewGuid().ToString("N"));
            Logger.LogChanged += OnLog;
            Microscope = SimulatedMicroscope.Load(Example(stateFile));
            Library = new AutoFunctionLibrary(Microscope, new SimulatedConnection(), DataDir);
        }

        public SimulatedMicroscope Microscope { get; }
        public AutoFunctionLibrary Library { get; }
        public string DataDir { get; }
        public List<LoggerEventArgs> Log { get; } = new List<LoggerEventArgs>();

        /// <summary>The path of a file under the repository's example/ folder.</summary>
        public static string Example(string file)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "example")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "example", file);
        }

        private void OnLog(object sender, LoggerEventArgs e)
        {
            lock (Log) Log.Add(e);
        }

        public void Dispose()
        {
            Logger.LogChanged -= OnLog;
        }
    }
}

/*
 * Event data carrying one progress value, set at construction and read-only afterwards.
 */
using System;

namespace AutoFunctionLibrarySem.Interfaces.Types
{
    public class ProgressEventArgs : EventArgs
    {
        public double Progress { get; }

        public ProgressEventArgs(double progress)
        {
            Progress = progress;
        }
    }
}

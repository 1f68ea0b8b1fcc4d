using System;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;

namespace AutoFunctionLibrarySem.Interfaces
{
    /// <summary>
    /// Interface to Auto function core.
    /// </summary>
    public interface IAutoFunction
    {
        /// <summary>
        /// Runs the auto function.
        /// This method blocks until the algorithm finishes.
        /// </summary>
        /// <param name="displayIndex">Index of the display used as viewer</param>
        /// <returns>Result of the run.</returns>
        AutoFunctionResult Start(int displayIndex);

        /// <summary>
        /// Aborts the running auto function.
        /// </summary>
        void Abort();

        /// <summary>
        /// Gets or sets progress of the algorithm.
        /// </summary>
        double Progress { get; set; }

        /// <summary>
        /// Gets settings.
        /// </summary>
        ISettings Settings { get; }

        /// <summary>
        /// Occurs when progress of algorithm has changed.
        /// </summary>
        event EventHandler<ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Resets settings to default values.
        /// </summary>
        void ResetSettings();

        /// <summary>
        /// Sets the diagnostics.
        /// </summary>
        /// <param name="verbosityLevel1_6">0 - dont store anything, 
        /// 1 - store only input and output image, 
        /// 2 - store all images, 
        /// 3 - store all images + onimages,
        /// 4 - store all images + xlsxOutPutFile + MTF multiple scans, 
        /// 5 - store all images + xlsxOutPutFile + MTF multiple scans + divide between batches, 
        /// 6 - store all images + xlsxOutPutFile + MTF multiple scans + divide between batches and process files.</param>
        /// <param name="directoryForImages">Directory for storing images</param>
        void SetDiagnostics(int verbosityLevel1_6, string directoryForImages);

        /// <summary>
        /// Gets the result data.
        /// </summary>
        /// <returns></returns>
        object GetResultData();
    }

    /// <summary>
    /// Some general properties describing a function.
    /// </summary>
    public interface IAutoFunctionDescription
    {
        /// <summary>
        /// Name of the auto function
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Provider of the auto function (a software package or a developer)
        /// </summary>
        string Owner { get; }

        /// <summary>
        /// Type of the auto function
        /// </summary>
        AutoFunctionType Type { get; }

        /// <summary>
        /// A description of the auto function
        /// </summary>
        string Description { get; }

        /// <summary>
        /// A name of the creator class of the auto function.
        /// </summary>
        string ClassName { get; }
    }
}

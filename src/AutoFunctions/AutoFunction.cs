using System;
using System.IO;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Alignments;
using Fei.Common.Metadata;
using Fei.Imaging;
using Fei.Imaging.IO;
using Fei.Applications.SAL.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions
{
	public class AutoFunction<T> : IAutoFunction where T:ISettings
	{
		public event EventHandler<ProgressEventArgs> ProgressChanged; //AF consumers may subscribe to it to get Auto Function progrees

		/// <summary>
		/// volatile because Abort is called from another thread while the auto function polls the
		/// flag.
		/// </summary>
		private volatile bool shouldAbort;
		protected enum ReturnResult { Ok, Ready, Abort, Exception, Fail }

		public int VerbosityLevel { get; set; } = 1;
		public string DirectoryForImages { get; set; } = "";

		protected int DisplayIndex { get; private set; }  // Zero-based index of display; determined by the caller...

		ISettings IAutoFunction.Settings => (ISettings) Settings;

		protected T settings;

		public T Settings
		{
			get { return settings; }

			set { settings = value; }
		}

		private double progress;

		public double Progress
		{
			get
			{
				return progress;
			}
			set
			{
				// The event is raised only on an actual change, so setting the same value twice
				// notifies once.
				if (progress != value)
				{
					progress = value;
					OnProgressChanged();
				}
			}
		}

		protected void OnProgressChanged()
		{
			ProgressChanged?.Invoke(this, new ProgressEventArgs(Progress));
		}

		protected IMicroscope Microscope
		{
			get { return SalAccess.Get; }
		}

		/// <summary>
		/// Facet for SAL/SDK Alignments
		/// </summary>
		protected IAlignments Alignments
		{
			get { return ((IMicroscopeAlignments)Microscope).Alignments; }
		}

		/// <summary>
		/// The END log runs even when StartInternal throws, including AbortException, so every
		/// START has a matching END.
		/// </summary>
		public AutoFunctionResult Start(int displayIndex)
		{
			DisplayIndex = displayIndex;

			LogAffectedParameters("START");
			try
			{
				return StartInternal();
			}
			finally
			{
				LogAffectedParameters("END");
			}
		}

		[Obsolete("Use the method Start(int) instead.")]
		public virtual AutoFunctionResult Start()
		{
			throw new NotImplementedException();
		}

		protected virtual AutoFunctionResult StartInternal()
		{
			throw new NotImplementedException("Every auto function must have StartInternal method overridden");
		}

		/// <summary>
		/// Stops execution of the auto function asynchronously (auto function continues executing, but exits as soon as possible).
		/// This is done through the method AbortIfRequested(), which throws AbortException.
		/// </summary>
		public virtual void Abort()
		{
			shouldAbort = true;
		}

		/// <summary>
		/// Logging of parameter space of the auto function, formatted as string of format: Param1Name: Param1Value, Param2Name: Param2Value, ... etc
		/// </summary>
		/// <returns></returns>
		protected virtual string GetAffectedParameterNamesAndValues()
		{
			throw new NotImplementedException("Every auto function must have GetAffectedParameterNamesAndValues method overridden");
		}

		protected void AbortIfRequested()
		{
			if (shouldAbort)
			{
				// The flag is reset before throwing, so the next run does not abort immediately.
				shouldAbort = false; // the AutoFunction has been aborted, but the flag should have been reset so that user can start another function
				throw new AbortException("Auto function aborted.");
			}
		}

		protected IImageDataSource ImageDataSource(BeamType beamType, int quadIndex)
		{
			return Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
		}

		/// <summary>
		/// Overloaded shortcut function for ease of use for electron viewer image source.
		/// It doesn't need the beamType param.
		/// The quadIndex is 0 for electron viewer image source.
		/// </summary>
		/// <param name="quadIndex">For electronImageDataSource quadIndex is 0</param>
		/// <returns>Image data source if any in the system, null otherwise.</returns>
		protected IImageDataSource ElectronImageDataSource(int quadIndex)
		{
			return Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, quadIndex);
		}

		/// <summary>
		/// This method restores the settings to default values.
		/// For the base class function auto function settings.
		/// </summary>
		public virtual void ResetSettings()
		{
			throw new NotImplementedException();
		}

		#region Diagnostics

		/// <summary>
		/// Set verbosity level of diagnostics
		/// </summary>
		/// <param name="verbosityLevel1_6">values from 1 to 6; 1-no; 2-only images; 3-3+logging; 4-3+measured values; 5-all but images; 6-all</param>
		/// <param name="directoryForImages"></param>
		public void SetDiagnostics(int verbosityLevel1_6, string directoryForImages)
		{
			// Values outside 1 to 6 are clamped rather than rejected; a null directory keeps the
			// previous one.
			if (verbosityLevel1_6 < 1) verbosityLevel1_6 = 1;
			if (verbosityLevel1_6 > 6) verbosityLevel1_6 = 6;

			VerbosityLevel = verbosityLevel1_6;

			if (directoryForImages != null)
				DirectoryForImages = directoryForImages;
		}

		/// <summary>
		/// Try to save image as a file for diagnostic purpose.
		/// If something is wrong, don't panic, just log.
		/// </summary>
		/// <param name="rawImage"></param>
		/// <param name="filenameRelativePath"></param>
		protected void WriteImageOnDisk(RawImage rawImage, string filenameRelativePath)
		{
			// An empty directory turns image saving off. Failures are only logged, so a diagnostic
			// save never stops the auto function.
			if (rawImage == null || DirectoryForImages == null || DirectoryForImages == "")
				return;

			try
			{
				var fileName = Path.Combine(DirectoryForImages, filenameRelativePath);
				var directoryPath = Path.GetDirectoryName(fileName);
				if (!Directory.Exists(directoryPath))
				{
					DirUtils.CreateDirectoryRecursively(directoryPath);
				}
				ImageFileWriter.Save(fileName, rawImage);
			}
			catch (Exception ex)
			{
				Logger.LogException(ex, "Can't save diagnostics image");
			}
		}

		#endregion Diagnostics

		#region Results data

		public object GetResultData()
		{
			return ResultData();
		}

		protected virtual object ResultData()
		{
			return null;
		}

		#endregion Results data

		#region Logging of parameter space

		private void LogAffectedParameters(string prefix)
		{
			var nameOfFunction = NamespaceHelper.GetSimpleNamespace(GetType());
			var paramNamesAndValues = GetAffectedParameterNamesAndValues();
			Logger.Log($"[{prefix}] {nameOfFunction} - {paramNamesAndValues}");
		}
		#endregion
	}
}

/*
 * Tunes the active detector's gain and offset for maximum contrast. An optional calibration at
 * zero gain finds, to 0.01, the highest tested offset whose image mean stays below 1. Alternating
 * coarse-to-fine searches then raise gain until too many pixels reach the white level, and lower
 * offset until too many reach the black level. StartInternal saves gain, offset and scan settings,
 * runs calibration and search, and always restores the scan settings; it restores gain and offset
 * only on abort or error. The search works on currentGain and currentOffset, and Live captures
 * read acquisitionRectangle, which the scanning setup methods set. The calibration result is
 * static, so later instances reuse it.
 */
using System;
using System.Drawing;
using System.Threading;
using AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Settings;
using AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Utilities;
using static AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Utilities.Statistics;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Quantities;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast
{
    internal class GainOffsetMaxContrast : AutoFunction<AutoContrastBrightnessSettings>
    {
        public GainOffsetMaxContrast()
        {
            ResetSettings();
        }

        /// <summary>
        /// Beam selected by settings.BeamType; in this class it is used only to restart the scan
        /// before a Live capture.
        /// </summary>
        protected IBeam Beam => Microscope.Beams[settings.BeamType];

        #region Nested types

        /// <summary>
        /// Fixed scan parameters. The Calibration* values drive the offset-calibration scan and
        /// GetHistogram, while BitDepth and ScanInterlacing drive the main scan.
        /// </summary>
        private class LocalSettings
        {
            public const double CalibrationDwellTime = 0.0000001; // Dwell time has to be the smallest possile (prolonguing the scan has no effect)
            public const FilterType CalibrationFilter = FilterType.None;
            public const int CalibrationLineIntegration = 1;
            public const int CalibrationNumberOfFrames = 1;
            public const int CalibrationScanInterlacing = 1;
            public const int CalibrationWaitFrames = 1;
            public const int ScanInterlacing = 1;

            public const int BitDepth = 16;

            /// <summary>
            /// A small frame keeps each calibration capture short, and the calibration
            /// acquisitionRectangle is computed in pixels of this 128x111 resolution.
            /// </summary>
            public static readonly int CalibrationResolutionWidth = 128;
            public static readonly int CalibrationResolutionHeight = 111;

            public static readonly ReducedAreaLocation CalibrationRALocation =
                new ReducedAreaLocation(
                    0, // Upper-left horizontal coordinate of the RA
                    0, // Upper-left vertical coordinate of the RA
                    1, // Horizontal width of the RA
                    0.01); // Vertical width of the RA
        }

        #endregion

        #region AutoFunction

        public override void ResetSettings()
        {
            // Loads defaults from the name formed by the settings type's namespace plus
            // ".AutoContrastBrightness.xml".
            Settings = new AutoContrastBrightnessSettings(
                typeof(AutoContrastBrightnessSettings).Namespace + ".AutoContrastBrightness.xml");
        }

        protected override AutoFunctionResult StartInternal()
        {
            Logger.LogObject(new LocalSettings());

            // Rejects this combination before any detector or scan state is touched, so nothing
            // needs restoring.
            if (AcquisitionHelper.IsBigSnapshot(settings.Resolution) && settings.AcquisitionMode == AcquisitionMode.Live)
            {
                throw new AflException($"A big snapshot resolution ({settings.Resolution.Width}x{settings.Resolution.Height})" +
                    " cannot be combined with Live acquisition mode.");
            }

            if (settings.Resolution.BitDepth != 16)
            {
                Logger.Log(Severity.Warning, "This autofunction is designed to run with 16bit images which are acquired from pipeline whenever averaging is on." +
                    $" Using {settings.Resolution.BitDepth}bit images might yield sub-optimal results.");
            }

            double initialGain = 0.0, initialOffset = 0.0;
            // The saved values are what both catch blocks put back. If the detector reports no
            // gain or no offset, the run stops here, before acquisition starts.
            if (!GetGainAndOffset(ref initialGain, ref initialOffset))
                throw new AflException("Unable to get initial gain and offset.");

            var imageDataSource = ImageDataSource(settings.BeamType, DisplayIndex);
            // Scan and reduced-area state are read before the try block so that the finally block
            // can put them back whatever happens inside.
            var reducedAreaState = imageDataSource.ReadReducedAreaScanSettings();
            var scanningState = imageDataSource.ReadCurrentScanSettings();

            LutStorage.ResetToDefault(imageDataSource.LUT);

            try
            {
                ImageDataSource(settings.BeamType, DisplayIndex).StartAcquiring();

                Progress = 0;

                // Calibration is skipped when per-run calibration is off and the stored
                // calibration belongs to the same detector type. The static offsetCalibration from
                // an earlier run is then reused as the starting offset.
                if (ShouldCalibrateOffset())
                    CalibrateOffset();

                Progress = 0.5;
                return FindIdealGainAndOffset();
            }
            catch (AbortException)
            {
                // On abort the detector goes back to its starting gain and offset. On success the
                // tuned values are left in place.
                SetGainAndOffset(initialGain, initialOffset);
                return AutoFunctionResult.Abort;
            }
            catch (Exception)
            {
                SetGainAndOffset(initialGain, initialOffset);
                throw;
            }
            finally
            {
                // Runs after success, abort and error alike. Reduced-area state is applied before
                // the full scan settings.
                imageDataSource.StopAcquiring();
                //Problem with the SAL - platform interaction
                AcquisitionHelper.ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(imageDataSource, reducedAreaState);
                imageDataSource.ApplyCurrentScanSettings(scanningState);
            }
        }

        protected override string GetAffectedParameterNamesAndValues()
        {
            Detector detector = GetActiveDetector();

            return $"detector {detector.Name}, quad {DisplayIndex}: Gain = {detector.Gain}, Offset = {detector.Offset}";
        }

        #endregion

        #region Overall logic

        /// <summary>
        /// The rough phase uses unaveraged scans with one frame per capture and covers progress 0.5
        /// to 0.75. The exact phase uses averaging with settings.FrameCount and covers 0.75 to 1.
        /// Each iteration raises gain at the current offset, then lowers offset at the new gain.
        /// </summary>
        private AutoFunctionResult FindIdealGainAndOffset()
        {
            SetMainScanning(true);
            // The search starts from zero gain at the calibrated offset, which may come from an
            // earlier run.
            currentOffset = offsetCalibration;
            currentGain = 0;

            Logger.Log("Starting rough iterations with gain {0:0.00} and offset {1:0.00}", currentGain, currentOffset);
            for (int i = 0; i < settings.ContrastMaximizationMaxRoughIterations; i++)
            {
                // Each iteration gets an equal share of the phase's 0.25, split in half between
                // gain and offset. Example: with 4 rough iterations, i = 1 gives 0.5 + 0.25/4 =
                // 0.5625 here and 0.5 + 1.5/4/4 = 0.59375 before the offset step.
                Progress = 0.5 + ((double)i / settings.ContrastMaximizationMaxRoughIterations) / 2 / 2;

                // Only the first iteration of each phase tries the 30 and 10 steps. Later
                // iterations can move gain or offset by at most 2 × (3 + 1 + 0.3 + 0.1 + 0.03 +
                // 0.01) = 8.88 per call.
                bool skipHighestRanges = i != 0;
                RaiseGainIfPossible(1, skipHighestRanges);

                Progress = 0.5 + (i + 0.5) / settings.ContrastMaximizationMaxRoughIterations / 2 / 2;

                LowerOffsetIfPossible(1, skipHighestRanges);
            }

            SetMainScanning(false);
            Progress = 0.75;

            Logger.Log("Starting exact iterations with gain {0:0.00} and offset {1:0.00}", currentGain, currentOffset);
            for (int i = 0; i < settings.ContrastMaximizationMaxExactIterations; i++)
            {
                Progress = 0.75 + ((double)i / settings.ContrastMaximizationMaxExactIterations) / 2 / 2;

                bool skipHighestRanges = i != 0;
                RaiseGainIfPossible(settings.FrameCount, skipHighestRanges);

                Progress = 0.75 + (i + 0.5) / settings.ContrastMaximizationMaxExactIterations / 2 / 2;

                LowerOffsetIfPossible(settings.FrameCount, skipHighestRanges);
            }

            // The detector still holds the last tested value, which may be one the search
            // rejected, so the accepted gain and offset are written back.
            SetGain(currentGain);
            SetOffset(currentOffset);

            Progress = 1;

            return AutoFunctionResult.Ok;
        }

        #endregion

        #region Calibration of the offset

        /// <summary>
        /// Applies the calibration scan and points acquisitionRectangle at the calibration reduced
        /// area in pixels of the 128x111 frame. The bit depth still follows
        /// settings.Resolution.BitDepth.
        /// </summary>
        private void SetCalibrationScanning()
        {
            var resolution = new ImageResolution(
                LocalSettings.CalibrationResolutionWidth,
                LocalSettings.CalibrationResolutionHeight,
                settings.Resolution.BitDepth);

            var scanSettings = new ScanSettings
            {
                ColorDepth = resolution.BitDepth,
                DwellTime = new Time(LocalSettings.CalibrationDwellTime),
                Filter = LocalSettings.CalibrationFilter,
                LineIntegration = LocalSettings.CalibrationLineIntegration,
                NumberOfFrames = LocalSettings.CalibrationNumberOfFrames,
                ReducedArea = LocalSettings.CalibrationRALocation.ToWindowsRect(),
                ScanInterlacing = LocalSettings.CalibrationScanInterlacing,
                ScanMode = ScanMode.Reduced,
                ScanResolution = new ScanResolution(resolution.Width, resolution.Height)
            };

            ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(scanSettings);

            acquisitionRectangle = LocalSettings.CalibrationRALocation
                .GetReducedAreaLocationInPixels(resolution);
        }

        /// <summary>
        /// Applies the main scan with the configured resolution, reduced area and dwell time.
        /// Passing true disables filtering, frame averaging and line integration for fast rough
        /// captures. Colour depth is always LocalSettings.BitDepth, while acquisitionRectangle is
        /// computed from settings.Resolution.
        /// </summary>
        private void SetMainScanning(bool doNotUseAveragingAndIntegrations)
        {
            var scanSettings = new ScanSettings
            {
                ScanMode = ScanMode.Reduced,
                ColorDepth = LocalSettings.BitDepth,
                DwellTime = new Time(settings.DwellTime)
            };

            if (doNotUseAveragingAndIntegrations)
            {
                scanSettings.Filter = FilterType.None;
                scanSettings.NumberOfFrames = 1;
                scanSettings.LineIntegration = 1;
            }
            else
            {
                scanSettings.Filter = FilterType.Averaging;
                scanSettings.NumberOfFrames = settings.FrameCount;
                scanSettings.LineIntegration = settings.LineIntegration;
            }

            scanSettings.ReducedArea = settings.ReducedAreaSettings.ReducedAreaLocation.ToWindowsRect();
            scanSettings.ScanResolution = new ScanResolution(settings.Resolution.Width, settings.Resolution.Height);
            scanSettings.ScanInterlacing = LocalSettings.ScanInterlacing;

            ImageDataSource(settings.BeamType, DisplayIndex).ApplyCurrentScanSettings(scanSettings);

            acquisitionRectangle = settings.ReducedAreaSettings.ReducedAreaLocation
                .GetReducedAreaLocationInPixels(settings.Resolution);
        }

        /// <summary>
        /// Four passes with steps 10, 1, 0.1 and 0.01 each test up to 9 offsets above the previous
        /// result, with gain held at 0. Example: if 30 is the first coarse offset whose mean
        /// reaches 1, pass one returns 20 and pass two tests 21 to 29.
        /// </summary>
        private void CalibrateOffset()
        {
            // Cleared first so that an abort or error during calibration leaves no detector
            // recorded, which forces calibration on the next run. It is set again only after all
            // four passes finish.
            offsetCalibratedDetector = null;
            SetCalibrationScanning();

            SetGain(0.0);
            offsetCalibration = FindMinOffset(0.0, 10, 10);
            Progress = 0.12;
            offsetCalibration = FindMinOffset(offsetCalibration, 1, 10);
            Progress = 0.25;
            offsetCalibration = FindMinOffset(offsetCalibration, 0.1, 10);
            Progress = 0.38;
            offsetCalibration = FindMinOffset(offsetCalibration, 0.01, 10);
            Progress = 0.5;

            Logger.Log("Minimal offset for zero gain is {0:0.00}", offsetCalibration);
            offsetCalibratedDetector = GetActiveDetector().DetType;
        }

        /// <summary>
        /// Tests startOffset + i·stepSize for i = 1 to stepCount − 1 and returns the last one whose
        /// histogram mean is below 1. It returns startOffset if the first test already reaches 1.
        /// The negated comparison makes a NaN mean end the search too.
        /// </summary>
        private double FindMinOffset(double startOffset, double stepSize, int stepCount)
        {
            double idealOffset = startOffset;
            for (int i = 1; i < stepCount; i++)
            {
                AbortIfRequested();

                // Adds (1/stepCount)/8 per step, which is 0.0125 for 10 steps. A pass therefore
                // adds at most 0.1125 before CalibrateOffset overwrites Progress.
                Progress = Progress + (1.0 / stepCount) / 4 / 2;

                double offset = startOffset + i * stepSize;
                // Offsets must stay below 100, the upper limit SetGainAndOffset accepts.
                if (offset >= 100)
                    throw new InvalidOperationException("FindMinOffset - offset calibration went above 100.0 - algorithm error");

                SetOffset(offset);

                HistogramDescriptor histogram = GetHistogram(LocalSettings.CalibrationWaitFrames, $"FindMinOffset{i}");

                Logger.Log("FindMinOffset iteration: {0}, current offset: {1:0.00}, histogram mean: {2}", i, offset, histogram.Mean);

                if (!(histogram.Mean < 1.0))
                    break;

                idealOffset = offset;
            }

            return idealOffset;
        }

        #endregion

        #region Gain and offset search logic

        /// <summary>
        /// Runs eight passes, or six when skipHighestRanges is set, with step sizes falling from 30
        /// to 0.01; each pass starts from the gain the previous one accepted. The detector is first
        /// reset to the current pair, because the previous search leaves a tested and possibly
        /// rejected value on it.
        /// </summary>
        private void RaiseGainIfPossible(int frameCount, bool skipHighestRanges)
        {
            SetGainAndOffset(currentGain, currentOffset);

            if (!skipHighestRanges)
            {
                currentGain = RaiseGainIfPossible(currentGain, 30, 3, frameCount);
                currentGain = RaiseGainIfPossible(currentGain, 10, 3, frameCount);
            }
            currentGain = RaiseGainIfPossible(currentGain, 3, 3, frameCount);
            currentGain = RaiseGainIfPossible(currentGain, 1, 3, frameCount);
            currentGain = RaiseGainIfPossible(currentGain, 0.3, 3, frameCount);
            currentGain = RaiseGainIfPossible(currentGain, 0.1, 3, frameCount);
            currentGain = RaiseGainIfPossible(currentGain, 0.03, 3, frameCount);
            currentGain = RaiseGainIfPossible(currentGain, 0.01, 3, frameCount);

            Logger.Log("Maximum gain for offset {0:0.00} is {1:0.00}", currentOffset, currentGain);
        }

        /// <summary>
        /// With stepCount 3, each pass tests startGain + stepSize and startGain + 2·stepSize.
        /// Example: from 0 with step 30 it tries 30 and 60; if 60 reaches the white level it
        /// returns 30, and the step-10 pass then tries 40 and 50. A tested gain of 100 or more ends
        /// the pass without being set.
        /// </summary>
        private double RaiseGainIfPossible(double startGain, double stepSize, int stepCount, int frameCount)
        {
            Logger.Log("Starting gain raise cycle from gain {0:0.00} with step {1:0.00}", startGain, stepSize);

            double gain = startGain;
            for (int i = 1; i < stepCount; i++)
            {
                AbortIfRequested();

                double testGain = startGain + i * stepSize;
                if (testGain >= 100.0)
                    break;

                SetGain(testGain);

                RawImage capturedImage = GetImage(frameCount);

                if (this.Settings.LogImages)
                    LogImage(capturedImage, $"gain_{testGain}");

                SimpleHistogram histogram = new SimpleHistogram(capturedImage);
                // The allowed clipped-pixel count is the setting times the pixel count, rounded to
                // nearest. For example, 0.001 on a 1000x1000 image gives (int)(1000 + 0.5) = 1000.
                int maxAllowedPixels = (int)(settings.MaxSaturatedWhitePixelsPct *
                    capturedImage.Descriptor.Width * capturedImage.Descriptor.Height + 0.5);
                int intensity = histogram.GetMaxUsedIntensity(maxAllowedPixels);

                Logger.Log("RaiseGainIfPossible iteration: {0}, current gain: {1:0.00}, " +
                    "histogram max intensity when {2} pixels are clipped: {3}",
                    i, testGain, maxAllowedPixels, intensity);

                // The white level is on a 16-bit scale and is divided by 256 for 8-bit images; for
                // example, 65000 becomes 253 by integer division.
                int maxIntensity = settings.ContrastMaximizationWhiteLevel;
                if (settings.Resolution.BitDepth == 8)
                    maxIntensity /= 256;

                // Reaching the white level rejects this gain and ends the pass. Smaller steps
                // continue from the last accepted gain.
                if (intensity >= maxIntensity)
                    break;

                gain = testGain;
            }

            Logger.Log("Gain raise cycle found gain {0:0.00}", gain);
            return gain;
        }

        /// <summary>
        /// Mirrors the gain search: the offset falls in passes from 30 to 0.01 at the current gain,
        /// stopping when too many pixels reach the black level.
        /// </summary>
        private void LowerOffsetIfPossible(int frameCount, bool skipHighestRanges)
        {
            SetGainAndOffset(currentGain, currentOffset);
            if (!skipHighestRanges)
            {
                currentOffset = LowerOffsetIfPossible(currentOffset, 30, 3, frameCount);
                currentOffset = LowerOffsetIfPossible(currentOffset, 10, 3, frameCount);
            }
            currentOffset = LowerOffsetIfPossible(currentOffset, 3, 3, frameCount);
            currentOffset = LowerOffsetIfPossible(currentOffset, 1, 3, frameCount);
            currentOffset = LowerOffsetIfPossible(currentOffset, 0.3, 3, frameCount);
            currentOffset = LowerOffsetIfPossible(currentOffset, 0.1, 3, frameCount);
            currentOffset = LowerOffsetIfPossible(currentOffset, 0.03, 3, frameCount);
            currentOffset = LowerOffsetIfPossible(currentOffset, 0.01, 3, frameCount);

            Logger.Log("Minimum offset for gain {0:0.00} is {1:0.00}", currentGain, currentOffset);
        }

        /// <summary>
        /// Tests startOffset − stepSize and startOffset − 2·stepSize; for example, from 25 with
        /// step 10 it tries 15 and 5. An offset of 0 or below ends the pass, so zero is never
        /// tested here, although SetGainAndOffset would accept it.
        /// </summary>
        private double LowerOffsetIfPossible(double startOffset, double stepSize, int stepCount, int frameCount)
        {
            Logger.Log("Starting offset lowering cycle from offset {0:0.00} with step {1:0.00}", startOffset, stepSize);

            double offset = startOffset;
            for (int i = 1; i < stepCount; i++)
            {
                AbortIfRequested();

                double testOffset = startOffset - i * stepSize;
                if (testOffset <= 0.0)
                    break;

                SetOffset(testOffset);

                RawImage capturedImage = GetImage(frameCount);

                if (this.Settings.LogImages)
                    LogImage(capturedImage, $"offset_{testOffset}");

                SimpleHistogram histogram = new SimpleHistogram(capturedImage);
                int maxAllowedPixels = (int)(settings.MaxSaturatedBlackPixelsPct *
                    capturedImage.Descriptor.Width * capturedImage.Descriptor.Height + 0.5);
                int intensity = histogram.GetMinUsedIntensity(maxAllowedPixels);

                Logger.Log("LowerOffsetIfPossible iteration: {0}, current offset: {1:0.00}, " +
                    "histogram min intensity when {2} pixels are clipped: {3}",
                    i, testOffset, maxAllowedPixels, intensity);

                // Uses the same 16-bit to 8-bit scaling as the white level.
                int minIntensity = settings.ContrastMaximizationBlackLevel;
                if (settings.Resolution.BitDepth == 8)
                    minIntensity /= 256;

                if (intensity <= minIntensity)
                    break;

                offset = testOffset;
            }

            Logger.Log("Offset lowering cycle found offset {0:0.00}", offset);
            return offset;
        }

        #endregion

        #region Image acquisition

        /// <summary>
        /// Captures with the calibration frame count and reduces the image to a HistogramDescriptor
        /// through Statistics; FindMinOffset reads its Mean.
        /// </summary>
        private HistogramDescriptor GetHistogram(int frameCount, string imageDebugDescription)
        {
            RawImage capturedImage = GetImage(frameCount);

            if (this.Settings.LogImages)
                LogImage(capturedImage, imageDebugDescription);

            return Statistics.GetPPKsHistogramFromAdornedImage(new AdornedImage(capturedImage));
        }

        private static void LogImage(RawImage image, string name)
        {
            // Image names are prefixed with Unix seconds, so captures within the same second are
            // told apart only by name.
            var timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
            Logger.LogObject(image, $"{timestamp}_{name}");
        }

        /// <summary>
        /// Each capture first waits settings.DetectorStabilizationTime so the gain or offset just
        /// set has time to take effect. It checks for abort both before and after acquiring.
        /// </summary>
        private RawImage GetImage(int frameCount)
        {
            Thread.Sleep(settings.DetectorStabilizationTime);
            AbortIfRequested();

            RawImage capturedImage;
            switch (settings.AcquisitionMode)
            {
                case AcquisitionMode.Live:
                    capturedImage = GetImageByLiveAcquisition(frameCount);
                    break;
                case AcquisitionMode.Grab:
                    capturedImage = GetImageByGrab(frameCount);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            AbortIfRequested();
            return capturedImage;
        }

        /// <summary>
        /// Restarts the scan so the returned part, which must start with a complete frame, is
        /// scanned under the new gain or offset. It reads acquisitionRectangle, so a scanning setup
        /// method must have run first.
        /// </summary>
        private RawImage GetImageByLiveAcquisition(int frameCount)
        {
            Beam.Scanning.RestartScan();

            return AcquisitionHelper.GetImagePart(
                settings.BeamType,
                acquisitionRectangle,
                DisplayIndex,
                frameCount,
                10,
                settings.Resolution.BitDepth,
                GetImageValidation.StartsWithCompleteFrame).Image;
        }

        /// <summary>
        /// Passes the main resolution, reduced area, dwell time and line integration explicitly,
        /// and does not read acquisitionRectangle.
        /// </summary>
        private RawImage GetImageByGrab(int frameCount)
        {
            return AcquisitionHelper.GrabImagePart(
                settings.BeamType,
                DisplayIndex,
                new ScanResolution(settings.Resolution.Width, settings.Resolution.Height),
                settings.ReducedAreaSettings.ReducedAreaLocation.ToWindowsRect(),
                new Time(settings.DwellTime),
                frameCount,
                settings.LineIntegration,
                settings.Resolution.BitDepth,
                default(DciStrategy),
                false).Image;
        }

        #endregion

        #region Gain / Offset manipulation

        /// <summary>
        /// Recalibrates whenever CalibrateBeforeEachRun is set. Otherwise it recalibrates only when
        /// the active detector type differs from the stored one, which includes the case where
        /// nothing is stored yet.
        /// </summary>
        private bool ShouldCalibrateOffset()
        {
            DetectorType activeDetector = GetActiveDetector().DetType;

            if (!settings.CalibrateBeforeEachRun)
                return offsetCalibratedDetector != activeDetector;
            return true;
        }

        private Detector GetActiveDetector()
        {
            return DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(settings.BeamType, DisplayIndex);
        }

        private void SetActiveDetector(Detector detector)
        {
            DetectorHelper.SetDetectorHACKProblemWithPlatformAndSAL(settings.BeamType, detector, DisplayIndex);
        }

        private void SetGain(double value)
        {
            SetGainAndOffset(value, null);
        }

        private void SetOffset(double value)
        {
            SetGainAndOffset(null, value);
        }

        /// <summary>
        /// A null argument leaves that value unchanged. Both values are checked against 0–100
        /// inclusive before the detector is read, so an invalid request changes nothing. The
        /// modified detector is then written back.
        /// </summary>
        private void SetGainAndOffset(double? gain, double? offset)
        {
            if (gain.HasValue)
                if (gain.Value < 0.0 || gain.Value > 100.0)
                    throw new AflException($"Algorithm requested to set gain value to {gain.Value}, algorithm is incorrect");

            if (offset.HasValue)
                if (offset.Value < 0.0 || offset.Value > 100.0)
                    throw new AflException($"Algorithm requested to set offset value to {offset.Value}, algorithm is incorrect");

            Detector detector = GetActiveDetector();

            if (gain.HasValue) detector.Gain = gain.Value;
            if (offset.HasValue) detector.Offset = offset.Value;
            SetActiveDetector(detector);
        }

        /// <summary>
        /// Returns false if either value is missing; the matching ref argument then keeps its
        /// incoming value.
        /// </summary>
        private bool GetGainAndOffset(ref double gain, ref double offset)
        {
            bool result = true;

            Detector detector = GetActiveDetector();

            if (detector.Gain.HasValue)
                gain = detector.Gain.Value;
            else result = false;

            if (detector.Offset.HasValue)
                offset = detector.Offset.Value;
            else result = false;

            return result;
        }

        #endregion

        #region Internal fields

        /// <summary>
        /// Static, so the calibrated detector type and its zero-gain offset are shared by all
        /// instances and survive between runs. This is what lets ShouldCalibrateOffset skip
        /// calibration.
        /// </summary>
        private static DetectorType? offsetCalibratedDetector = null;
        private static double offsetCalibration; // offset calibration valid at zero gain

        /// <summary>
        /// Pixel rectangle used for Live captures; SetCalibrationScanning and SetMainScanning set
        /// it.
        /// </summary>
        private Rectangle acquisitionRectangle;

        /// <summary>
        /// Working gain and offset of the search. They reach the detector only when a search step
        /// begins or at the end.
        /// </summary>
        private double currentGain;
        private double currentOffset;
        #endregion
    }
}

using System;
using System.Drawing;
using System.Windows;
using AutoFunctionLibrarySem.Infrastructure;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Infrastructure.Utilities;
using AutoFunctionLibrarySem.Interfaces.Structures;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Imaging;
using Fei.Applications.SAL.Infrastructure;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;

namespace AutoFunctionLibrarySem.AutoFunctions.Helpers
{
    internal static class AcquisitionHelper
    {

        /// <summary>
        /// SAL.ApplyReducedAreaScanSettings doesn't apply the size or resolution of the scanning, until the reduced area
        /// would be out of the field of view. If the resolution is set to be lower for example, the reduced area would
        /// stay the same size, but would be sampled by less pixels.
        /// 
        /// This solves the problem by detecting that the settings are changing in size or resolution and applying
        /// the scanner state with the larger resolution first (detector cropping).
        /// </summary>
        public static void ApplyReducedAreaScanSettings_HACK_ProblemWithPlatformAndSal(
            IImageDataSource imageDataSource, ScanSettings scanSettings)
        {
            // first read current values
            var currentSettings = imageDataSource.ReadReducedAreaScanSettings();

            // if new scan settings are larger, apply this size and resolution change before applying the reduced area change
            long currentSize = currentSettings.ScanResolution.Width * currentSettings.ScanResolution.Height;
            // Pixel counts are compared, not width and height separately, so a change of aspect
            // with equal area takes the else branch.
            long newSize = scanSettings.ScanResolution.Width * scanSettings.ScanResolution.Height;
            if (newSize > currentSize)
            {
                // apply the larger size and resolution first by not changing the reduced area 
                // this will apply e.g. the full frame resolution and still keep the reduced area in the scanning
                currentSettings.ScanResolution = scanSettings.ScanResolution;
                // Only the resolution is changed here; the reduced area stays as it is, so the
                // scanner first switches to the larger sampling.
                imageDataSource.ApplyReducedAreaScanSettings(currentSettings);

                // then apply the actual later changes, which should be full frame resolution and probably
                // lower reduced area
                imageDataSource.ApplyReducedAreaScanSettings(scanSettings);
            }
            else
            {
                // size not increasing, just apply the new settings
                currentSettings.ReducedArea = scanSettings.ReducedArea;
                // The reduced area is applied first at the current resolution; the full settings
                // then follow, so a lower resolution is applied only after the area is in place.
                imageDataSource.ApplyReducedAreaScanSettings(currentSettings);
                imageDataSource.ApplyReducedAreaScanSettings(scanSettings);
            }
        }

        /// <summary>
        /// Picks the image source for the beam and quad, then acquires with the given validation,
        /// frame count, timeout and bit depth.
        /// </summary>
        public static AdornedImage GetImage(BeamType beamType, int quadIndex, int frameCount, double timeOut, int bits, 
            GetImageValidation validation = GetImageValidation.ThumbnailChannelStateAndDetectorAttach)
        {
            var imageDataSource = SalAccess.Get.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
            return imageDataSource.GetImage(validation, frameCount, timeOut, bits);
        }

        public static AdornedImage GetImagePart(BeamType beamType, Rectangle reducedAreaInPixels,
            int quadIndex, int frameCount, double timeOut, int bits,
            GetImageValidation validation = GetImageValidation.ThumbnailChannelStateAndDetectorAttach)
        {
            // The full image is disposed at the end of the block; only the copied part is returned
            // to the caller.
            using (var fullImage = GetImage(beamType, quadIndex, frameCount, timeOut, bits, validation))
            {
                var actualImageRectangle = new Rectangle(System.Drawing.Point.Empty, fullImage.Image.Size);
                // The area is in pixels of the acquired image, so an area that reaches outside the
                // image throws instead of being clipped.
                if (!actualImageRectangle.Contains(reducedAreaInPixels))
                    throw new AflException($"The reduced area {reducedAreaInPixels} doesn't fit into the image of size {fullImage.Image.Size}.");
                return fullImage.Copy(reducedAreaInPixels);
            }
        }

        /// <summary>
        /// The reduced area is relative to the frame, unlike the pixel rectangle used by
        /// GetImagePart, and the hardware scans only that part.
        /// </summary>
        public static AdornedImage GrabImagePart(BeamType beamType, int quadIndex,
            ScanResolution resolution, Rect relativeReducedArea, 
            Time dwellTime, int frameIntegration, int lineIntegration, int bits,
            DciStrategy dciStrategy = DciStrategy.Dynamic,
            bool lockXtUi = false)
        {
            var imageDataSource = SalAccess.Get.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
            var imageGrabSettings = new ImageGrabSettings(resolution, dwellTime, frameIntegration, dciStrategy)
            {
                ColorDepth = bits,
                LineIntegration = lineIntegration,
                ReducedAreaRegion = relativeReducedArea,
                LockSessionWhenAcquiringBigSnapshot = lockXtUi,
                
            };
            // Settings are validated before acquiring, and all errors are reported together in one
            // exception.
            var errors = imageDataSource.AdornedImageAcquisition.ValidateGrabSettings(imageGrabSettings);
            if (errors.Count > 0) throw new AflException("Invalid grab settings: " +
                                            Environment.NewLine +
                                            errors.ConcatErrorMessages());

            return imageDataSource.AdornedImageAcquisition.AcquireImage(imageGrabSettings);
        }

        /// <summary>
        /// A resolution with equal width and height counts as a big snapshot.
        /// </summary>
        public static bool IsBigSnapshot(IImageResolution resolution)
        {
            return resolution.Width == resolution.Height;
        }

        public static bool IsBigSnapshot(ScanResolution resolution)
        {
            return resolution.Width == resolution.Height;
        }

        public static void SetReducedAreaLocation(BeamType beamType, IReducedAreaLocation reducedAreaLocation)
        {
            var rect = reducedAreaLocation.ToWindowsRect();
            SalAccess.Get.Beams[beamType].Scanning.ReducedAreaScanSettings.SetScanArea(rect);
        }

        public static ReducedAreaLocation GetReducedAreaLocation(BeamType beamType)
        {
            double left, top, right, bottom;
            // The out arguments come in the order left, right, top, bottom, which differs from the
            // order of the declared variables.
            SalAccess.Get.Beams[beamType].Scanning.ReducedAreaScanSettings.GetScanArea(out left, out right, out top, out bottom);
            // An all-zero area becomes full frame, with right and bottom 1 at origin 0,0.
            if (AreAllZeros(left, top, right, bottom))
            {
                Logger.Log(Severity.Warning,
                    "Reduced area returned by the server has all the arguments 0.0, which is not correct - Offline SAL used?Returning full frame reduced area.");
                right = 1;
                bottom = 1;
            }
            return new ReducedAreaLocation(left, top, right, bottom);
        }

        private static bool AreAllZeros(params double[] values)
        {
            return Array.TrueForAll(values, val => val == 0.0);
        }

        /// <summary>
        /// Returns 0 with success false when the rotation is unavailable, so the caller must check
        /// success rather than the value.
        /// </summary>
        public static double TryGetScanRotationDegrees(BeamType beamType, out bool success)
        {
            var scanRotation = SalAccess.Get.Beams[beamType].ScanRotation;
            if (!scanRotation.IsAvailable)
            {
                success = false;
                return 0;
            }
            success = true;
            // Returns the target value, not the actual one, so a rotation that is still being
            // applied reads as already done.
            return scanRotation.TargetValue.GetValue(AngleUnit.Degree);
        }

        public static bool TrySetScanRotation(double valueDeg, BeamType beamType)
        {
            var scanRotation = SalAccess.Get.Beams[beamType].ScanRotation;
            if (!scanRotation.IsAvailable) return false;

            Logger.Log(Severity.Info, $"Changing Scanrotation to {valueDeg:0.00} [deg]");

            scanRotation.TargetValue = new Angle(valueDeg, AngleUnit.Degree);
            return true;
        }

        /// <summary>
        /// Only stigmators of type IElectronBeamStigmator have the offset; any other type counts as
        /// unavailable.
        /// </summary>
        public static double TryGetAutoRotationOffsetDegrees(BeamType beamType, out bool success)
        {
            var stigmator = SalAccess.Get.Beams[beamType].Stigmator as IElectronBeamStigmator;
            if (stigmator == null || !stigmator.AutoRotationOffset.IsAvailable)
            {
                success = false;
                return 0;
            }
            success = true;
            // Reads the actual value, unlike the scan rotation getter, which reads the target
            // value.
            return stigmator.AutoRotationOffset.ActualValue.GetValue(AngleUnit.Degree);
        }
    }
}

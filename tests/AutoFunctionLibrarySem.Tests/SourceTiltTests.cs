/*
 * Runs three source-tilt auto functions from their example configs. Success is measured by
 * SpotOffset, the crossover spot's distance in pixels from the frame centre computed from the
 * simulated source-tilt error. That distance is compared with a tolerance the function logged
 * itself. Further theories check that a run restores the detector, scan settings, dwell time, zoom
 * and LUT after switching to the ETD, and that it still succeeds when the settings' gain and
 * offset are zero. A last theory starts with the spot out of view: Maps returns Error, the other
 * two throw, and all must leave the tilt where it started.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Common.Metadata;
using Xunit;
using WPoint = System.Windows.Point;

namespace AutoFunctionLibrarySem.Tests
{
    public class SourceTiltTests
    {
        private const string Maps = "AutoSourceTilt_Maps";
        private const string VolumeScope = "AutoSourceTilt_VolumeScope";
        private const string SliceAndView = "AutoSourceTilt_VolumeScope_AutoSliceAndView";

        /// <summary>Distance in px of the crossover spot from the frame centre, from the source-tilt error.</summary>
        private static double SpotOffset(TestHost host)
        {
            var m = host.Microscope;
            var error = m.ElectronOpticsAlignment.SourceTilt.TargetValue - m.BestSourceTilt;
            // G4 scales the length of the tilt error vector into pixels. For example, an error of
            // length 0.05 with G4 = 2000 gives 100 px.
            return m.Model.G4 * error.Length;
        }

        /// <summary>
        /// The smallest allowed error (5 % of the spot size) the function logged for itself, plus a pixel:
        /// it measures the spot centre to whole or half pixels.
        /// </summary>
        private static double Tolerance(TestHost host)
        {
            // Every log message is scanned for "maximum error is <number>", and the number is
            // parsed with the invariant culture. The smallest match is taken and one pixel added:
            // logged values of 3.2 and 2.5 give 3.5 px. A null message counts as empty. Min throws
            // if no message matches, so the test fails when the function never logs its limit.
            return 1 + host.Log.Select(e => Regex.Match(e.Message ?? "", @"maximum error is ([0-9.]+)"))
                .Where(match => match.Success)
                .Min(match => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        [Theory]
        [InlineData(Maps)]
        [InlineData(VolumeScope)]
        [InlineData(SliceAndView)]
        public void CentresTheCrossoverSpotFromAMisalignedSourceTilt(string name)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                // The start must be more than 50 px off centre, so the run has a real correction
                // to make.
                Assert.True(SpotOffset(host) > 50);
                var result = host.Library.CreateAutoFunction(name).Start(0);
                Assert.Equal(AutoFunctionResult.Ok, result);
                // On failure the message shows both the offset and the tolerance to one decimal.
                Assert.True(SpotOffset(host) < Tolerance(host), $"spot {SpotOffset(host):F1} px off, tolerance {Tolerance(host):F1} px");
            }
        }

        [Theory]
        [InlineData(Maps, DetectorType.AutoAdjustableBSD, true)]
        [InlineData(VolumeScope, DetectorType.CCD, true)]
        [InlineData(SliceAndView, DetectorType.AutoAdjustableBSD, false)]
        public void RestoresDetectorScanSettingsZoomAndLutAfterSwitchingToTheEtd(string name, DetectorType start, bool resetsLut)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                var m = host.Microscope;
                // The list holds only the starting detector type and the ETD, so the function can
                // switch to the ETD and back.
                m.DetectorTypes = new List<DetectorType> { start, DetectorType.ETD };
                // The distinctive gain of 70 and offset of 50 are checked again after the run.
                m.DetectorManager.SetDetector(BeamType.Electron, new Detector { DetType = start, Gain = 70, Offset = 50 }, 0);
                var source = m.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 0);
                // When resetsLut is false the LUT is left as created. After the run it is then
                // expected at gain 1, offset 0 and gamma 1.
                if (resetsLut)
                {
                    source.LUT.DigitalGain = 1.5;
                    source.LUT.DigitalOffset = 0.1;
                    source.LUT.DigitalGamma = 0.8;
                }
                m.ElectronBeam.Scanning.ScanMode.Mode = ScanMode.Live;
                var reduced = source.ReadReducedAreaScanSettings();
                reduced.ReducedArea = new System.Windows.Rect(0.25, 0.25, 0.5, 0.5);
                source.ApplyReducedAreaScanSettings(reduced);
                // In the simulated source the last Apply decides which settings are applied.
                // Applying the current settings again after the reduced-area ones makes the
                // current settings the applied ones.
                source.ApplyCurrentScanSettings(source.ReadCurrentScanSettings());
                m.ElectronBeam.Scanning.DwellTime.TargetValue = 2e-6;

                var result = host.Library.CreateAutoFunction(name).Start(0);

                Assert.Equal(AutoFunctionResult.Ok, result);
                Assert.True(SpotOffset(host) < Tolerance(host));
                var detector = m.Detector;
                Assert.Equal(start, detector.DetType);
                Assert.Equal(70, detector.Gain);
                Assert.Equal(50, detector.Offset);
                var current = source.ReadCurrentScanSettings();
                Assert.Equal(ScanMode.Live, current.ScanMode);
                // Whatever resolution the function used for its own frames, the current scan
                // settings must come back to Live, 1024x884 and 8 bits.
                Assert.Equal(new ScanResolution(1024, 884), current.ScanResolution);
                Assert.Equal(8, current.ColorDepth);
                Assert.Equal(new System.Windows.Rect(0.25, 0.25, 0.5, 0.5), source.ReadReducedAreaScanSettings().ReducedArea);
                Assert.Equal(2e-6, m.ElectronBeam.Scanning.DwellTime.TargetValue.Value, 12);
                Assert.Equal(0.3, m.ElectronBeam.CrossOverZoom.TargetValue, 12);
                Assert.Equal(resetsLut ? 1.5 : 1.0, source.LUT.DigitalGain);
                Assert.Equal(resetsLut ? 0.1 : 0.0, source.LUT.DigitalOffset);
                Assert.Equal(resetsLut ? 0.8 : 1.0, source.LUT.DigitalGamma);
            }
        }

        [Theory]
        [InlineData(Maps)]
        [InlineData(VolumeScope)]
        [InlineData(SliceAndView)]
        public void FindsTheSpotThroughTheFailingValuesWhenTheSettingsValuesShowNone(string name)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                // The TLD's own gain of 20 and offset of 30 are set, and the settings' gain and
                // offset are then zeroed. The run must still find the spot and leave the detector
                // gain at 20.
                host.Microscope.DetectorManager.SetDetector(BeamType.Electron, new Fei.Applications.SAL.DetectorTLD { Gain = 20, Offset = 30 }, 0);
                var autoFunction = host.Library.CreateAutoFunction(name);
                var settings = (IAutoSourceTiltSettings)autoFunction.Settings;
                settings.Gain = 0;
                settings.Offset = 0;

                var result = autoFunction.Start(0);

                Assert.Equal(AutoFunctionResult.Ok, result);
                Assert.True(SpotOffset(host) < Tolerance(host));
                Assert.Equal(20, host.Microscope.Detector.Gain);
            }
        }

        [Theory]
        [InlineData(Maps, false)]
        [InlineData(VolumeScope, true)]
        [InlineData(SliceAndView, true)]
        public void WithTheSpotOutOfViewReportsWhatItsCodeReportsAndRestoresTheTilt(string name, bool throws)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                var tilt = host.Microscope.ElectronOpticsAlignment.SourceTilt;
                // Adding (0.5, -0.5) to the best tilt puts the spot out of view.
                var far = host.Microscope.BestSourceTilt + new System.Windows.Vector(0.5, -0.5);
                tilt.TargetValue = far;
                var autoFunction = host.Library.CreateAutoFunction(name);

                // Assert.Throws<Exception> needs exactly System.Exception, not a subclass, and its
                // message must contain "no valid information".
                if (throws)
                {
                    var ex = Assert.Throws<Exception>(() => autoFunction.Start(0));
                    Assert.Contains("no valid information", ex.Message);
                }
                else
                {
                    Assert.Equal(AutoFunctionResult.Error, autoFunction.Start(0));
                }
                // Whether the run returned Error or threw, the tilt must end at the value it
                // started from.
                Assert.Equal(far, tilt.TargetValue);
            }
        }
    }
}

/*
 * Checks three stigmator auto functions against a simulated microscope whose state file starts the
 * stigmator away from its best value in X and Y. Each test builds a TestHost from a state file,
 * runs the function through Start(0) and then compares the microscope's target values with its
 * best values or with values read before the run. The two sweep variants are set to a reduced scan
 * area by CreateSweep and report an abort as a result value. The AutoScript function reports an
 * abort by throwing, and is also checked for its working-distance correction, progress reports,
 * debug images and a beam-off failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Xunit;

namespace AutoFunctionLibrarySem.Tests
{
    /// <summary>
    /// AutoStigmator_VolumeScope, AutoStigmator_VolumeScope_AutoSliceAndView and AutoStigmator_AutoScript,
    /// each from its example state file (stigmator off its best in X and Y).
    /// </summary>
    public class StigmatorTests
    {
        /// <summary>
        /// Used only by the sweep tests; the AutoScript test uses the wider tolerance below.
        /// </summary>
        private const double SweepTolerance = 1e-4;    // V, a third of the last sweep's step (0.0003 V)
        private const double FourierTolerance = 2e-4;  // V, about three of its stigmation steps (7.3e-5 V)

        /// <summary>A 512x442 frame with a 256x256 top-left area: the sweep's crop at a quarter of the default frame's pixels.</summary>
        private static IAutoFunction CreateSweep(TestHost host, string name)
        {
            // The cast throws InvalidCastException if the function's settings do not implement
            // IAutoStigmatorSettings.
            var autoFunction = host.Library.CreateAutoFunction(name);
            var settings = (IAutoStigmatorSettings)autoFunction.Settings;
            settings.Resolution = new ImageResolution(512, 442, 8);
            // As fractions of the 512x442 frame, 0.5 × 512 = 256 and 0.58 × 442 ≈ 256.4, which
            // gives the roughly 256 square crop.
            settings.ReducedAreaLocation = new ReducedAreaLocation(0, 0, 0.5, 0.58);
            return autoFunction;
        }

        /// <summary>
        /// Reads the target set point rather than a measured value, as plain doubles, so the tuples
        /// can be compared exactly with Assert.Equal.
        /// </summary>
        private static (double X, double Y) Stigmator(TestHost host)
        {
            var value = host.Microscope.ElectronBeam.Stigmator.TargetValue;
            return (value.X.Value, value.Y.Value);
        }

        private static void AssertStigmatorAtBest(TestHost host, double tolerance)
        {
            var stigmator = Stigmator(host);
            // Each axis is bounded on its own, so the allowed region is a square of side twice the
            // tolerance, not a circle.
            Assert.InRange(stigmator.X - host.Microscope.BestStigmator.X, -tolerance, tolerance);
            Assert.InRange(stigmator.Y - host.Microscope.BestStigmator.Y, -tolerance, tolerance);
        }

        private static void AssertStartIsOff(TestHost host)
        {
            var stigmator = Stigmator(host);
            // 5e-4 V is five times the sweep tolerance and 2.5 times the Fourier tolerance, so
            // neither at-best check can pass on a run that leaves the stigmator where it started.
            Assert.True(Math.Abs(stigmator.X - host.Microscope.BestStigmator.X) > 5e-4);
            Assert.True(Math.Abs(stigmator.Y - host.Microscope.BestStigmator.Y) > 5e-4);
        }

        [Theory]
        [InlineData("AutoStigmator_VolumeScope")]
        [InlineData("AutoStigmator_VolumeScope_AutoSliceAndView")]
        public void SweepSetsTheStigmatorAtBestAndRestoresTheScan(string name)
        {
            // Disposing the host unhooks its logger handler, so later tests do not keep adding to
            // this host's log.
            using (var host = new TestHost(name + ".xml"))
            {
                AssertStartIsOff(host);
                var beam = host.Microscope.ElectronBeam;
                var source = host.Microscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 0);
                // Snapshot of electron source 0 taken before the run; the assertions after the run
                // require the sweep to put resolution, reduced area and dwell time back.
                var scanBefore = source.ReadCurrentScanSettings();
                var autoFunction = CreateSweep(host, name);

                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));

                AssertStigmatorAtBest(host, SweepTolerance);
                var scanAfter = source.ReadCurrentScanSettings();
                Assert.Equal(scanBefore.ScanResolution, scanAfter.ScanResolution);
                Assert.Equal(scanBefore.ReducedArea, scanAfter.ReducedArea);
                Assert.Equal(scanBefore.DwellTime.Value, scanAfter.DwellTime.Value);
                Assert.Equal(1, beam.Scanning.BeamScanStrategy.LineIntegration.TargetValue);
                // The overload with a precision rounds both values to 12 decimal places before
                // comparing, so these are in effect exact checks on fixed values.
                Assert.Equal(100e-6, beam.HorizontalFieldWidth.TargetValue.Value, 12);
                Assert.Equal(0.004, beam.WorkingDistance.TargetValue.Value, 12);
            }
        }

        [Theory]
        [InlineData("AutoStigmator_VolumeScope")]
        [InlineData("AutoStigmator_VolumeScope_AutoSliceAndView")]
        public void SweepAbortedGivesAbortWithTheStigmatorRestored(string name)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                var start = Stigmator(host);
                var autoFunction = CreateSweep(host, name);
                // as a host does: Abort() from another thread while the run goes on
                var running = new ManualResetEventSlim();
                // ProgressChanged is raised while Start is still running, so the first report
                // releases the aborter; later Set calls do nothing more.
                autoFunction.ProgressChanged += (sender, e) => running.Set();
                var aborter = Task.Run(() => { running.Wait(); autoFunction.Abort(); });

                Assert.Equal(AutoFunctionResult.Abort, autoFunction.Start(0));
                // Waiting here makes sure Abort has returned, and any exception from the task is
                // rethrown, before the stigmator is checked.
                aborter.Wait();

                // Exact tuple equality: after an abort the stigmator must hold precisely its start
                // value, not just a value close to it.
                Assert.Equal(start, Stigmator(host));
            }
        }

        [Fact]
        public void AutoScriptSetsTheStigmatorAtBestAndCorrectsTheWorkingDistance()
        {
            using (var host = new TestHost("AutoStigmator_AutoScript.xml"))
            {
                AssertStartIsOff(host);
                var wd = host.Microscope.ElectronBeam.WorkingDistance;
                // The state file starts the working distance 5e-6 below the best value, compared
                // to 9 decimal places; after the run it has to be within 3e-6 either side.
                Assert.Equal(-5e-6, wd.TargetValue.Value - host.Microscope.BestWorkingDistance, 9);

                Assert.Equal(AutoFunctionResult.Ok, host.Library.CreateAutoFunction("AutoStigmator_AutoScript").Start(0));

                AssertStigmatorAtBest(host, FourierTolerance);
                Assert.InRange(wd.TargetValue.Value - host.Microscope.BestWorkingDistance, -3e-6, 3e-6);
                // The scan rotation has to read exactly zero once the run is over.
                Assert.Equal(0.0, host.Microscope.ElectronBeam.ScanRotation.TargetValue.Value);
            }
        }

        [Fact]
        public void AutoScriptReportsProgressAndWritesDebugImagesToTheDiagnosticsFolder()
        {
            using (var host = new TestHost("AutoStigmator_AutoScript.xml"))
            {
                // Already aligned: one over- and under-focus measurement and the run ends.
                host.Microscope.ElectronBeam.Stigmator.TargetValue = new Point<Voltage>(host.Microscope.BestStigmator.X, host.Microscope.BestStigmator.Y);
                host.Microscope.ElectronBeam.WorkingDistance.TargetValue = new Length(host.Microscope.BestWorkingDistance);
                var images = Directory.CreateDirectory(Path.Combine(host.DataDir, "images")).FullName;
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmator_AutoScript");
                // The file names asserted below are the files the run writes into this folder.
                autoFunction.SetDiagnostics(2, images);
                var progress = new List<double>();
                autoFunction.ProgressChanged += (sender, e) => progress.Add(e.Progress);

                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));

                // At least three reports, and the last one must be exactly 1.0, so a run that
                // stops short of full progress fails.
                Assert.True(progress.Count >= 3);
                Assert.Equal(1.0, progress.Last());
                var files = Directory.GetFiles(images).Select(Path.GetFileName).ToList();
                Assert.Contains("imageOF 1.tif", files);
                Assert.Contains("imageUF 1.tif", files);
                Assert.Contains("fourierImageOF 1.tif", files);
                Assert.Contains("fourierImageUF 1.tif", files);
            }
        }

        [Fact]
        public void AutoScriptAbortedThrowsWithStigmatorAndWorkingDistanceRestored()
        {
            using (var host = new TestHost("AutoStigmator_AutoScript.xml"))
            {
                var start = Stigmator(host);
                var startWd = host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value;
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmator_AutoScript");
                // Abort is called synchronously inside the first progress report; unlike the
                // sweep, this function surfaces it as an AbortException out of Start.
                autoFunction.ProgressChanged += (sender, e) => autoFunction.Abort();

                Assert.Throws<AbortException>(() => autoFunction.Start(0));

                Assert.Equal(start, Stigmator(host));
                Assert.Equal(startWd, host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value);
            }
        }

        [Fact]
        public void AutoScriptWithTheBeamOffThrowsAndChangesNothing()
        {
            using (var host = new TestHost("AutoStigmator_AutoScript.xml"))
            {
                // Snapshot of the whole simulated state, taken before the beam is switched off,
                // which the run must leave unchanged.
                var before = host.Microscope.DescribeState();
                host.Microscope.ElectronBeam.BeamIsOn.TargetValue = false;

                Assert.Throws<AflException>(() => host.Library.CreateAutoFunction("AutoStigmator_AutoScript").Start(0));

                Assert.Equal(before, host.Microscope.DescribeState());
            }
        }
    }
}

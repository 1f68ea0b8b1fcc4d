/*
 * Runs the Fourier auto stigmators from their example configs and checks that each ends with the
 * stigmator and the working distance near the simulated microscope's best values. AssertAtBest
 * holds the tolerances all these tests share. AssertSharperResult checks the result object's
 * sharpness and iteration count. Further tests start at best, start above focus, try a resolution
 * that Live mode refuses, and run in Grab mode.
 */
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Xunit;
using GeneralSettings = AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.Settings.AutoStigmatorSettings;

namespace AutoFunctionLibrarySem.Tests
{
    /// <summary>
    /// The Fourier auto stigmators (AutoStigmator_OngEtAl, _General, _AutoSliceAndView): each starts with
    /// stigmator X/Y 4 and 2 mV and WD 6 um off best (example/AutoStigmator_OngEtAl*.xml).
    /// </summary>
    public class OngEtAlTests
    {
        // What the functions promise: the stigmator within the |A| <= 3 dead band (at most half the model's
        // stigmator scale Sa = 2 mV), the WD within the |R| <= 0.1 dead band (at most 0.6 W0, W0 = 5.7 um).
        private const double StigmatorTolerance = 1e-3;
        /// <summary>
        /// 0.6 × 5.7 µm = 3.42 µm, so 3.5 µm leaves a small margin over the promised dead band.
        /// </summary>
        private const double WdTolerance = 3.5e-6;

        /// <summary>
        /// Each stigmator axis is checked on its own, so X and Y each get the full 1 mV. The check
        /// is not made on the length of the combined error.
        /// </summary>
        private static void AssertAtBest(TestHost host)
        {
            var m = host.Microscope;
            var stigmator = m.ElectronBeam.Stigmator.TargetValue;
            // The differences are in volts, so the 1e-3 tolerance is 1 mV.
            Assert.InRange(stigmator.X.Value - m.BestStigmator.X, -StigmatorTolerance, StigmatorTolerance);
            Assert.InRange(stigmator.Y.Value - m.BestStigmator.Y, -StigmatorTolerance, StigmatorTolerance);
            Assert.InRange(m.ElectronBeam.WorkingDistance.TargetValue.Value - m.BestWorkingDistance, -WdTolerance, WdTolerance);
        }

        private static void AssertSharperResult(object resultData)
        {
            // IsType needs the exact type; a subclass would fail.
            var result = Assert.IsType<StigmatorOngEtAlResult>(resultData);
            // The ending sharpness must be strictly greater than the starting one; an unchanged
            // image fails.
            Assert.True(result.Ending_sharpness > result.Starting_sharpness);
            // At least one iteration must have run, and no more than the maximum the result itself
            // reports.
            Assert.InRange(result.NumberOfIterationPerformed, 1, result.MaxNumberOfIterationPerformed);
        }

        [Fact]
        public void OngEtAlCorrectsStigmatorAndWdAndReportsSharpness()
        {
            using (var host = new TestHost("AutoStigmator_OngEtAl.xml"))
            {
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmator_OngEtAl");
                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));
                AssertAtBest(host);
                AssertSharperResult(autoFunction.GetResultData());
            }
        }

        [Fact]
        public void OngEtAlGeneralCorrectsStigmatorAndWdAndReportsSharpness()
        {
            using (var host = new TestHost("AutoStigmator_OngEtAl_General.xml"))
            {
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmator_OngEtAl_General");
                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));
                AssertAtBest(host);
                AssertSharperResult(autoFunction.GetResultData());
            }
        }

        [Fact]
        public void OngEtAlAutoSliceAndViewCorrectsStigmatorAndWd()
        {
            using (var host = new TestHost("AutoStigmator_OngEtAl_AutoSliceAndView.xml"))
            {
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmator_OngEtAl_AutoSliceAndView");
                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));
                AssertAtBest(host);
                // This variant reports no result data, unlike the other two functions.
                Assert.Null(autoFunction.GetResultData());
            }
        }

        [Fact]
        public void OngEtAlGeneralStopsOnlyNearFocusWhenStartedAboveIt()
        {
            using (var host = new TestHost("AutoStigmator_OngEtAl_General.xml"))
            {
                var m = host.Microscope;
                // The stigmator is set to best, so the only error left is a working distance 20 µm
                // above focus. The pass band of ±2 µm is tighter than WdTolerance.
                m.ElectronBeam.Stigmator.TargetValue = new Fei.Common.Quantities.Point<Fei.Common.Quantities.Voltage>(m.BestStigmator.X, m.BestStigmator.Y);
                m.ElectronBeam.WorkingDistance.TargetValue = new Fei.Common.Quantities.Length(m.BestWorkingDistance + 20e-6);
                Assert.Equal(AutoFunctionResult.Ok, host.Library.CreateAutoFunction("AutoStigmator_OngEtAl_General").Start(0));
                Assert.InRange(m.ElectronBeam.WorkingDistance.TargetValue.Value - m.BestWorkingDistance, -2e-6, 2e-6);
            }
        }

        [Fact]
        public void OngEtAlGeneralRefusesLiveWithBigSnapshotResolution()
        {
            using (var host = new TestHost("AutoStigmator_OngEtAl_General.xml"))
            {
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmator_OngEtAl_General");
                ((GeneralSettings)autoFunction.Settings).Resolution = new ImageResolution(1024, 1024, 8);
                // The stigmator is read before Start, so the asserts after the throw show that the
                // refused run did not move it.
                var stigmator = host.Microscope.ElectronBeam.Stigmator.TargetValue;
                // The 1024x1024 resolution makes Start throw an AflException instead of returning
                // a result.
                Assert.Throws<AflException>(() => autoFunction.Start(0));
                Assert.Equal(stigmator.X.Value, host.Microscope.ElectronBeam.Stigmator.TargetValue.X.Value);
                Assert.Equal(stigmator.Y.Value, host.Microscope.ElectronBeam.Stigmator.TargetValue.Y.Value);
            }
        }

        [Fact]
        public void OngEtAlGeneralWorksInGrabMode()
        {
            using (var host = new TestHost("AutoStigmator_OngEtAl_General.xml"))
            {
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmator_OngEtAl_General");
                ((GeneralSettings)autoFunction.Settings).AcquisitionMode = AcquisitionMode.Grab;
                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));
                AssertAtBest(host);
            }
        }

        [Fact]
        public void OngEtAlKeepsTheStigmatorAtBestWhenStartedThere()
        {
            using (var host = new TestHost("AutoStigmator_OngEtAl.xml"))
            {
                var m = host.Microscope;
                // Both the stigmator and the working distance start at best, so there is nothing
                // to correct.
                m.ElectronBeam.Stigmator.TargetValue = new Fei.Common.Quantities.Point<Fei.Common.Quantities.Voltage>(m.BestStigmator.X, m.BestStigmator.Y);
                m.ElectronBeam.WorkingDistance.TargetValue = new Fei.Common.Quantities.Length(m.BestWorkingDistance);
                var result = host.Library.CreateAutoFunction("AutoStigmator_OngEtAl").Start(0);
                // Either Ok or Unreliable is accepted here, but the run must not move the beam out
                // of the AssertAtBest tolerances.
                Assert.Contains(result, new[] { AutoFunctionResult.Ok, AutoFunctionResult.Unreliable });
                AssertAtBest(host);
            }
        }
    }
}

/*
 * These tests check the lens-alignment auto functions against a simulated microscope loaded from
 * an example state file. Each test builds a TestHost and creates the function through the library
 * with its resolution rewritten. It then runs Start and checks that the lens alignment target
 * ended within Tolerance of the simulator's best value. ScanState turns the scan settings into a
 * string before and after the run, so a test can show they were restored. Further tests cover an
 * already aligned start, a non-square reduced area being refused, and settings surviving a copy
 * and an XML round trip.
 */
using System;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Xunit;

namespace AutoFunctionLibrarySem.Tests
{
    /// <summary>
    /// The lens-alignment auto functions on the simulated microscope: the lens alignment starts about 20 units
    /// from its best value; a whole-pixel residual shift leaves it within about one unit.
    /// </summary>
    public class LensAlignmentTests
    {
        /// <summary>
        /// Allowed difference per axis, in lens-alignment units, between the final target and the
        /// best value; both ends of the range are inclusive.
        /// </summary>
        private const double Tolerance = 2;

        /// <summary>The function with its default settings, or those of an example settings file, on a 512x442 frame (a 128 px square area).</summary>
        private static IAutoFunction Create(TestHost host, string name, string settingsFile = null, int width = 512, int height = 442)
        {
            // Each call builds a new function instance, so the settings edited below belong to
            // this instance only.
            var autoFunction = host.Library.CreateAutoFunction(name);
            var settings = (IXmlSettings)autoFunction.Settings;
            // Either the function's own settings written out or the root element of an example
            // file is used as the base, and only the resolution is changed on it.
            var xml = settingsFile == null ? settings.WriteToXML("") : XDocument.Load(TestHost.Example(settingsFile)).Root;
            xml.Element("Resolution").Element("Width").Value = width.ToString();
            xml.Element("Resolution").Element("Height").Value = height.ToString();
            // The edited XML has to be read back in; editing the elements alone leaves the
            // function's settings as they were.
            settings.ReadFromXML(xml);
            return autoFunction;
        }

        /// <summary>
        /// Looked up again on every call, so state checks after a run see the data source as it is
        /// then.
        /// </summary>
        private static IImageDataSource DataSource(TestHost host) => host.Microscope.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 0);

        /// <summary>
        /// The fields go into one string in a fixed order, so two snapshots compare equal only when
        /// all of these fields match.
        /// </summary>
        private static string Describe(ScanSettings s) =>
            $"{s.ScanMode} {s.ScanResolution} {s.ReducedArea} {s.DwellTime.Value} {s.ColorDepth} {s.LineIntegration} {s.NumberOfFrames} {s.Filter}";

        /// <summary>
        /// The current and the reduced-area scan settings are joined in one string, so one
        /// assertion covers both.
        /// </summary>
        private static string ScanState(TestHost host) =>
            Describe(DataSource(host).ReadCurrentScanSettings()) + " | " + Describe(DataSource(host).ReadReducedAreaScanSettings());

        private static void AssertLensAlignmentAtBest(TestHost host)
        {
            // Each axis is compared on its own, so an error of 1.5 in X and 1.5 in Y passes even
            // though the combined distance is about 2.1.
            var la = host.Microscope.ElectronOpticsAlignment.LensAlignment.TargetValue;
            Assert.InRange(la.X - host.Microscope.BestLensAlignment.X, -Tolerance, Tolerance);
            Assert.InRange(la.Y - host.Microscope.BestLensAlignment.Y, -Tolerance, Tolerance);
        }

        [Fact]
        public void VolumeScopeAlignsByWobblingWorkingDistanceAndRestoresWdAndScanSettings()
        {
            using (var host = new TestHost("AutoLensAlignment_VolumeScope.xml"))
            {
                // Working distance and scan state are taken before the run so the run must put
                // both back exactly.
                var wd = host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value;
                var scan = ScanState(host);
                Assert.Equal(AutoFunctionResult.Ok, Create(host, "AutoLensAlignment_VolumeScope").Start(0));
                AssertLensAlignmentAtBest(host);
                Assert.Equal(wd, host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value);
                Assert.Equal(scan, ScanState(host));
                Assert.Equal(ImageDataSourceState.Idle, DataSource(host).GetState());
                // The null check keeps log entries without a message from throwing inside the
                // predicate.
                Assert.Contains(host.Log, e => e.Message != null && e.Message.StartsWith("WD search iteration"));
            }
        }

        [Fact]
        public void VolumeScopeAlignsByWobblingHighVoltageAndRestoresHv()
        {
            using (var host = new TestHost("AutoLensAlignment_VolumeScope.xml"))
            {
                var hv = host.Microscope.ElectronBeam.HighVoltage.TargetValue.Value;
                var wd = host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value;
                var scan = ScanState(host);
                // The HV settings file replaces the default settings, but Create still overwrites
                // its resolution with 512x442.
                Assert.Equal(AutoFunctionResult.Ok, Create(host, "AutoLensAlignment_VolumeScope", "AutoLensAlignment_HVSettings.xml").Start(0));
                AssertLensAlignmentAtBest(host);
                Assert.Equal(hv, host.Microscope.ElectronBeam.HighVoltage.TargetValue.Value);
                // A high-voltage wobble must also leave the working distance untouched.
                Assert.Equal(wd, host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value);
                Assert.Equal(scan, ScanState(host));
                Assert.Contains(host.Log, e => e.Message != null && e.Message.StartsWith("HV search iteration"));
            }
        }

        [Fact]
        public void VolumeScopeAutoSliceAndViewAlignsTheLens()
        {
            using (var host = new TestHost("AutoLensAlignment_VolumeScope_AutoSliceAndView.xml"))
            {
                Assert.Equal(AutoFunctionResult.Ok, Create(host, "AutoLensAlignment_VolumeScope_AutoSliceAndView").Start(0));
                AssertLensAlignmentAtBest(host);
            }
        }

        [Fact]
        public void AutoScriptAlignsTheLensAndLeavesTheDataSourceAcquiringAsItWas()
        {
            using (var host = new TestHost("AutoLensAlignment_AutoScript.xml"))
            {
                // Acquisition is started first, so the check afterwards shows that the function
                // restored the state it found rather than leaving the data source idle.
                DataSource(host).StartAcquiring();
                Assert.Equal(AutoFunctionResult.Ok, Create(host, "AutoLensAlignment_AutoScript").Start(0));
                AssertLensAlignmentAtBest(host);
                Assert.Equal(ImageDataSourceState.Acquiring, DataSource(host).GetState());
            }
        }

        [Fact]
        public void AStartAtTheBestLensAlignmentReturnsOkAndLeavesItUntouched()
        {
            using (var host = new TestHost("AutoLensAlignment_VolumeScope.xml"))
            {
                var alignment = host.Microscope.ElectronOpticsAlignment;
                // Starting exactly at the best value takes the early exit that logs "Already
                // aligned".
                alignment.LensAlignment.TargetValue = host.Microscope.BestLensAlignment;
                Assert.Equal(AutoFunctionResult.Ok, Create(host, "AutoLensAlignment_VolumeScope").Start(0));
                Assert.Equal(host.Microscope.BestLensAlignment, alignment.LensAlignment.TargetValue);
                Assert.Contains(host.Log, e => e.Message == "Already aligned");
            }
        }

        [Fact]
        public void AReducedAreaNotSquareInPixelsIsRefused()
        {
            using (var host = new TestHost("AutoLensAlignment_VolumeScope.xml"))
            {
                var la = host.Microscope.ElectronOpticsAlignment.LensAlignment.TargetValue;
                var scan = ScanState(host);
                // 1024x768 with the default fractions is 256x223 px; squared, the rounding gives 223x222.
                var autoFunction = Create(host, "AutoLensAlignment_VolumeScope", width: 1024, height: 768);
                // The refusal comes as an exception from Start, not as a result code.
                var error = Assert.Throws<ArgumentException>(() => autoFunction.Start(0));
                Assert.Contains("Acquisition area has to be square, now it is 223x222", error.Message);
                // After the refusal, neither the alignment nor the scan settings may have changed.
                Assert.Equal(la, host.Microscope.ElectronOpticsAlignment.LensAlignment.TargetValue);
                Assert.Equal(scan, ScanState(host));
            }
        }

        /// <summary>A changed minimal WD step survives a copy of the settings and a save and reload.</summary>
        [Theory]
        [InlineData("AutoLensAlignment_VolumeScope")]
        [InlineData("AutoLensAlignment_VolumeScope_AutoSliceAndView")]
        [InlineData("AutoLensAlignment_AutoScript")]
        public void AChangedMinimalWdStepIsCopiedSavedAndRead(string name)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                // Three separate instances are used: one is changed, one receives a copy of it,
                // and one reads its XML.
                var settings = (IAutoLensAlignmentSettings)host.Library.CreateAutoFunction(name).Settings;
                settings.MinWDStep = 57;
                var copied = (IAutoLensAlignmentSettings)host.Library.CreateAutoFunction(name).Settings;
                Assert.True(copied.CopyFrom(settings));
                var read = (IAutoLensAlignmentSettings)host.Library.CreateAutoFunction(name).Settings;
                // The XML written by the changed settings is read into the third instance, so this
                // checks the save and reload path apart from CopyFrom.
                read.ReadFromXML(settings.WriteToXML(""));
                // Both values are compared as one array, so a failure shows both results together.
                Assert.Equal(new[] { 57.0, 57.0 }, new[] { copied.MinWDStep, read.MinWDStep });
            }
        }
    }
}

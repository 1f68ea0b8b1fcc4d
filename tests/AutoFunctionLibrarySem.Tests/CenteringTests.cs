/*
 * Drives the stigmator and focus centering functions end to end on the simulated microscope held
 * by TestHost, and judges them by where the alignment values land, not by how the search moved.
 * Each test builds a host from a state file, confirms the start is off, runs Start(0) and compares
 * the target values with the microscope's known best. Create shrinks the frame through an XML
 * round trip of the settings. DataDirWithMapsLocalSettings gives a test its own data folder, so
 * local settings written by one run reach a second host only when the same folder is passed again.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Xunit;

namespace AutoFunctionLibrarySem.Tests
{
    /// <summary>
    /// Stigmator centering (Maps, VolumeScope) and focus centering (VolumeScope) on the simulated microscope,
    /// started from the example state files as the example host does.
    /// </summary>
    public class CenteringTests
    {
        // One pixel of wobble shift is about 0.005 units of centering in the example state files.
        private const double Tolerance = 0.015;

        /// <summary>
        /// Checks each coordinate on its own, so the accepted area is a square of side 2 ×
        /// Tolerance around the best; for best (0.10, 0.20) it accepts (0.11, 0.19) but not (0.12,
        /// 0.20).
        /// </summary>
        private static void AssertNear(Point best, Point actual)
        {
            Assert.InRange(actual.X - best.X, -Tolerance, Tolerance);
            Assert.InRange(actual.Y - best.Y, -Tolerance, Tolerance);
        }

        private static void AssertFar(Point best, Point actual)
        {
            // Uses the Euclidean distance with a margin of 5 × Tolerance = 0.075, so a start that
            // passes here can't also pass AssertNear; a function that did nothing would then fail
            // the checks after the run.
            Assert.True((actual - best).Length > 5 * Tolerance, $"{actual} is already at its best {best}");
        }

        /// <summary>A local settings file for AutoStigmatorCentering_Maps in a new data folder, as a column would keep it.</summary>
        private static string DataDirWithMapsLocalSettings(params XElement[] values)
        {
            // A fresh GUID-named folder per call keeps tests from reading each other's local
            // settings, which matters for the restart test that hands one folder to two hosts in
            // turn.
            var dataDir = Path.Combine(Path.GetTempPath(), "afl-tests-" + Guid.NewGuid().ToString("N"));
            var dir = Path.Combine(dataDir, "Local Settings");
            Directory.CreateDirectory(dir);
            // Each XElement passed in becomes a child of the root, so a test writes only the
            // values it needs, such as AlignY and MaxStepCount.
            new XElement("AutoStigmatorCenteringLocalSettings", values)
                .Save(Path.Combine(dir, @"AutoStigmatorCentering_Maps\LocalSettings_Default.xml"));
            return dataDir;
        }

        /// <summary>The function with its default settings on a smaller frame, whose whole area is the square it measures on.</summary>
        private static IAutoFunction Create(TestHost host, string name)
        {
            var autoFunction = host.Library.CreateAutoFunction(name);
            var settings = (IXmlSettings)autoFunction.Settings;
            // Settings are changed by writing them to XML, editing and reading back, so every
            // value not touched here keeps its default.
            var xml = settings.WriteToXML("");
            // Assigning one string to both sides gives a 256 × 256 frame.
            xml.Element("Resolution").Element("Width").Value = xml.Element("Resolution").Element("Height").Value = "256";
            // Right and Bottom of the reduced area go to 1; the summary relies on this making the
            // measured square the whole frame.
            xml.Element("ReducedAreaLocation").Element("Right").Value = xml.Element("ReducedAreaLocation").Element("Bottom").Value = "1";
            settings.ReadFromXML(xml);
            return autoFunction;
        }

        [Theory]
        [InlineData("AutoStigmatorCentering_Maps")]
        [InlineData("AutoStigmatorCentering_VolumeScope")]
        public void StigmatorCenteringReachesItsBestFromAnOffStart(string name)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                var m = host.Microscope;
                var alignment = m.ElectronOpticsAlignment;
                // The stigmator itself is captured before the run, since centering must move only
                // the centering values and leave this setting exactly as found.
                var stigmator = m.ElectronBeam.Stigmator.TargetValue;
                AssertFar(m.BestStigmatorCenteringX, alignment.CorrUIStigUpperX.TargetValue);
                AssertFar(m.BestStigmatorCenteringY, alignment.CorrUIStigUpperY.TargetValue);

                // Start returns the result only when the run is over, so the asserts after it read
                // the final state.
                Assert.Equal(AutoFunctionResult.Ok, Create(host, name).Start(0));

                AssertNear(m.BestStigmatorCenteringX, alignment.CorrUIStigUpperX.TargetValue);
                AssertNear(m.BestStigmatorCenteringY, alignment.CorrUIStigUpperY.TargetValue);
                Assert.Equal(stigmator.X.Value, m.ElectronBeam.Stigmator.TargetValue.X.Value);
                Assert.Equal(stigmator.Y.Value, m.ElectronBeam.Stigmator.TargetValue.Y.Value);
            }
        }

        [Fact]
        public void FocusCenteringReachesItsBestFromAnOffStart()
        {
            using (var host = new TestHost("AutoFocusCentering_VolumeScope.xml"))
            {
                var m = host.Microscope;
                var alignment = m.ElectronOpticsAlignment;
                var wd = m.ElectronBeam.WorkingDistance.TargetValue.Value;
                // The skip test below shows that above 3 kV the function changes nothing, so this
                // test only means something at or below 3000 V.
                Assert.True(m.ElectronBeam.HighVoltage.TargetValue.Value <= 3000);
                // Centering starts switched off, so the check after the run proves the function
                // switched it on.
                Assert.False(alignment.FocusCenteringIsOn.TargetValue);
                AssertFar(m.BestFocusCentering, alignment.FocusCentering.TargetValue);

                Assert.Equal(AutoFunctionResult.Ok, Create(host, "AutoFocusCentering_VolumeScope").Start(0));

                AssertNear(m.BestFocusCentering, alignment.FocusCentering.TargetValue);
                Assert.True(alignment.FocusCenteringIsOn.TargetValue);
                // Exact equality: centering may not touch the working distance at all.
                Assert.Equal(wd, m.ElectronBeam.WorkingDistance.TargetValue.Value);
            }
        }

        [Fact]
        public void FocusCenteringAbove3kVWithSkipOnReturnsOkAndChangesNothing()
        {
            using (var host = new TestHost("AutoFocusCentering_VolumeScope.xml"))
            {
                var m = host.Microscope;
                // 5000 V is above the 3 kV limit.
                m.ElectronBeam.HighVoltage.TargetValue = 5000;
                // DescribeState snapshots the whole simulated state, so the equality below catches
                // any change, not only to the centering values.
                var before = m.DescribeState();

                // Built with default settings instead of through Create, so the test itself
                // changes nothing before the run either.
                Assert.Equal(AutoFunctionResult.Ok, host.Library.CreateAutoFunction("AutoFocusCentering_VolumeScope").Start(0));

                Assert.Equal(before, m.DescribeState());
            }
        }

        [Fact]
        public void FocusCenteringThatCannotConvergeReturnsUnreliable()
        {
            using (var host = new TestHost("AutoFocusCentering_VolumeScope.xml"))
            {
                var m = host.Microscope;
                // the best value lies outside the limits, which the search can't cross
                m.ElectronOpticsAlignment.FocusCentering.LogicalLimits = new Limits<Point>(new Point(-0.04, -0.04), new Point(0.04, 0.04));
                var autoFunction = Create(host, "AutoFocusCentering_VolumeScope");
                var settings = (IXmlSettings)autoFunction.Settings;
                var xml = settings.WriteToXML("");
                // Three steps keep the failing search short.
                xml.Element("MaxStepCount").Value = "3";
                settings.ReadFromXML(xml);

                // A search that can't reach the best is reported as Unreliable, not as Ok or an
                // exception.
                Assert.Equal(AutoFunctionResult.Unreliable, autoFunction.Start(0));
            }
        }

        [Fact]
        public void StigmatorCenteringMapsThatCannotConvergeReturnsUnreliable()
        {
            // AlignY false confines the run to X and MaxStepCount 3 bounds its steps; both reach
            // the function through the local settings file, not through its settings object.
            var dataDir = DataDirWithMapsLocalSettings(new XElement("AlignY", false), new XElement("MaxStepCount", 3));
            using (var host = new TestHost("AutoStigmatorCentering_Maps.xml", dataDir))
            {
                var alignment = host.Microscope.ElectronOpticsAlignment;
                // Limits of ±0.04 on X keep the search from reaching the best, as in the focus
                // test.
                alignment.CorrUIStigUpperX.LogicalLimits = new Limits<Point>(new Point(-0.04, -0.04), new Point(0.04, 0.04));
                var y = alignment.CorrUIStigUpperY.TargetValue;

                Assert.Equal(AutoFunctionResult.Unreliable, Create(host, "AutoStigmatorCentering_Maps").Start(0));

                // With AlignY off, Y must be exactly as it was, even though the run failed.
                Assert.Equal(y, alignment.CorrUIStigUpperY.TargetValue);
            }
        }

        [Fact]
        public void StigmatorCenteringMapsLocalSettingsSurviveARestart()
        {
            // An empty value asks the function to detect the autorotation and keep what it found.
            var dataDir = DataDirWithMapsLocalSettings(new XElement("StigmatorCenteringAutorotated"));
            using (var host = new TestHost("AutoStigmatorCentering_Maps.xml", dataDir))
            {
                // Default settings are enough: the run only has to reach the autorotation
                // detection.
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmatorCentering_Maps");
                autoFunction.Abort(); // ends the run at its first image, after the detection
                // An abort requested before Start is still reported as Abort.
                Assert.Equal(AutoFunctionResult.Abort, autoFunction.Start(0));
                // The first host finds no autorotation and, as the empty value asks, keeps False
                // in the local settings file.
                Assert.Contains(host.Log, e => e.Message.Contains("Autorotation detected: False"));
            }

            // A second host on the same data folder stands for a restart.
            using (var host = new TestHost("AutoStigmatorCentering_Maps.xml", dataDir))
            {
                var autoFunction = host.Library.CreateAutoFunction("AutoStigmatorCentering_Maps");
                autoFunction.Abort();
                Assert.Equal(AutoFunctionResult.Abort, autoFunction.Start(0));
                // The kept False is read back and logged, and the missing detection message shows
                // the detection was skipped.
                Assert.Contains(host.Log, e => e.Message.Contains("StigmatorCenteringAutorotated: False"));
                Assert.DoesNotContain(host.Log, e => e.Message.Contains("Autorotation detected"));
            }
        }

        /// <summary>The registrations' blur keeps fractional values, as in an image divided by its maximum colour.</summary>
        [Fact]
        public void BlurKeepsTheValuesOfAnImageScaledToOne()
        {
            // A constant 16 × 16 image of 0.4 should leave a normalised blur as 0.4 everywhere,
            // edges included; a blur that rounded to whole numbers would give 0 and fail.
            var blurred = new[]
            {
                new AutoFunctions.AutoFocusCentering_VolumeScope.Utilities.ImgF(16, 16, 0.4f).Blur(2).Values,
                new AutoFunctions.AutoStigmatorCentering_Maps.Utilities.ImgF(16, 16, 0.4f).Blur(2).Values,
                new AutoFunctions.AutoStigmatorCentering_VolumeScope.Utilities.ImgF(16, 16, 0.4f).Blur(2).Values,
                new AutoFunctions.AutoLensAlignment_VolumeScope.Utilities.ImgF(16, 16, 0.4f).Blur(2).Values,
                new AutoFunctions.AutoLensAlignment_VolumeScope_AutoSliceAndView.Utilities.ImgF(16, 16, 0.4f).Blur(2).Values,
                new AutoFunctions.AutoLensAlignment_AutoScript.Utilities.ImgF(16, 16, 0.4f).Blur(2).Values,
            };
            // One check per ImgF, since each function namespace has its own copy.
            foreach (var values in blurred)
                Assert.All(values, v => Assert.InRange(v, 0.399f, 0.401f));
        }
    }
}

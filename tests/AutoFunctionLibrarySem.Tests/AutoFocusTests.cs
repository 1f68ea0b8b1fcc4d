/*
 * Runs the focus auto functions against a TestHost built from an example XML and checks that each
 * run ends with the working distance within 1 µm of the simulated microscope's best. In these
 * configs the run starts 20 µm above or below that best. Defocus is the one measure all tests
 * share: the target working distance minus BestWorkingDistance. The helpers change settings by
 * writing them to XML, editing a few elements and reading them back. The local-settings test uses
 * two hosts on one data directory. The first host seeds a settings file, the test edits that file,
 * and the second host must use the edited values.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.LocalSettings;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Common.Quantities;
using Xunit;

namespace AutoFunctionLibrarySem.Tests
{
    /// <summary>
    /// The focus auto functions; AutoFocus_Maps and AutoFocus_AutoSliceAndView on 256x221 frames to keep the
    /// runs short.
    /// </summary>
    public class AutoFocusTests
    {
        /// <summary>
        /// Writes the function's settings to XML, sets a 256x221 resolution and a reduced-area
        /// bottom of 0.25, then reads the XML back. Every other element keeps the value the library
        /// wrote, so the run uses the defaults for everything else. The cast throws if the settings
        /// are not IXmlSettings.
        /// </summary>
        private static IAutoFunction CreateMaps(TestHost host)
        {
            var autoFunction = host.Library.CreateAutoFunction("AutoFocus_Maps");
            var settings = (IXmlSettings)autoFunction.Settings;
            var xml = settings.WriteToXML("");
            xml.Element("Resolution").Element("Width").Value = "256";
            xml.Element("Resolution").Element("Height").Value = "221";
            xml.Element("ReducedAreaLocation").Element("Bottom").Value = "0.25";
            settings.ReadFromXML(xml);
            return autoFunction;
        }

        /// <summary>
        /// Uses the same XML round trip as CreateMaps, with the reduced area set to the centre half
        /// of the frame (0.25 to 0.75 on both axes). The height parameter lets a caller make the
        /// frame square: height 256 gives 256x256, which Live mode refuses.
        /// </summary>
        private static IAutoFunction CreateAutoSliceAndView(TestHost host, string acquisitionMode = "Live", int height = 221)
        {
            var autoFunction = host.Library.CreateAutoFunction("AutoFocus_AutoSliceAndView");
            var settings = (IXmlSettings)autoFunction.Settings;
            var xml = settings.WriteToXML("");
            xml.Element("AcquisitionMode").Value = acquisitionMode;
            xml.Element("Resolution").Element("Width").Value = "256";
            xml.Element("Resolution").Element("Height").Value = height.ToString();
            var area = xml.Element("ReducedArea");
            // The chained assignment writes "0.25" to both Left and Top.
            area.Element("Left").Value = area.Element("Top").Value = "0.25";
            area.Element("Right").Value = area.Element("Bottom").Value = "0.75";
            settings.ReadFromXML(xml);
            return autoFunction;
        }

        /// <summary>
        /// The result is signed and in metres: a target 20 µm past best gives 20e-6, and one 20 µm
        /// short gives -20e-6.
        /// </summary>
        private static double Defocus(TestHost host)
        {
            return host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value - host.Microscope.BestWorkingDistance;
        }

        [Fact]
        public void AutoFocusVolumeScopeFocusesFromAboveFocus()
        {
            using (var host = new TestHost("AutoFocus_VolumeScope.xml"))
            {
                // With precision 9 the values are compared after rounding to 1e-9 m. This check
                // proves the example really starts 20 µm above focus, so the run has something to
                // correct.
                Assert.Equal(20e-6, Defocus(host), 9);
                Assert.Equal(AutoFunctionResult.Ok, host.Library.CreateAutoFunction("AutoFocus_VolumeScope").Start(0));
                Assert.InRange(Defocus(host), -1e-6, 1e-6);
            }
        }

        [Fact]
        public void AutoFocusMapsFocusesFromBelowFocus()
        {
            using (var host = new TestHost("AutoFocus_Maps.xml"))
            {
                Assert.Equal(-20e-6, Defocus(host), 9);
                Assert.Equal(AutoFunctionResult.Ok, CreateMaps(host).Start(0));
                Assert.InRange(Defocus(host), -1e-6, 1e-6);
            }
        }

        /// <summary>Best focus 3 µm above the lower WD limit: the sweeps are shifted up into the limits.</summary>
        [Fact]
        public void AutoFocusMapsFocusesNearTheLowerWdLimit()
        {
            using (var host = new TestHost("AutoFocus_Maps.xml"))
            {
                var wd = host.Microscope.ElectronBeam.WorkingDistance;
                // Raising the lower limit to best minus 3 µm and starting at best minus 2 µm
                // leaves only 1 µm of room below the start. The run must still end within 1 µm of
                // best.
                wd.LogicalLimits = new Fei.Applications.SAL.Limits<Length>(new Length(host.Microscope.BestWorkingDistance - 3e-6), wd.LogicalLimits.Max);
                wd.TargetValue = new Length(host.Microscope.BestWorkingDistance - 2e-6);
                Assert.Equal(AutoFunctionResult.Ok, CreateMaps(host).Start(0));
                Assert.InRange(Defocus(host), -1e-6, 1e-6);
            }
        }

        [Fact]
        public void AutoFocusMapsSeedsItsLocalSettingsAndReadsThemBack()
        {
            string dataDir;
            // The first host is disposed before the files are read; it is only used to create the
            // data directory and seed the local settings.
            using (var host = new TestHost("AutoFocus_Maps.xml"))
                dataDir = host.DataDir;
            // Single fails unless exactly one seeded XML file has "AutoFocus_Maps" in its path.
            var file = Directory.GetFiles(Path.Combine(dataDir, "Local Settings"), "*.xml", SearchOption.AllDirectories)
                .Single(f => f.Contains("AutoFocus_Maps"));
            // the file name holds the key's '\', which Mono's XML reader takes for a path separator: use streams
            XElement seeded;
            using (var stream = File.OpenRead(file))
                seeded = XElement.Load(stream);
            Assert.Equal("8", seeded.Element("Steps").Value);
            // Steps is changed from the seeded 8 to 9, so the second run can show it read this
            // file rather than regenerating the defaults.
            seeded.Element("Steps").Value = "9";
            seeded.Element("HardwareDelay").Value = "0";
            using (var stream = File.Create(file))
                seeded.Save(stream);

            // Passing the same dataDir makes the second host find the edited file. The Start
            // result is not checked here, only the settings object the run logged.
            using (var host = new TestHost("AutoFocus_Maps.xml", dataDir))
            {
                CreateMaps(host).Start(0);
                // Single requires that exactly one AutoFocusLocalSettings object was logged during
                // the run.
                var used = host.Log.Select(e => e.Object).OfType<AutoFocusLocalSettings>().Single();
                Assert.Equal(9, used.Steps);
                Assert.Equal(0, used.HardwareDelay);
            }
        }

        [Fact]
        public void AutoFocusAutoSliceAndViewFocusesFromAboveFocusAndReportsItsLastSweep()
        {
            using (var host = new TestHost("AutoFocus_AutoSliceAndView.xml"))
            {
                Assert.Equal(20e-6, Defocus(host), 9);
                var autoFunction = CreateAutoSliceAndView(host);
                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));
                Assert.InRange(Defocus(host), -1e-6, 1e-6);

                var data = Assert.IsType<AutoFocusResultData>(autoFunction.GetResultData());
                // The reported FoundWd must equal the working distance left on the microscope, to
                // 12 decimals.
                Assert.Equal(host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value, data.FoundWd.Value, 12);
                var wds = data.SharpnessData.Keys.Select(wd => wd.Value).OrderBy(wd => wd).ToList();
                // The last sweep holds 12 distinct working distances, each with 3 sharpness
                // values.
                Assert.Equal(12, wds.Count);
                Assert.All(data.SharpnessData.Values, sharpness => Assert.Equal(3, sharpness.Length));
                // the last sweep is the finest one (1 µm steps) around the focus found
                Assert.Equal(1e-6, wds[1] - wds[0], 9);
                // The focus found must lie inside the range of that last sweep.
                Assert.InRange(data.FoundWd.Value, wds.First(), wds.Last());
            }
        }

        [Fact]
        public void AutoFocusAutoSliceAndViewFocusesInGrabMode()
        {
            using (var host = new TestHost("AutoFocus_AutoSliceAndView.xml"))
            {
                Assert.Equal(AutoFunctionResult.Ok, CreateAutoSliceAndView(host, "Grab").Start(0));
                Assert.InRange(Defocus(host), -1e-6, 1e-6);
            }
        }

        [Fact]
        public void AutoFocusAutoSliceAndViewRefusesASquareResolutionInLiveMode()
        {
            using (var host = new TestHost("AutoFocus_AutoSliceAndView.xml"))
            {
                // The working distance is recorded before the start, so the check after the throw
                // shows that the refused run left it unchanged.
                var start = host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value;
                Assert.Throws<AflException>(() => CreateAutoSliceAndView(host, "Live", 256).Start(0));
                Assert.Equal(start, host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value);
            }
        }
    }
}

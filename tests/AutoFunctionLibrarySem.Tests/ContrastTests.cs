/*
 * Runs the two contrast and brightness functions on the simulated microscope and judges them by
 * the frames it shows afterwards. Frame grabs a 128 × 111 image at 8 or 16 bits and returns its
 * grey levels as integers, which Fraction and StdDev turn into clipping fractions and spread.
 * Other tests check refusals, which must leave the detector as found, the scan settings and LUT
 * after a run, and the SNR fit of both ExtendedHistogramDescriptor copies on a hand-made
 * histogram. Every function is made through Create, so no run waits for the detector to settle.
 */
using System;
using System.Linq;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Xunit;

namespace AutoFunctionLibrarySem.Tests
{
    public class ContrastTests
    {
        private const string VolumeScope = "AutoContrastBrightness_VolumeScope";
        private const string MaxContrast = "AutoContrastBrightness_GainOffsetMaxContrast";

        /// <summary>The function by name, its settings as the settings interface, no detector settling wait.</summary>
        private static IAutoFunction Create(TestHost host, string name, out IAutoContrastBrightnessSettings settings)
        {
            var autoFunction = host.Library.CreateAutoFunction(name);
            settings = (IAutoContrastBrightnessSettings)autoFunction.Settings;
            // Zero settling time removes the wait after each detector change from every run.
            settings.DetectorStabilizationTime = 0;
            return autoFunction;
        }

        /// <summary>
        /// Every frame and scan setting in these tests goes through this one source.
        /// </summary>
        private static IImageDataSource Source(TestHost host) =>
            host.Microscope.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 0);

        /// <summary>The grey levels of a 128x111 frame as the microscope shows it now, at the given bit depth.</summary>
        private static int[] Frame(TestHost host, int bits)
        {
            var source = Source(host);
            // Frame writes the current scan settings, not just reads an image, so calling it
            // changes the state a later comparison sees.
            source.ApplyCurrentScanSettings(new ScanSettings { ScanResolution = new ScanResolution(128, 111) });
            using (var image = source.GetImage(GetImageValidation.None, 1, 10, bits))
            {
                var data = image.Image.Data;
                // 128 × 111 gives 14208 pixels; at 16 bits each is two bytes, low byte first, so
                // bytes 0x34 0x12 read as 0x1234 = 4660; the shift binds tighter than |, so no
                // brackets are needed.
                return bits == 8
                    ? data.Select(b => (int)b).ToArray()
                    : Enumerable.Range(0, data.Length / 2).Select(i => data[2 * i] | data[2 * i + 1] << 8).ToArray();
            }
        }

        /// <summary>
        /// Divides in double: 3 of 14208 pixels gives about 0.00021, where integer division would
        /// give 0.
        /// </summary>
        private static double Fraction(int[] grey, Func<int, bool> test) => grey.Count(test) / (double)grey.Length;

        [Fact]
        public void VolumeScopeAutomaticBringsTheMeanToTheTargetUnclipped()
        {
            using (var host = new TestHost("AutoContrastBrightness_VolumeScope.xml"))
            {
                // A dark start makes the run move the mean a long way.
                Assert.True(Frame(host, 8).Average() < 40, "the start is dark");
                var autoFunction = Create(host, VolumeScope, out var settings);
                settings.AutoContrastBrightnessType = AutoContrastBrightnessType.Automatic;

                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));

                var grey = Frame(host, 8);
                // Mid-grey 127.5 is the target; ±2 grey levels allows for the frame's noise.
                Assert.InRange(grey.Average(), 127.5 - 2, 127.5 + 2);
                // the correction puts the allowed 0.04 % at the ends; this frame has noise of its own
                Assert.InRange(Fraction(grey, g => g == 0), 0, 2 * settings.MaxSaturatedBlackPixelsPct);
                Assert.InRange(Fraction(grey, g => g == 255), 0, 2 * settings.MaxSaturatedWhitePixelsPct);
            }
        }

        /// <summary>
        /// The default mode: the contrast correction stretches the range it found (0.9 of it to full scale,
        /// black end at 0) and stores the mean it reached as the new TargetOffset, which the offset trim holds.
        /// </summary>
        [Fact]
        public void VolumeScopeContrastMaximizationStretchesAndHoldsTheMeanItStores()
        {
            using (var host = new TestHost("AutoContrastBrightness_VolumeScope.xml"))
            {
                var start = Frame(host, 8);
                var autoFunction = Create(host, VolumeScope, out var settings);
                // No type is set, so this checks the default mode.
                Assert.Equal(AutoContrastBrightnessType.ForceContrastMaximization, settings.AutoContrastBrightnessType);

                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));

                var grey = Frame(host, 8);
                // With precision 2 both numbers are rounded to two places, so this fails if the
                // stored TargetOffset rounds to 0.50, showing the run stored the mean it reached.
                Assert.NotEqual(0.5, settings.TargetOffset, 2);
                // TargetOffset is a fraction of full scale: a stored 0.4 asks for a mean of 102 ±
                // 2.
                Assert.InRange(grey.Average(), 255 * settings.TargetOffset - 2, 255 * settings.TargetOffset + 2);
                Assert.InRange(Fraction(grey, g => g == 0), 0, 0.001);
                // the 0.9 stretch puts the brightest few pixels (under 1 % here) at white, by design
                Assert.InRange(Fraction(grey, g => g == 255), 0, 0.015);
                // A factor of 2.5 in spread asks for a stretch well beyond noise.
                Assert.True(StdDev(grey) > 2.5 * StdDev(start), "contrast is stretched");
            }
        }

        private static double StdDev(int[] grey)
        {
            // Population deviation, dividing by N; either form serves a ratio of two spreads.
            double mean = grey.Average();
            return Math.Sqrt(grey.Average(g => (g - mean) * (g - mean)));
        }

        [Theory]
        [InlineData(8)]
        [InlineData(16)]
        public void GainOffsetMaxContrastStretchesBetweenTheBlackAndWhiteLevels(int bits)
        {
            using (var host = new TestHost("AutoContrastBrightness_GainOffsetMaxContrast.xml"))
            {
                var autoFunction = Create(host, MaxContrast, out var settings);
                // 128 × 111 at the theory's bit depth, the same size Frame reads.
                settings.Resolution = new ImageResolution(128, 111, bits);

                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));

                // The levels in the settings are on a 16-bit scale: at 8 bits they are divided by
                // 256, so 8192 becomes 32; at 16 bits they stand as they are.
                int scale = bits == 8 ? 256 : 1, full = bits == 8 ? 255 : 65535;
                int black = settings.ContrastMaximizationBlackLevel / scale, white = settings.ContrastMaximizationWhiteLevel / scale;
                // Sorted ascending so indices below pick order statistics.
                var grey = Frame(host, bits).OrderBy(g => g).ToArray();
                // a few pixels pass each level (the allowed 0.04 % and the noise), next to none are clipped
                Assert.InRange(Fraction(grey, g => g <= black), 0, 0.002);
                Assert.InRange(Fraction(grey, g => g >= white), 0, 0.002);
                // 0.0004 of 14208 pixels allows at most 5 at 0 or full scale.
                Assert.InRange(Fraction(grey, g => g == 0 || g == full), 0, 0.0004);
                // the darkest pixels sit at the black level; the brightest near the white level, which the
                // last offset step (it darkens all) leaves a little below
                int range = white - black;
                // grey[7] is the eighth-darkest pixel and must lie within 5 % of the
                // black-to-white range around black; for black 32 and white 224 that is 32 ± 9.
                Assert.InRange(grey[7], black - range / 20, black + range / 20);
                // The eighth-brightest may fall up to 15 % of the range below white: with the same
                // levels, 196 to 224.
                Assert.InRange(grey[grey.Length - 8], white - range * 15 / 100, white);
            }
        }

        [Theory]
        [InlineData(VolumeScope)]
        [InlineData(MaxContrast)]
        public void ADetectorWithoutGainOrOffsetIsRefused(string name)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                // An ETD with only Offset set leaves Gain unset, which the asserts below see as
                // null.
                host.Microscope.DetectorManager.SetDetector(BeamType.Electron, new DetectorETD { Offset = 38 }, 0);
                var autoFunction = Create(host, name, out _);

                // The refusal comes as an AflException from Start, not as a result code.
                Assert.Throws<AflException>(() => autoFunction.Start(0));
                // Gain still null and Offset still 38 show the refusal came before any detector
                // change.
                Assert.Null(host.Microscope.Detector.Gain);
                Assert.Equal(38, host.Microscope.Detector.Offset);
            }
        }

        [Fact]
        public void GainOffsetMaxContrastRefusesASquareResolutionInLive()
        {
            using (var host = new TestHost("AutoContrastBrightness_GainOffsetMaxContrast.xml"))
            {
                var autoFunction = Create(host, MaxContrast, out var settings);
                // Only the height differs from the 128 × 111 that the theory above accepts, so the
                // square shape is what is refused.
                settings.Resolution = new ImageResolution(128, 128, 16);

                Assert.Throws<AflException>(() => autoFunction.Start(0));
                Assert.Equal(40, host.Microscope.Detector.Gain);
                Assert.Equal(38, host.Microscope.Detector.Offset);
            }
        }

        /// <summary>
        /// VolumeScope puts back the reduced-area, full-frame and current scan settings and the LUT;
        /// GainOffsetMaxContrast puts back the reduced-area and current scan settings and leaves the LUT at
        /// its default, to which it reset it.
        /// </summary>
        [Theory]
        [InlineData(VolumeScope, true)]
        [InlineData(MaxContrast, false)]
        public void ScanSettingsAndLutComeBackAsTheCodeRestoresThem(string name, bool lutRestored)
        {
            using (var host = new TestHost(name + ".xml"))
            {
                var source = Source(host);
                // Three different scan settings and a non-default LUT make each restore visible:
                // writing back the wrong set would mismatch on resolution, mode or dwell time.
                source.ApplyFullFrameScanSettings(new ScanSettings { ScanResolution = new ScanResolution(768, 663), DwellTime = new Fei.Common.Quantities.Time(2e-6) });
                source.ApplyReducedAreaScanSettings(new ScanSettings { ScanMode = ScanMode.Reduced, ScanResolution = new ScanResolution(512, 442), ReducedArea = new System.Windows.Rect(0.25, 0.25, 0.5, 0.5) });
                source.ApplyCurrentScanSettings(new ScanSettings { ScanMode = ScanMode.Integration, ScanResolution = new ScanResolution(1536, 1326), DwellTime = new Fei.Common.Quantities.Time(3e-6), ColorDepth = 16 });
                source.LUT.DigitalGain = 1.5;
                source.LUT.DigitalOffset = -0.1;
                source.LUT.DigitalGamma = 0.8;
                // Read back before the run, so the comparison uses the values as the source holds
                // them, not as requested.
                var before = new[] { source.ReadFullFrameScanSettings(), source.ReadReducedAreaScanSettings(), source.ReadCurrentScanSettings() };
                var autoFunction = Create(host, name, out _);

                Assert.Equal(AutoFunctionResult.Ok, autoFunction.Start(0));

                var after = new[] { source.ReadFullFrameScanSettings(), source.ReadReducedAreaScanSettings(), source.ReadCurrentScanSettings() };
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(before[i].ScanMode, after[i].ScanMode);
                    // Resolutions are compared by their text form.
                    Assert.Equal(before[i].ScanResolution.ToString(), after[i].ScanResolution.ToString());
                    Assert.Equal(before[i].ReducedArea, after[i].ReducedArea);
                    Assert.Equal(before[i].DwellTime.Value, after[i].DwellTime.Value);
                    Assert.Equal(before[i].ColorDepth, after[i].ColorDepth);
                }
                // GainOffsetMaxContrast is expected to leave gain 1, offset 0, gamma 1, the values
                // it reset the LUT to, not the 1.5, −0.1 and 0.8 set above.
                Assert.Equal(lutRestored ? new[] { 1.5, -0.1, 0.8 } : new[] { 1.0, 0.0, 1.0 },
                    new[] { source.LUT.DigitalGain, source.LUT.DigitalOffset, source.LUT.DigitalGamma });
            }
        }

        /// <summary>The parameterless SNR fit takes the descriptor's own per-level counts: counts 1, 1, 2 at levels 1 to 3, noise 2 + 0.1 per level.</summary>
        [Fact]
        public void SnrFitReadsTheDescriptorsOwnLevelCounts()
        {
            var volumeScope = new AutoFunctions.AutoContrastBrightness_VolumeScope.Utilities.ExtendedHistogramDescriptor();
            var maxContrast = new AutoFunctions.AutoContrastBrightness_GainOffsetMaxContrast.Utilities.ExtendedHistogramDescriptor();
            // Both copies get the same histogram, so they must reach the same fit.
            foreach (var levels in new[] { volumeScope.histogramLevelCount, maxContrast.histogramLevelCount })
            {
                levels[1] = 1; levels[2] = 1; levels[3] = 2;
            }
            for (int level = 1; level <= 3; level++)
                volumeScope.sigma2[level] = maxContrast.sigma2[level] = 2 + 0.1f * level;
            volumeScope.FindSnrRatio();
            maxContrast.FindSnrRatio();
            // 2.25 matches the count-weighted mean level (1 + 2 + 3 × 2) / 4, 3 the upper middle
            // of the four pixels at levels 1, 2, 3, 3, and 0.1 the slope of the noise line; beta
            // is rounded to three places to absorb float error.
            Assert.Equal(new[] { 2.25f, 3, 0.1f }, new[] { volumeScope.AveragedValue, volumeScope.MedianValue, (float)Math.Round(volumeScope.beta, 3) });
            Assert.Equal(new[] { 2.25f, 3, 0.1f }, new[] { maxContrast.AveragedValue, maxContrast.MedianValue, (float)Math.Round(maxContrast.beta, 3) });
        }
    }
}

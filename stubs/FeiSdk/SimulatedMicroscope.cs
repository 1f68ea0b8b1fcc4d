// Stand-in of the microscope itself (a device, not the vendor's code): SimulatedMicroscope keeps every
// value the library sets and renders each frame from that state at the moment it is acquired, with the
// image model that the README describes under "Stand-ins" (specimen blur, image shifts, crossover spot,
// detector response).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Alignments;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;
using WPoint = System.Windows.Point;

namespace FeiSdkStandIn
{
    /// <summary>Scales of the image model; see the design notes for the formulas.</summary>
    public class ImageModel
    {
        public double S0 = 0.6;          // px, blur at focus
        public double K = 1.0;           // px per unit of defocus or stigmator error
        public double W0 = 1e-6;         // m of WD per unit of defocus
        public double Sa = 1e-3;         // V of stigmator per unit of stigmator error
        public double G1 = 2.5e5;        // px per lens-alignment unit per m of defocus
        public double G1HV = 0.02;       // px per lens-alignment unit per V of high-voltage change
        public double G2 = 5e6;          // px per focus-centering unit per m of defocus
        public double G3 = 250;          // px per stigmator-centering unit per V of stigmator
        public double G4 = 1500;         // px of crossover spot per source-tilt unit
        public double O0 = 40, Span = 30, G0 = 48;  // detector offset zero, offset span, gain of unit response
        public double Noise = 2;         // grey levels (8 bit), standard deviation
        public int Seed = 1;
    }

    public class SimulatedMicroscope : IMicroscope, IMicroscopeAlignments, IBeams, IImaging, IAlignments, IImageDataSourceProvider
    {
        private readonly SimulatedBeam electron;
        private readonly SimulatedImageDataSource dataSource;
        private readonly Random random;
        private readonly byte[] specimen;
        private readonly int specimenWidth, specimenHeight;
        private readonly Dictionary<(int, int), Spectrum> spectra = new Dictionary<(int, int), Spectrum>();
        private Detector detector = new DetectorETD { Gain = 48, Offset = 40 };

        public ImageModel Model { get; }

        /// <summary>Best values the model measures errors from; the high voltage the HV wobble is measured from.</summary>
        public double BestWorkingDistance { get; set; }
        public WPoint BestStigmator { get; set; }
        public WPoint BestLensAlignment { get; set; }
        public WPoint BestFocusCentering { get; set; }
        public WPoint BestStigmatorCenteringX { get; set; }
        public WPoint BestStigmatorCenteringY { get; set; }
        public WPoint BestSourceTilt { get; set; }
        public double StartHighVoltage { get; set; }
        public List<DetectorType> DetectorTypes { get; set; } = new List<DetectorType> { DetectorType.ETD, DetectorType.TLD };

        /// <summary>A microscope with the given 8-bit specimen (row-major) and model, every value at its default.</summary>
        public SimulatedMicroscope(byte[] specimen, int width, int height, ImageModel model = null)
        {
            this.specimen = specimen; specimenWidth = width; specimenHeight = height;
            Model = model ?? new ImageModel();
            random = new Random(Model.Seed);
            electron = new SimulatedBeam();
            dataSource = new SimulatedImageDataSource(this);
            electron.Scanning = new SimulatedScanning(dataSource);
            ImageDataSourceManager = new ImageDataSourceManager(this);
            DetectorManager = new DetectorManager(this);
            var unitLimits = new Limits<WPoint>(new WPoint(-1, -1), new WPoint(1, 1));
            ElectronOpticsAlignment = new ElectronOpticsAlignment
            {
                SourceTilt = new PointControl(new WPoint(), unitLimits),
                LensAlignment = new PointControl(new WPoint(), new Limits<WPoint>(new WPoint(-100, -100), new WPoint(100, 100))),
                FocusCentering = new PointControl(new WPoint(), unitLimits),
                CorrUIStigUpperX = new PointControl(new WPoint(), unitLimits),
                CorrUIStigUpperY = new PointControl(new WPoint(), unitLimits),
                DirectHTValueForConditioning = electron.HighVoltage,
            };
            BestWorkingDistance = electron.WorkingDistance.TargetValue;
            StartHighVoltage = electron.HighVoltage.TargetValue;
        }

        /// <summary>
        /// Reads a microscope state file: the specimen image (path relative to the file), the model scales,
        /// and for each value its start, best and limits.
        /// </summary>
        public static SimulatedMicroscope Load(string stateFile)
        {
            var root = XDocument.Load(stateFile).Root;
            var specimenPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(stateFile)), (string)root.Element("Specimen"));
            byte[] pixels; int w, h;
            using (var bitmap = new Bitmap(specimenPath))
            {
                w = bitmap.Width; h = bitmap.Height; pixels = new byte[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var c = bitmap.GetPixel(x, y);
                        pixels[y * w + x] = (byte)((c.R + c.G + c.B) / 3);
                    }
            }
            var model = new ImageModel();
            var xModel = root.Element("Model");
            if (xModel != null)
                foreach (var field in typeof(ImageModel).GetFields())
                    if (xModel.Attribute(field.Name) != null)
                        field.SetValue(model, Convert.ChangeType(xModel.Attribute(field.Name).Value, field.FieldType, CultureInfo.InvariantCulture));
            var m = new SimulatedMicroscope(pixels, w, h, model);
            m.ReadState(root);
            return m;
        }

        private static double? A(XElement e, string name) => e?.Attribute(name) == null ? (double?)null : double.Parse(e.Attribute(name).Value, CultureInfo.InvariantCulture);

        private static void ReadScalar<T>(XElement e, Control<T> control, Func<double, T> make, Func<T, double> value, Action<double> best = null) where T : class
        {
            if (e == null) return;
            if (A(e, "Min") is double min && A(e, "Max") is double max) control.LogicalLimits = new Limits<T>(make(min), make(max));
            if (A(e, "Sensitivity") is double s) control.Sensitivity = make(s);
            control.TargetValue = make(A(e, "Value") ?? value(control.TargetValue));
            if (A(e, "Best") is double b) best?.Invoke(b);
        }

        private static WPoint ReadPoint(XElement e, PointControl control)
        {
            if (e == null) return control.TargetValue;
            if (A(e, "Min") is double min && A(e, "Max") is double max) control.LogicalLimits = new Limits<WPoint>(new WPoint(min, min), new WPoint(max, max));
            control.TargetValue = new WPoint(A(e, "X") ?? control.TargetValue.X, A(e, "Y") ?? control.TargetValue.Y);
            return new WPoint(A(e, "BestX") ?? 0, A(e, "BestY") ?? 0);
        }

        private void ReadState(XElement root)
        {
            var b = electron;
            ReadScalar(root.Element("WorkingDistance"), b.WorkingDistance, v => new Length(v), q => q.Value, v => BestWorkingDistance = v);
            if (root.Element("WorkingDistance") is XElement wd && A(wd, "Best") == null) BestWorkingDistance = b.WorkingDistance.TargetValue;
            ReadScalar(root.Element("HighVoltage"), b.HighVoltage, v => new Voltage(v), q => q.Value);
            StartHighVoltage = b.HighVoltage.TargetValue;
            ReadScalar(root.Element("HorizontalFieldWidth"), b.HorizontalFieldWidth, v => new Length(v), q => q.Value);
            ReadScalar(root.Element("ScanRotation"), b.ScanRotation, v => new Angle(v), q => q.Value);
            if (root.Element("CrossOverZoom") is XElement zoom) b.CrossOverZoom.TargetValue = A(zoom, "Value") ?? b.CrossOverZoom.TargetValue;
            if (root.Element("Stigmator") is XElement stig)
            {
                var st = b.SimStigmator;
                if (A(stig, "Min") is double min && A(stig, "Max") is double max)
                    st.LogicalLimits = new Limits<Point<Voltage>>(new Point<Voltage>(min, min), new Point<Voltage>(max, max));
                if (A(stig, "SensitivityX") is double sx) st.Sensitivity = new Point<Voltage>(sx, A(stig, "SensitivityY") ?? sx);
                st.TargetValue = new Point<Voltage>(A(stig, "X") ?? 0, A(stig, "Y") ?? 0);
                BestStigmator = new WPoint(A(stig, "BestX") ?? 0, A(stig, "BestY") ?? 0);
            }
            var a = ElectronOpticsAlignment;
            BestLensAlignment = ReadPoint(root.Element("LensAlignment"), a.LensAlignment);
            BestFocusCentering = ReadPoint(root.Element("FocusCentering"), a.FocusCentering);
            BestStigmatorCenteringX = ReadPoint(root.Element("StigmatorCenteringX"), a.CorrUIStigUpperX);
            BestStigmatorCenteringY = ReadPoint(root.Element("StigmatorCenteringY"), a.CorrUIStigUpperY);
            BestSourceTilt = ReadPoint(root.Element("SourceTilt"), a.SourceTilt);
            if (root.Element("FocusCenteringIsOn") is XElement fcOn) a.FocusCenteringIsOn.TargetValue = (bool)fcOn;
            if (root.Element("Detector") is XElement det)
            {
                var type = (DetectorType)Enum.Parse(typeof(DetectorType), (string)det.Attribute("Type") ?? "ETD");
                detector = new Detector { DetType = type, Gain = A(det, "Gain") ?? 48, Offset = A(det, "Offset") ?? 40 };
                if (det.Attribute("Available") != null)
                    DetectorTypes = det.Attribute("Available").Value.Split(',').Select(t => (DetectorType)Enum.Parse(typeof(DetectorType), t.Trim())).ToList();
            }
            if (root.Element("ElectronFinalLens") is XElement lens) InstrumentServices.InstrumentInfo.ElectronFinalLens = lens.Value;
            if (root.Element("Resolution") is XElement res)
                dataSource.Current.ScanResolution = new ScanResolution((int)A(res, "Width"), (int)A(res, "Height"));
        }

        public IBeams Beams => this;
        public IImaging Imaging => this;
        public IAlignments Alignments => this;
        public InstrumentServices InstrumentServices { get; } = new InstrumentServices();
        public ImageDataSourceManager ImageDataSourceManager { get; }
        public DetectorManager DetectorManager { get; }
        public ElectronOpticsAlignment ElectronOpticsAlignment { get; }
        public IBeam ElectronBeam => electron;
        public IBeam IonBeam => null;
        public IBeam this[BeamType beamType] => beamType == BeamType.Electron ? electron : null;

        IImageDataSource IImageDataSourceProvider.GetImageDataSource(BeamType beamType, int quadIndex) => beamType == BeamType.Electron ? dataSource : null;
        Detector IImageDataSourceProvider.GetAttachedDetector(BeamType beamType, int quadIndex) => detector;
        void IImageDataSourceProvider.SetDetector(BeamType beamType, Detector newDetector, int quadIndex) => detector = newDetector;
        IEnumerable<DetectorType> IImageDataSourceProvider.AvailableDetectorTypes(BeamType beamType) => DetectorTypes;

        /// <summary>The values the library may change, one a line.</summary>
        public string DescribeState()
        {
            var b = electron;
            var a = ElectronOpticsAlignment;
            var s = dataSource;
            string P(WPoint p) => FormattableString.Invariant($"({p.X:G6}; {p.Y:G6})");
            return string.Join(Environment.NewLine, new[]
            {
                FormattableString.Invariant($"  WorkingDistance: {b.WorkingDistance.TargetValue} (best {BestWorkingDistance:G6} m)"),
                FormattableString.Invariant($"  Stigmator: {b.Stigmator.TargetValue} (best {P(BestStigmator)} V)"),
                $"  LensAlignment: {P(a.LensAlignment.TargetValue)} (best {P(BestLensAlignment)})",
                $"  FocusCentering: {P(a.FocusCentering.TargetValue)} (best {P(BestFocusCentering)}), on: {a.FocusCenteringIsOn.TargetValue}",
                $"  StigmatorCentering X: {P(a.CorrUIStigUpperX.TargetValue)} (best {P(BestStigmatorCenteringX)}), Y: {P(a.CorrUIStigUpperY.TargetValue)} (best {P(BestStigmatorCenteringY)})",
                $"  SourceTilt: {P(a.SourceTilt.TargetValue)} (best {P(BestSourceTilt)}), CrossOverZoom: {b.CrossOverZoom.TargetValue}",
                $"  HighVoltage: {b.HighVoltage.TargetValue}, HFW: {b.HorizontalFieldWidth.TargetValue}, ScanRotation: {b.ScanRotation.TargetValue}, LineIntegration: {b.Scanning.BeamScanStrategy.LineIntegration.TargetValue}",
                $"  Detector: {detector.DetType} gain {detector.Gain} offset {detector.Offset}; LUT gain {s.LUT.DigitalGain} offset {s.LUT.DigitalOffset} gamma {s.LUT.DigitalGamma}",
                $"  Scan: mode {s.Current.ScanMode}, current {s.Current.ScanResolution} dwell {s.Current.DwellTime}, reduced area {s.ReducedArea.ScanResolution} {s.ReducedArea.ReducedArea}",
            });
        }

        /// <summary>The attached detector (a copy).</summary>
        public Detector Detector => detector.Copy();

        private static readonly ScanMode[] SpotModes = { ScanMode.TDS, ScanMode.Spot, ScanMode.kScanmoveStagescan };

        /// <summary>A frame of the given size and bit depth rendered from the present state.</summary>
        internal RawImage Render(int width, int height, int bits)
        {
            var signal = SpotModes.Contains(dataSource.Current.ScanMode) ? RenderSpot(width, height) : RenderSpecimen(width, height);
            var image = new RawImage(width, height, RawImage.Encoding.Unsigned, bits > 8 ? 16 : 8, RawImage.Access.Full);
            var lut = dataSource.LUT;
            double gain = Math.Pow(10, ((detector.Gain ?? 0) - Model.G0) / 20);
            double offset = 255 * ((detector.Offset ?? 0) - Model.O0) / Model.Span;
            for (int i = 0; i < signal.Length; i++)
            {
                double grey = offset + gain * signal[i] + Model.Noise * Gaussian();
                double rel = Math.Min(Math.Max(grey / 255 * lut.DigitalGain + lut.DigitalOffset, 0), 1);
                if (lut.DigitalGamma != 1) rel = Math.Pow(rel, 1 / lut.DigitalGamma);
                if (bits > 8)
                {
                    int v = (int)Math.Round(rel * 65535);
                    image.Data[2 * i] = (byte)v;
                    image.Data[2 * i + 1] = (byte)(v >> 8);
                }
                else image.Data[i] = (byte)Math.Round(rel * 255);
            }
            return image;
        }

        private double? spareGaussian;

        /// <summary>A standard normal deviate (Box-Muller, both values of each pair used).</summary>
        private double Gaussian()
        {
            if (spareGaussian is double spare)
            {
                spareGaussian = null;
                return spare;
            }
            double u1 = 1.0 - random.NextDouble(), u2 = random.NextDouble();
            double radius = Math.Sqrt(-2 * Math.Log(u1));
            spareGaussian = radius * Math.Sin(2 * Math.PI * u2);
            return radius * Math.Cos(2 * Math.PI * u2);
        }

        /// <summary>The crossover: a round spot on a dark ground, moved by the source-tilt error, smaller as the zoom rises.</summary>
        private double[] RenderSpot(int width, int height)
        {
            var tilt = ElectronOpticsAlignment.SourceTilt.TargetValue;
            double cx = width / 2.0 + Model.G4 * (tilt.X - BestSourceTilt.X);
            double cy = height / 2.0 - Model.G4 * (tilt.Y - BestSourceTilt.Y);
            double fwhm = 30 + 300 * (1 - electron.CrossOverZoom.TargetValue);
            double twoSigma2 = 2 * Math.Pow(fwhm / 2.3548, 2);
            var signal = new double[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    signal[y * width + x] = 200 * Math.Exp(-((x - cx) * (x - cx) + (y - cy) * (y - cy)) / twoSigma2);
            return signal;
        }

        /// <summary>The specimen blurred and shifted by the optics, through its spectrum.</summary>
        private double[] RenderSpecimen(int width, int height)
        {
            var spectrum = GetSpectrum(width, height);
            var m = Model;
            var wd = electron.WorkingDistance.TargetValue.Value;
            var stig = electron.Stigmator.TargetValue;
            var a = ElectronOpticsAlignment;
            double d = (wd - BestWorkingDistance) / m.W0;
            double ax = (stig.X.Value - BestStigmator.X) / m.Sa, ay = (stig.Y.Value - BestStigmator.Y) / m.Sa;
            double k2 = m.K * m.K, s02 = m.S0 * m.S0, round = d * d + ax * ax + ay * ay;
            double cxx = s02 + k2 * (round + 2 * d * ay), cyy = s02 + k2 * (round - 2 * d * ay), cxy = k2 * 2 * d * ax;

            var la = a.LensAlignment.TargetValue - BestLensAlignment;
            double lensTerm = m.G1 * (wd - BestWorkingDistance) + m.G1HV * (electron.HighVoltage.TargetValue.Value - StartHighVoltage);
            double dx = lensTerm * -la.X, dy = lensTerm * la.Y;
            if (a.FocusCenteringIsOn.TargetValue)
            {
                var fc = a.FocusCentering.TargetValue - BestFocusCentering;
                dx += m.G2 * (wd - BestWorkingDistance) * fc.X;
                dy -= m.G2 * (wd - BestWorkingDistance) * fc.Y;
            }
            var scx = a.CorrUIStigUpperX.TargetValue - BestStigmatorCenteringX;
            var scy = a.CorrUIStigUpperY.TargetValue - BestStigmatorCenteringY;
            dx += m.G3 * (stig.X.Value * scx.X + stig.Y.Value * scy.X);
            dy -= m.G3 * (stig.X.Value * scx.Y + stig.Y.Value * scy.Y);
            return spectrum.Render(cxx, cxy, cyy, dx, dy);
        }

        private Spectrum GetSpectrum(int width, int height)
        {
            lock (spectra)
            {
                if (!spectra.TryGetValue((width, height), out var spectrum))
                    spectra[(width, height)] = spectrum = new Spectrum(specimen, specimenWidth, specimenHeight, width, height);
                return spectrum;
            }
        }
    }

    /// <summary>
    /// The specimen resampled to a frame, padded to powers of two (continuing the specimen), and its 2-D spectrum.
    /// </summary>
    internal class Spectrum
    {
        private readonly int width, height, pw, ph;
        private readonly double[] re, im;

        public Spectrum(byte[] specimen, int sw, int sh, int width, int height)
        {
            this.width = width; this.height = height;
            pw = Fft.NextPowerOfTwo(width); ph = Fft.NextPowerOfTwo(height);
            re = new double[pw * ph]; im = new double[pw * ph];
            for (int y = 0; y < ph; y++)
                for (int x = 0; x < pw; x++)
                {
                    // bilinear sample of the specimen, which spans the frame and repeats beyond it
                    double u = (double)x * sw / width, v = (double)y * sh / height;
                    int x0 = (int)u, y0 = (int)v;
                    double fx = u - x0, fy = v - y0;
                    double S(int xx, int yy) => specimen[(yy % sh) * sw + xx % sw];
                    double g = (1 - fy) * ((1 - fx) * S(x0, y0) + fx * S(x0 + 1, y0)) + fy * ((1 - fx) * S(x0, y0 + 1) + fx * S(x0 + 1, y0 + 1));
                    re[y * pw + x] = 40 + g * 150 / 255;
                }
            Fft.Transform2D(re, im, pw, ph, false);
        }

        /// <summary>The frame blurred by a Gaussian of covariance [[cxx, cxy], [cxy, cyy]] (px²) and moved by (dx, dy) px.</summary>
        public double[] Render(double cxx, double cxy, double cyy, double dx, double dy)
        {
            var r = new double[pw * ph];
            var i = new double[pw * ph];
            // the transfer function exp(-2 pi^2 f'Cf - 2 pi i f.d) as a product of its x, y and cross parts
            Factors(pw, cxx, dx, out var axRe, out var axIm, out var fxs);
            Factors(ph, cyy, dy, out var ayRe, out var ayIm, out var fys);
            Parallel.For(0, ph, ky =>
            {
                for (int kx = 0; kx < pw; kx++)
                {
                    double cr = ayRe[ky] * axRe[kx] - ayIm[ky] * axIm[kx], ci = ayRe[ky] * axIm[kx] + ayIm[ky] * axRe[kx];
                    if (cxy != 0)
                    {
                        double cross = Math.Exp(-4 * Math.PI * Math.PI * cxy * fxs[kx] * fys[ky]);
                        cr *= cross; ci *= cross;
                    }
                    int n = ky * pw + kx;
                    r[n] = re[n] * cr - im[n] * ci;
                    i[n] = re[n] * ci + im[n] * cr;
                }
            });
            Fft.Transform2D(r, i, pw, ph, true, height);
            var frame = new double[width * height];
            for (int y = 0; y < height; y++)
                Array.Copy(r, y * pw, frame, y * width, width);
            return frame;
        }

        private static void Factors(int n, double variance, double shift, out double[] re, out double[] im, out double[] frequencies)
        {
            re = new double[n]; im = new double[n]; frequencies = new double[n];
            for (int k = 0; k < n; k++)
            {
                double f = frequencies[k] = (k <= n / 2 ? k : k - n) / (double)n;
                double amplitude = Math.Exp(-2 * Math.PI * Math.PI * variance * f * f), phase = -2 * Math.PI * f * shift;
                re[k] = amplitude * Math.Cos(phase); im[k] = amplitude * Math.Sin(phase);
            }
        }
    }

    internal static class Fft
    {
        private static readonly Dictionary<int, (double[] cos, double[] sin, int[] reversed)> tables = new Dictionary<int, (double[], double[], int[])>();

        public static int NextPowerOfTwo(int n)
        {
            int p = 1;
            while (p < n) p <<= 1;
            return p;
        }

        /// <summary>
        /// In-place 2-D FFT of a row-major w x h complex array; the inverse is scaled by 1/(w h). With rows
        /// given, only that many first rows of the result are computed (the others are left half done).
        /// </summary>
        public static void Transform2D(double[] re, double[] im, int w, int h, bool inverse, int rows = -1)
        {
            if (rows < 0) rows = h;
            double scale = inverse ? 1.0 / (w * h) : 1.0;
            Parallel.For(0, w, () => (new double[h], new double[h]), (x, state, col) =>
            {
                var (colRe, colIm) = col;
                for (int y = 0; y < h; y++) { colRe[y] = re[y * w + x]; colIm[y] = im[y * w + x]; }
                Transform(colRe, colIm, inverse);
                for (int y = 0; y < h; y++) { re[y * w + x] = colRe[y] * scale; im[y * w + x] = colIm[y] * scale; }
                return col;
            }, col => { });
            Parallel.For(0, rows, () => (new double[w], new double[w]), (y, state, row) =>
            {
                var (rowRe, rowIm) = row;
                Array.Copy(re, y * w, rowRe, 0, w); Array.Copy(im, y * w, rowIm, 0, w);
                Transform(rowRe, rowIm, inverse);
                Array.Copy(rowRe, 0, re, y * w, w); Array.Copy(rowIm, 0, im, y * w, w);
                return row;
            }, row => { });
        }

        private static (double[] cos, double[] sin, int[] reversed) Tables(int n)
        {
            lock (tables)
            {
                if (tables.TryGetValue(n, out var t)) return t;
                var cos = new double[n / 2]; var sin = new double[n / 2]; var reversed = new int[n];
                for (int k = 0; k < n / 2; k++) { cos[k] = Math.Cos(2 * Math.PI * k / n); sin[k] = Math.Sin(2 * Math.PI * k / n); }
                for (int i = 1, j = 0; i < n; i++)
                {
                    int bit = n >> 1;
                    for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                    j ^= bit;
                    reversed[i] = j;
                }
                return tables[n] = (cos, sin, reversed);
            }
        }

        private static void Transform(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            var (cos, sin, reversed) = Tables(n);
            for (int i = 1; i < n; i++)
            {
                int j = reversed[i];
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }
            double sign = inverse ? 1 : -1;
            for (int len = 2; len <= n; len <<= 1)
            {
                int half = len / 2, step = n / len;
                for (int i = 0; i < n; i += len)
                {
                    for (int j = 0; j < half; j++)
                    {
                        double cr = cos[j * step], ci = sign * sin[j * step];
                        int a = i + j, b = a + half;
                        double tr = re[b] * cr - im[b] * ci, ti = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - tr; im[b] = im[a] - ti;
                        re[a] += tr; im[a] += ti;
                    }
                }
            }
        }
    }
}

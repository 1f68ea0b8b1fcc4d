// Stand-in of the microscope itself (a device, not the vendor's code): the beam, its scanning, the
// stigmator, the image data source and the connection of SimulatedMicroscope. Every value is kept.
using System;
using System.Collections.Generic;
using System.Drawing;
using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Quantities;
using Fei.Imaging;

namespace FeiSdkStandIn
{
    internal class AutoScanRotationControl : Control<Angle>, IAutoScanRotation
    {
        public AutoScanRotationControl() : base(new Angle(0)) { }
    }

    internal class SimulatedStigmator : IElectronBeamStigmator
    {
        private Point<Voltage> value = new Point<Voltage>(0, 0);
        public Point<Voltage> TargetValue { get => value; set => this.value = Clamp.Within(value, LogicalLimits); }
        public Point<Voltage> ActualValue => value;
        public Limits<Point<Voltage>> LogicalLimits { get; set; } = new Limits<Point<Voltage>>(new Point<Voltage>(-1, -1), new Point<Voltage>(1, 1));
        public Point<Voltage> Sensitivity { get; set; } = new Point<Voltage>(0.01, 0.01);
        public Control<Angle> AutoRotationOffset { get; } = new Control<Angle>(new Angle(0)) { IsAvailable = false };
    }

    internal class LensModeControl : IElectronBeamLensModeControl
    {
        public bool IsAvailable => false;
        public ElectronBeamLensMode LensMode => ElectronBeamLensMode.Field;
    }

    internal class SimulatedBeam : IBeam, IElectronBeam
    {
        public WorkingDistanceControl WorkingDistance { get; } = new WorkingDistanceControl(new Length(4e-3), new Limits<Length>(1e-3, 50e-3)) { Sensitivity = 1e-4 };
        public Control<Length> HorizontalFieldWidth { get; } = new Control<Length>(new Length(100e-6));
        public Control<Angle> ScanRotation { get; } = new Control<Angle>(new Angle(0));
        public IAutoScanRotation AutoScanRotation { get; } = new AutoScanRotationControl();
        public Control<Voltage> HighVoltage { get; } = new Control<Voltage>(new Voltage(2000), new Limits<Voltage>(200, 30000));
        public Control<double> CrossOverZoom { get; } = new Control<double>(0.5, new Limits<double>(0, 1));
        public Control<bool> BeamIsOn { get; } = new Control<bool>(true);
        public SimulatedStigmator SimStigmator { get; } = new SimulatedStigmator();
        public IStigmator Stigmator => SimStigmator;
        public IScanning Scanning { get; set; }
        public IElectronBeamLensModeControl LensModeControl { get; } = new LensModeControl();
    }

    internal class SimulatedScanning : IScanning
    {
        private readonly SimulatedImageDataSource source;
        public SimulatedScanning(SimulatedImageDataSource source)
        {
            this.source = source;
            ScanMode = new ScanModeControl(() => source.Current);
            ReducedAreaScanSettings = new ReducedAreaScanSettings(() => source.ReducedArea);
        }
        public ScanModeControl ScanMode { get; }
        public Control<Time> DwellTime { get; } = new Control<Time>(new Time(1e-6));
        public ScanResolution Resolution => source.Applied.ScanResolution;
        public int ColorDepth => source.Applied.ColorDepth;
        public BeamScanStrategy BeamScanStrategy { get; } = new BeamScanStrategy();
        public ReducedAreaScanSettings ReducedAreaScanSettings { get; }
        public void RestartScan() { }
    }

    internal class SimulatedImageDataSource : IImageDataSource, IAdornedImageAcquisition
    {
        private readonly SimulatedMicroscope microscope;
        private readonly Dictionary<FilterType, int> filterFrames = new Dictionary<FilterType, int>();
        private ImageDataSourceState state = ImageDataSourceState.Idle;

        public SimulatedImageDataSource(SimulatedMicroscope microscope)
        {
            this.microscope = microscope;
            Applied = Current;
        }

        public ScanSettings Current { get; private set; } = new ScanSettings();
        public ScanSettings ReducedArea { get; private set; } = new ScanSettings { ScanMode = ScanMode.Reduced };
        public ScanSettings FullFrame { get; private set; } = new ScanSettings();
        /// <summary>The settings applied last: they set the frame's resolution.</summary>
        public ScanSettings Applied { get; private set; }

        public ScanSettings ReadCurrentScanSettings() => (ScanSettings)Current.Clone();
        public void ApplyCurrentScanSettings(ScanSettings settings) => Applied = Current = (ScanSettings)settings.Clone();
        public ScanSettings ReadFullFrameScanSettings() => (ScanSettings)FullFrame.Clone();
        public void ApplyFullFrameScanSettings(ScanSettings settings) => Applied = FullFrame = (ScanSettings)settings.Clone();
        public ScanSettings ReadReducedAreaScanSettings() => (ScanSettings)ReducedArea.Clone();
        public void ApplyReducedAreaScanSettings(ScanSettings settings) => Applied = ReducedArea = (ScanSettings)settings.Clone();

        public void StartAcquiring() => state = ImageDataSourceState.Acquiring;
        public void StopAcquiring() => state = ImageDataSourceState.Idle;
        public void RestartScan() { }
        public ImageDataSourceState GetState() => state;
        public void SetActiveInQuad() { }

        public ILut LUT { get; } = new Lut();
        public FilterType FilterType { get; set; } = FilterType.None;
        public int GetFilterSetting(FilterType filterType) => filterFrames.TryGetValue(filterType, out var n) ? n : 1;
        public void SetFilterSetting(FilterType filterType, int frameCount) => filterFrames[filterType] = frameCount;

        public AdornedImage GetImage(GetImageValidation validation, int frameCount, double timeOut, int bits)
            => new AdornedImage(microscope.Render(Applied.ScanResolution.Width, Applied.ScanResolution.Height, bits));

        public AdornedImage GetImage(GetImageValidation validation, int frameCount, double timeOut) => GetImage(validation, frameCount, timeOut, 8);

        public IAdornedImageAcquisition AdornedImageAcquisition => this;

        public List<ValidationError> ValidateGrabSettings(ImageGrabSettings settings) => new List<ValidationError>();

        /// <summary>A frame at the grab resolution, of which only the reduced area is returned.</summary>
        public AdornedImage AcquireImage(ImageGrabSettings settings)
        {
            int w = settings.Resolution.Width, h = settings.Resolution.Height;
            var area = settings.ReducedAreaRegion;
            var rect = Rectangle.FromLTRB((int)(area.Left * w), (int)(area.Top * h), (int)Math.Ceiling(area.Right * w), (int)Math.Ceiling(area.Bottom * h));
            using (var frame = microscope.Render(w, h, settings.ColorDepth))
                return new AdornedImage(new RIPL().Conversions.Copy(frame, Rectangle.Intersect(rect, new Rectangle(0, 0, w, h))));
        }
    }

    /// <summary>A connection to the simulated microscope; the session lock is only kept.</summary>
    public class SimulatedConnection : IConnection
    {
        public bool IsLocked { get; private set; }
        public void LockSession() => IsLocked = true;
        public void UnlockSession() => IsLocked = false;
        public void SetClientAppName(string name) { }
    }
}

// Stand-in of the microscope SDK (Fei.Applications.SAL and its sub-namespaces): not the vendor's code.
// Only the types and members the library calls. The device behind them is SimulatedMicroscope.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Fei.Applications.SAL.Alignments;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common.Metadata;
using Fei.Common.Quantities;
using Fei.Imaging;

namespace Fei.Applications.SAL
{
    public interface IMicroscope
    {
        IBeams Beams { get; }
        IImaging Imaging { get; }
        InstrumentServices InstrumentServices { get; }
    }

    public interface IConnection
    {
        bool IsLocked { get; }
        void LockSession();
        void UnlockSession();
        void SetClientAppName(string name);
    }

    public interface IMicroscopeAlignments
    {
        IAlignments Alignments { get; }
    }

    public interface IBeams
    {
        IBeam ElectronBeam { get; }
        IBeam IonBeam { get; }
        IBeam this[BeamType beamType] { get; }
    }

    public interface IImaging
    {
        ImageDataSourceManager ImageDataSourceManager { get; }
        DetectorManager DetectorManager { get; }
    }

    public class InstrumentServices
    {
        public InstrumentInfo InstrumentInfo { get; } = new InstrumentInfo();
    }

    public class InstrumentInfo
    {
        public string ElectronFinalLens { get; set; } = "Default";
    }

    public class Limits<T>
    {
        public Limits(T min, T max) { Min = min; Max = max; }
        public T Min { get; set; }
        public T Max { get; set; }
        public override string ToString() => $"[{Min}, {Max}]";
    }

    /// <summary>A settable microscope value: the target is kept within the logical limits and is at once the actual value.</summary>
    public class Control<T>
    {
        private readonly Func<T> get;
        private readonly Action<T> set;

        public Control(T value, Limits<T> limits = null)
        {
            LogicalLimits = limits;
            get = () => value;
            set = newValue => value = newValue;
        }

        /// <summary>A control over a value kept elsewhere.</summary>
        public Control(Func<T> get, Action<T> set) { this.get = get; this.set = set; }

        public bool IsAvailable { get; set; } = true;
        public Limits<T> LogicalLimits { get; set; }
        public T TargetValue { get => get(); set => set(Clamp.Within(value, LogicalLimits)); }
        public T ActualValue { get => get(); set => TargetValue = value; }
        public T Sensitivity { get; set; }
        public void SetTargetValueAsync(T newValue) => TargetValue = newValue;
    }

    /// <summary>The working distance, set with or without degaussing: one value.</summary>
    public interface INoDegaussTargetValue<T>
    {
        T TargetValueNoDegauss { get; set; }
    }

    public class WorkingDistanceControl : Control<Length>, INoDegaussTargetValue<Length>
    {
        public WorkingDistanceControl(Length value, Limits<Length> limits) : base(value, limits) { }
        public Length TargetValueNoDegauss { get => TargetValue; set => TargetValue = value; }
    }

    internal static class Clamp
    {
        public static T Within<T>(T value, Limits<T> limits)
        {
            if (limits == null || value == null) return value;
            object v = value, min = limits.Min, max = limits.Max;
            switch (v)
            {
                case double d: return (T)(object)Math.Min(Math.Max(d, (double)min), (double)max);
                case int i: return (T)(object)Math.Min(Math.Max(i, (int)min), (int)max);
                case Point p:
                    var pMin = (Point)min; var pMax = (Point)max;
                    return (T)(object)new Point(Math.Min(Math.Max(p.X, pMin.X), pMax.X), Math.Min(Math.Max(p.Y, pMin.Y), pMax.Y));
                case Quantity q:
                    var c = (Quantity)Activator.CreateInstance(q.GetType());
                    c.Value = Math.Min(Math.Max(q.Value, ((Quantity)min).Value), ((Quantity)max).Value);
                    return (T)(object)c;
            }
            var type = typeof(T);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Point<>))
            {
                Func<object, string, double> get = (o, axis) => ((Quantity)type.GetProperty(axis).GetValue(o)).Value;
                var x = (Quantity)Activator.CreateInstance(type.GetGenericArguments()[0]);
                var y = (Quantity)Activator.CreateInstance(type.GetGenericArguments()[0]);
                x.Value = Math.Min(Math.Max(get(v, "X"), get(min, "X")), get(max, "X"));
                y.Value = Math.Min(Math.Max(get(v, "Y"), get(min, "Y")), get(max, "Y"));
                return (T)Activator.CreateInstance(type, x, y);
            }
            return value;
        }
    }

    public enum ScanMode
    {
        FullFrame,
        Reduced,
        Spot,
        TDS,
        Preview,
        Live,
        Integration,
        kScanmoveAbsolute,
        kScanmoveStagescan,
        ReducedArea = Reduced,
    }

    public interface IStigmator
    {
        Point<Voltage> TargetValue { get; set; }
        Point<Voltage> ActualValue { get; }
        Limits<Point<Voltage>> LogicalLimits { get; }
        Point<Voltage> Sensitivity { get; }
    }

    public interface IElectronBeamStigmator : IStigmator
    {
        Control<Angle> AutoRotationOffset { get; }
    }

    public interface IAutoScanRotation
    {
        bool IsAvailable { get; }
        Angle TargetValue { get; set; }
    }

    public interface IElectronBeam
    {
        IAutoScanRotation AutoScanRotation { get; }
        IElectronBeamLensModeControl LensModeControl { get; }
    }

    public enum ElectronBeamLensMode { Field, HiRes, UHR, MagneticLowDemag, CoarseLowDemag }

    public interface IElectronBeamLensModeControl
    {
        bool IsAvailable { get; }
        ElectronBeamLensMode LensMode { get; }
    }

    public enum DetectorType
    {
        ETD,
        TLD,
        InstrumentDetector,
        AutoAdjustableBSD,
        CCD,
        kTypeEtd = ETD,
        kTypeCcd = CCD,
    }

    public enum DetectorMode
    {
        Custom,
        AveragingSuperSampling,
        TLDAdvancedSpecial,
        TLDAdvancedSpot,
        AutoAdjustableBSDStatetistic,
        kDetectormodeTv,
        kDetectormodeCcdPtBlankedTv,
    }

    /// <summary>A detector as attached to a quad: a value object, copied in and out.</summary>
    public class Detector
    {
        public string Name => DetType.ToString();
        public DetectorType DetType { get; set; }
        public DetectorMode Detectormode { get; set; }
        public double? Gain { get; set; }
        public double? Offset { get; set; }
        public Detector Copy() => (Detector)MemberwiseClone();
    }

    public class DetectorTLD : Detector
    {
        public DetectorTLD() { DetType = DetectorType.TLD; }
    }

    public class DetectorETD : Detector
    {
        public DetectorETD() { DetType = DetectorType.ETD; }
    }

    public interface IScanning
    {
        ScanModeControl ScanMode { get; }
        Control<Time> DwellTime { get; }
        ScanResolution Resolution { get; }
        int ColorDepth { get; }
        BeamScanStrategy BeamScanStrategy { get; }
        ReducedAreaScanSettings ReducedAreaScanSettings { get; }
        void RestartScan();
    }

    public class ScanModeControl
    {
        private readonly Func<ScanSettings> current;
        public ScanModeControl(Func<ScanSettings> current) { this.current = current; }
        public ScanMode Mode { get => current().ScanMode; set => current().ScanMode = value; }
    }

    public class BeamScanStrategy
    {
        public Control<int> LineIntegration { get; } = new Control<int>(1, new Limits<int>(1, 255));
    }

    /// <summary>The reduced-area scan of a beam: a view of the settings the image data source keeps.</summary>
    public class ReducedAreaScanSettings
    {
        private readonly Func<ScanSettings> reducedArea;
        public ReducedAreaScanSettings(Func<ScanSettings> reducedArea) { this.reducedArea = reducedArea; }
        private ScanSettings settings => reducedArea();
        public ScanResolution Resolution { get => settings.ScanResolution; set => settings.ScanResolution = value; }
        public Control<Time> DwellTime => new Control<Time>(() => settings.DwellTime, value => settings.DwellTime = value);
        public void SetScanArea(Rect area) => settings.ReducedArea = area;
        public void GetScanArea(out double left, out double right, out double top, out double bottom)
        {
            left = settings.ReducedArea.Left; right = settings.ReducedArea.Right;
            top = settings.ReducedArea.Top; bottom = settings.ReducedArea.Bottom;
        }
    }

    public struct ScanResolution : ICloneable
    {
        public ScanResolution(int width, int height) { Width = width; Height = height; }
        public static ScanResolution Preset_1024x884 => new ScanResolution(1024, 884);
        public int Width { get; set; }
        public int Height { get; set; }
        public object Clone() => new ScanResolution(Width, Height);
        public override string ToString() => $"{Width}x{Height}";
    }

    /// <summary>How an image data source scans: resolution, area, dwell, frames and filter.</summary>
    public class ScanSettings : ICloneable
    {
        public ScanMode ScanMode { get; set; } = ScanMode.FullFrame;
        public ScanResolution ScanResolution { get; set; } = new ScanResolution(1024, 884);
        public Rect ReducedArea { get; set; } = new Rect(0, 0, 1, 1);
        public Time DwellTime { get; set; } = new Time(1e-6);
        public int ColorDepth { get; set; } = 8;
        public int LineIntegration { get; set; } = 1;
        public int NumberOfFrames { get; set; } = 1;
        public FilterType Filter { get; set; } = FilterType.None;
        public int ScanInterlacing { get; set; } = 1;

        public object Clone()
        {
            var copy = (ScanSettings)MemberwiseClone();
            copy.DwellTime = new Time(DwellTime.Value);
            return copy;
        }
    }
}

namespace Fei.Applications.SAL.Beams
{
    public interface IBeam
    {
        WorkingDistanceControl WorkingDistance { get; }
        Control<Length> HorizontalFieldWidth { get; }
        Control<Angle> ScanRotation { get; }
        IAutoScanRotation AutoScanRotation { get; }
        Control<Voltage> HighVoltage { get; }
        Control<double> CrossOverZoom { get; }
        Control<bool> BeamIsOn { get; }
        IStigmator Stigmator { get; }
        IScanning Scanning { get; }
        IElectronBeamLensModeControl LensModeControl { get; }
    }

    public interface IBeamDeceleration
    {
        bool IsAvailable { get; }
        Control<Voltage> LandingEnergy { get; }
    }

}

namespace Fei.Applications.SAL.Alignments
{
    public interface IAlignments
    {
        ElectronOpticsAlignment ElectronOpticsAlignment { get; }
    }

    public interface IElectronBeamCorrUIStigUpperX
    {
        Point TargetValue { get; set; }
        Limits<Point> LogicalLimits { get; }
    }

    public interface IElectronBeamCorrUIStigUpperY : IElectronBeamCorrUIStigUpperX { }

    public class PointControl : Control<Point>, IElectronBeamCorrUIStigUpperY
    {
        public PointControl(Point value, Limits<Point> limits) : base(value, limits) { }
    }

    /// <summary>The column's alignments, each a kept value.</summary>
    public class ElectronOpticsAlignment
    {
        public PointControl SourceTilt { get; set; }
        public PointControl LensAlignment { get; set; }
        public PointControl FocusCentering { get; set; }
        public Control<bool> FocusCenteringIsOn { get; set; } = new Control<bool>(false);
        public Control<Voltage> DirectHTValueForConditioning { get; set; }
        public PointControl CorrUIStigUpperX { get; set; }
        public PointControl CorrUIStigUpperY { get; set; }
    }
}

namespace Fei.Applications.SAL.Imaging
{
    public enum GetImageValidation
    {
        None,
        ThumbnailChannelStateAndDetectorAttach,
        HardwareOnly,
        FastUniqueFrame,
        IntensityProfile,
        CheckOpticsInFlux,
        ImageFromCompletedFrame,
        WithExpondingBeforeTimeStamp,
        DetectorMode,
        Frame,
        ErrorScanfield,
        Check,
        CheckNotCompletelyFilled,
        ApiaImageValidationIfAvailable,
        DontChange,
        RangeValid,
        RestartScan,
        StartsWithCompleteFrame,
        WaitForCompleteSingleFrame,
        Verified,
        Check_Auto_And_Frame_Averaging,
    }

    public enum FilterType
    {
        None,
        Average,
        Integrate,
        LineAveraging,
        NoFilter = None,
        Instant = None,
        AveragingType = Average,
        Averaging = Average,
        FrameIntegration = Integrate,
        NFrames = Integrate,
        Mean = Average,
        Frm_Avg = Average,
        RollingAverage = Average,
        ContrastBrightness = Average,
        Removal = None,
    }

    /// <summary>An imaging request the microscope could not serve.</summary>
    public class SALImagingException : Exception
    {
        public SALImagingException(string message) : base(message) { }
    }

    public enum ImageDataSourceState { Idle, Acquiring }

    public enum DciStrategy { Dynamic, AllAtOnce, DropScan }

    public interface ILut
    {
        double DigitalGain { get; set; }
        double DigitalGamma { get; set; }
        double DigitalOffset { get; set; }
    }

    public class Lut : ILut
    {
        public double DigitalGain { get; set; } = 1.0;
        public double DigitalGamma { get; set; } = 1.0;
        public double DigitalOffset { get; set; } = 0.0;
    }

    public class ImageGrabSettings
    {
        public ImageGrabSettings(ScanResolution resolution, Time dwellTime, int frameIntegration, DciStrategy dciStrategy)
        {
            Resolution = resolution; DwellTime = dwellTime; FrameIntegration = frameIntegration; DciStrategy = dciStrategy;
        }
        public ScanResolution Resolution { get; set; }
        public Time DwellTime { get; set; }
        public int FrameIntegration { get; set; }
        public DciStrategy DciStrategy { get; set; }
        public int ColorDepth { get; set; } = 8;
        public int LineIntegration { get; set; } = 1;
        public Rect ReducedAreaRegion { get; set; } = new Rect(0, 0, 1, 1);
        public bool LockSessionWhenAcquiringBigSnapshot { get; set; }
    }

    public class ValidationError
    {
        public ValidationError(string message) { Message = message; }
        public string Message { get; }
    }

    public interface IAdornedImageAcquisition
    {
        List<ValidationError> ValidateGrabSettings(ImageGrabSettings settings);
        AdornedImage AcquireImage(ImageGrabSettings settings);
    }

    public interface IImageDataSource
    {
        ScanSettings ReadCurrentScanSettings();
        void ApplyCurrentScanSettings(ScanSettings settings);
        ScanSettings ReadFullFrameScanSettings();
        void ApplyFullFrameScanSettings(ScanSettings settings);
        ScanSettings ReadReducedAreaScanSettings();
        void ApplyReducedAreaScanSettings(ScanSettings settings);
        void StartAcquiring();
        void StopAcquiring();
        void RestartScan();
        ImageDataSourceState GetState();
        void SetActiveInQuad();
        ILut LUT { get; }
        FilterType FilterType { get; set; }
        int GetFilterSetting(FilterType filterType);
        void SetFilterSetting(FilterType filterType, int frameCount);
        AdornedImage GetImage(GetImageValidation validation, int frameCount, double timeOut, int bits);
        AdornedImage GetImage(GetImageValidation validation, int frameCount, double timeOut);
        IAdornedImageAcquisition AdornedImageAcquisition { get; }
    }

    public interface IImageDataSourceProvider
    {
        IImageDataSource GetImageDataSource(BeamType beamType, int quadIndex);
        Detector GetAttachedDetector(BeamType beamType, int quadIndex);
        void SetDetector(BeamType beamType, Detector detector, int quadIndex);
        IEnumerable<DetectorType> AvailableDetectorTypes(BeamType beamType);
    }

    public class ImageDataSourceManager
    {
        private readonly IImageDataSourceProvider provider;
        public ImageDataSourceManager(IImageDataSourceProvider provider) { this.provider = provider; }
        public IImageDataSource GetImageDataSource(BeamType beamType, int quadIndex) => provider.GetImageDataSource(beamType, quadIndex);
    }

    public class DetectorManager
    {
        private readonly IImageDataSourceProvider provider;
        public DetectorManager(IImageDataSourceProvider provider) { this.provider = provider; }
        public Detector GetAttachedDetector(BeamType beamType, int quadIndex) => provider.GetAttachedDetector(beamType, quadIndex)?.Copy();
        public void SetDetector(BeamType beamType, Detector detector, int quadIndex) => provider.SetDetector(beamType, detector.Copy(), quadIndex);
        public List<DetectorType> AvailableDetectorTypes(BeamType beamType) => provider.AvailableDetectorTypes(beamType).ToList();
    }
}

namespace Fei.Applications.SAL.Infrastructure
{
    public static class ValidationErrorExtensions
    {
        public static string ConcatErrorMessages(this IEnumerable<Fei.Applications.SAL.Imaging.ValidationError> errors)
            => string.Join(Environment.NewLine, errors.Select(e => e.Message));
    }
}

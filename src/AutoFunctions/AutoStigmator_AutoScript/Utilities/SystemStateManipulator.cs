/*
 * Saves selected beam and acquisition settings into one private snapshot and writes chosen parts
 * of it back later. Each Backup method records one group and overwrites any earlier copy of that
 * group. Restore takes element ids and, for each id present, writes back only the stored values
 * that are not null. The beam and image data source passed to the constructor are used both for
 * reading and for writing.
 */
using System;
using System.Linq;
using System.Windows;

using Fei.Applications.SAL;
using Fei.Applications.SAL.Beams;
using Fei.Applications.SAL.Imaging;
using Fei.Common;
using Fei.Common.Quantities;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Utilities
{
    /// <summary>
    /// Backs up and restores selected parts of the system state.
    /// </summary>
    class SystemStateManipulator
    {
        #region Private Classes

        /// <summary>
        /// One slot per saved value; the nullable slots stay null until their Backup method runs,
        /// and Restore relies on that to skip groups that were never saved.
        /// </summary>
        private class SystemState
        {
            public Point<Voltage>? StigmatorValue { get; set; }
            public Length WorkingDistanceValue { get; set; }
            public Angle ScanRotationValue { get; set; }
            public ScanMode? ScanMode { get; set; }
            public ImageDataSourceState? ImageDataSourceState { get; set; }
            public FilterType? ScanningFilterType { get; set; }
            public int? ScanningFilterFrameCount { get; set; }
            public Rect? ReducedAreaLocation { get; set; }
            public Fei.Applications.SAL.ScanResolution? ReducedAreaResolution { get; set; }
            public Time ReducedAreaDwellTime { get; set; }

        }
        #endregion

        #region Private Fields

        /// <summary>
        /// Created once in the constructor and reused, so backups accumulate across calls for the
        /// lifetime of the instance.
        /// </summary>
        private readonly SystemState systemState;
        private readonly IBeam beam;
        private readonly IImageDataSource imageDataSource;

        #endregion

        #region Constructor

        public SystemStateManipulator(IBeam beam, IImageDataSource imageDataSource)
        {
            this.systemState = new SystemState();
            this.beam = beam;
            this.imageDataSource = imageDataSource;
        }

        #endregion

        #region Public Methods
        public void BackupStigmator()
        {
            // Stigmator, working distance and scan rotation are saved from TargetValue and written
            // back to TargetValue.
            this.systemState.StigmatorValue = this.beam.Stigmator.TargetValue;
        }

        public void BackupWorkingDistance()
        {
            this.systemState.WorkingDistanceValue = this.beam.WorkingDistance.TargetValue;
        }

        internal void BackupScanRotation()
        {
            this.systemState.ScanRotationValue = this.beam.ScanRotation.TargetValue;
        }

        public void BackupScanMode()
        {
            this.systemState.ScanMode = this.beam.Scanning.ScanMode.Mode;
        }

        public void BackupAcquisitionState()
        {
            this.systemState.ImageDataSourceState = this.imageDataSource.GetState();
        }

        public void BackupScanningFilter()
        {
            this.systemState.ScanningFilterType = this.imageDataSource.FilterType;
            // The frame count is read for the filter type that is current at backup time; Restore
            // sets that same type before applying the count.
            this.systemState.ScanningFilterFrameCount = this.imageDataSource.GetFilterSetting(this.imageDataSource.FilterType);
        }

        public void BackupReducedArea()
        {
            double left, right, top, bottom;
            this.beam.Scanning.ReducedAreaScanSettings.GetScanArea(out left, out right, out top, out bottom);
            
            // A Rect built from two corner points is the smallest rectangle containing both, so
            // the result is the same whichever way round the stored edges lie.
            this.systemState.ReducedAreaLocation = new System.Windows.Rect(new System.Windows.Point(left, top),
                                                                           new System.Windows.Point(right, bottom));
            this.systemState.ReducedAreaResolution = this.beam.Scanning.ReducedAreaScanSettings.Resolution;
            // Dwell time is saved from ActualValue, and Restore writes it back to ActualValue.
            this.systemState.ReducedAreaDwellTime = this.beam.Scanning.ReducedAreaScanSettings.DwellTime.ActualValue;

        }

        public void Restore(params SystemStateElementId[] elementsToRestore)
        {
            // Because each group is checked with Contains, groups are restored in the fixed order
            // of these blocks whatever order the ids are given in; duplicate ids have no extra
            // effect, and an empty call restores nothing.
            if (elementsToRestore.Contains(SystemStateElementId.Stigmator))
            {
                if (this.systemState.StigmatorValue != null)
                    this.beam.Stigmator.TargetValue = this.systemState.StigmatorValue.Value;
            }
            if (elementsToRestore.Contains(SystemStateElementId.WorkingDistance))
            {
                if (this.systemState.WorkingDistanceValue != null)
                    this.beam.WorkingDistance.TargetValue = this.systemState.WorkingDistanceValue;
            }
            if (elementsToRestore.Contains(SystemStateElementId.ScanRotation))
            {
                if (this.systemState.ScanRotationValue != null)
                    this.beam.ScanRotation.TargetValue = this.systemState.ScanRotationValue;
            }
            if (elementsToRestore.Contains(SystemStateElementId.ScanMode))
            {
                if (this.systemState.ScanMode != null)
                    this.beam.Scanning.ScanMode.Mode = this.systemState.ScanMode.Value;
            }
            if (elementsToRestore.Contains(SystemStateElementId.AcquisitionState))
            {
                if (this.systemState.ImageDataSourceState != null)
                {
                    // Only Acquiring and Idle are acted on; any other stored state leaves
                    // acquisition unchanged.
                    if (this.systemState.ImageDataSourceState == ImageDataSourceState.Acquiring)
                        this.imageDataSource.StartAcquiring();
                    else if (this.systemState.ImageDataSourceState == ImageDataSourceState.Idle)
                        this.imageDataSource.StopAcquiring();
                }
            }

            if (elementsToRestore.Contains(SystemStateElementId.ScanningFilter))
            {
                // Both the type and the frame count must have been saved; FilterType is set first,
                // and the count is then applied to that same type.
                if (this.systemState.ScanningFilterType != null && this.systemState.ScanningFilterFrameCount != null)
                {
                    this.imageDataSource.FilterType = this.systemState.ScanningFilterType.Value;
                    this.imageDataSource.SetFilterSetting(this.systemState.ScanningFilterType.Value, this.systemState.ScanningFilterFrameCount.Value);
                }
            }
            if (elementsToRestore.Contains(SystemStateElementId.ReducedArea))
            {
                // Area, resolution and dwell time are checked independently, so each is restored
                // on its own if its stored value is present.
                if (this.systemState.ReducedAreaLocation != null)
                {
                    this.beam.Scanning.ReducedAreaScanSettings.SetScanArea(this.systemState.ReducedAreaLocation.Value);
                }
                if (this.systemState.ReducedAreaResolution != null)
                    this.beam.Scanning.ReducedAreaScanSettings.Resolution = this.systemState.ReducedAreaResolution.Value;
                if (this.systemState.ReducedAreaDwellTime != null)
                    this.beam.Scanning.ReducedAreaScanSettings.DwellTime.ActualValue = this.systemState.ReducedAreaDwellTime;
            }            
        }

        #endregion
    }
}

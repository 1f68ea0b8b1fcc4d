/*
 * Holds the stigmator auto function's configuration. The parameterless constructor gives every
 * settable property a default. The public properties carry display-name and description attributes
 * for settings editors, and the rest stay internal to this assembly. IterationResults keeps an
 * instance and reads four of its values: the window length, the two alignment limits and the
 * working-distance correction switch. Changing those defaults therefore changes when a run counts
 * as aligned.
 */
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Common.Metadata;
using System.ComponentModel;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_AutoScript.Settings
{
    /// <summary>
    /// Class representing the Auto Stigmator Auto Function settings
    /// </summary>
    public class AutoStigmatorSettings : ISettings
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public AutoStigmatorSettings()
        {
            this.BeamType = BeamType.Electron;
            this.ReducedAreaLocation = new ReducedAreaLocation(0.375, 0.355, 0.625, 0.644);
            this.Resolution = new ImageResolution(1024, 884, 8);

            this.DwellTime = 1.0E-06;
            this.UseFourierDifferencesOnly = false;
            this.InitialFourierThreshold = (byte)90;

            this.WDStep = 330.0;
            this.WDSetStabilizationTimeMS = 50;

            // By default only the axis swap is on.
            // FourierThresholdHelper.ThresholdData.ComputeResults takes flags with the same names
            // and applies the axis swap before either polarity swap.
            this.SwapAxes = true;
            this.SwapXPolarity = false;
            this.SwapYPolarity = false;

            this.DoSimpleDiagnosticMeasurement = false;
            this.DoScanRotDiagnosticMeasurement = false;
            this.StoreThresholdedImages = false;

            this.StigmationStep = 14.0;
            this.MaxStigIterations = 20;
            // With these defaults IterationResults treats a run as aligned once the mean |Ax| and
            // mean |Ay| over the last 3 results are at most 3.0 and every single result in that
            // window stays below 6.0. Before 3 results exist, only the newest one is checked
            // against 3.0.
            this.AlignedThreshold = 3.0;
            this.AlignedAveragingThresholdForEach = 6.0;
            this.AlignedNumOfAveragedResults = 3;

            // Read by IterationResults.ShouldCorrectWD; while this is false no working-distance
            // correction is ever requested, whatever R is.
            this.DoWDCorrection = true;
            this.BaseWDCorrectionStep = 7;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the type of the auto function
        /// </summary>
        public AutoFunctionType Type { get { return AutoFunctionType.Stigmator; } }
        /// <summary>
        /// DisplayName and Description from System.ComponentModel supply the label and help text
        /// that property-grid style editors show; none of the internal properties below carry them.
        /// </summary>
        [DisplayName("Beam Type")]
        [Description("Beam type to run the auto function for")]
        public BeamType BeamType { get; set; }
        [DisplayName("Resolution")]
        [Description("Scanning resolution to run the auto function at")]
        public IImageResolution Resolution { get; set; }
        [DisplayName("Reduced Area Location")]
        [Description("Location of reduced area to run the auto function in")]
        public IReducedAreaLocation ReducedAreaLocation { get; set; }
        [DisplayName("Dwell Time")]
        [Description("Dwell time to run the auto function at")]

        public double DwellTime { get; set; }
        /// <summary>
        /// Settings for DoWD inner loop.
        /// </summary>
        internal double WDStep { get; set; }

        /// <summary>
        /// Settings for DoWDCorrection (if we want to only measure or also change after the stigmator end)
        /// </summary>
        internal bool DoWDCorrection { get; set; }
        internal double BaseWDCorrectionStep { get; set; }
        internal int WDSetStabilizationTimeMS { get; set; }

        /// <summary>
        /// Settings for Stigmator auto function
        /// </summary>
        internal double StigmationStep { get; set; }
        internal int MaxStigIterations { get; set; }
        internal bool SwapAxes { get; set; }
        internal bool SwapXPolarity { get; set; }
        internal bool SwapYPolarity { get; set; }
        /// <summary>
        /// Held as a byte, so any starting threshold must lie between 0 and 255.
        /// </summary>
        internal byte InitialFourierThreshold { get; set; }
        /// <summary>
        /// If true, we use difference signals only.
        /// </summary>
        internal bool UseFourierDifferencesOnly { get; set; }
        internal bool DoSimpleDiagnosticMeasurement { get; set; }
        internal bool DoScanRotDiagnosticMeasurement { get; set; }
        internal double AlignedThreshold { get; set; }
        /// <summary>
        /// Window length for IterationResults: once this many results are stored, each new one
        /// evicts the oldest, and averaging happens only while the count equals this value. A value
        /// of zero makes AddResult call RemoveLast on an empty list, which throws.
        /// </summary>
        internal int AlignedNumOfAveragedResults { get; set; }
        internal double AlignedAveragingThresholdForEach { get; set; }
        internal bool StoreThresholdedImages { get; set; }
        #endregion

        #region Public methods
        public bool CopyFrom(ISettings source)
        {
            return false;
        }
        #endregion
    }
}

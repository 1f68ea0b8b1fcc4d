namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl
{
    /// <summary>
    /// Stigmation result that contains information about iterations, starting sharpness and ending sharpness.
    /// </summary>
    public class StigmatorOngEtAlResult
    {
        /// <summary>
        /// Starting sharpness, the sharpness without astigmatism.
        /// </summary>
        public double Starting_sharpness = 0;

        /// <summary>
        /// Sharpness of a signal perpendicular to scan direction for tuner rotation = 0.
        /// </summary>
        public double Starting_sharpnessX = 0;

        /// <summary>
        /// Sharpness of a signal parallel to scan direction for tuner rotation = 0.
        /// </summary>
        public double Starting_sharpnessY = 0;

        /// <summary>
        /// Ending sharpness, the sharpness of the image at the end of the stigmation process, when an image with maximum sharpness is produced.
        /// </summary>
        public double Ending_sharpness = 0;

        /// <summary>
        /// Sharpness of a signal perpendicular to scan direction for ending tuner rotation.
        /// </summary>
        public double Ending_sharpnessX = 0;

        /// <summary>
        /// Sharpness of a signal parallel to scan direction for ending tuner rotation.
        /// </summary>
        public double Ending_sharpnessY = 0;

        /// <summary>
        /// The number of the current iteration.
        /// </summary>
        public int NumberOfIterationPerformed = 0;

        /// <summary>
        /// The number of iterations that is going to be performed.
        /// </summary>
        public int MaxNumberOfIterationPerformed = 0;

        /// <summary>
        /// The default values when the automaticall stigmator starts.
        /// </summary>
        public StigmatorOngEtAlResult() { }
    }
}

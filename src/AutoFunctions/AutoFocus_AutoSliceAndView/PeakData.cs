namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView
{
    /// <summary>
    /// Structure keeping data about the sharpness peak (machine-vision sharpness model).
    /// </summary>
    internal struct PeakData
    {
        /// <summary>
        /// Returns true if there seems to be no sharpness peak in given sharpness data.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is flat; otherwise, <c>false</c>.
        /// </value>
        public bool IsFlat { get; set; }


        /// <summary>
        /// Index of the maximum gradient (field) value (index starts with one, because every gradient
        /// value is defined by two successive sharpness points).
        /// </summary>
        /// <value>
        /// The index of the gradient.
        /// </value>
        public int GradientIndex { get; set; }


        /// <summary>
        /// Index of the maximum sharpness value.
        /// </summary>
        /// <value>
        /// The index of the maximum sharpness value.
        /// </value>
        public int MaxSharpnessIndex { get; set; }


        /// <summary>
        /// The value of (predicted) sharpness peak.
        /// </summary>
        /// <value>
        /// The max sharpness.
        /// </value>
        public double MaxSharpness { get; set; }
    }
}

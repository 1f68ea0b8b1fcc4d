using System.Collections.Generic;
using Fei.Common.Quantities;


namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView
{
    /// <summary>
    /// Defines informative result data structure to be passed by focus callback. 
    /// </summary>
    public sealed class AutoFocusResultData
    {
        /// <summary>
        /// Gets or sets the found WD. MAY BE EMPTY QUANTITY!
        /// </summary>
        /// <value>
        /// The found WD.
        /// </value>
        public Length FoundWd { get; set; } = new Length();

        /// <summary>
        /// Gets or sets SharpnessData assigned to WD values.
        /// </summary>
        /// <value>
        /// The sharpness data.
        /// </value>
        public Dictionary<Length, double[]> SharpnessData { get; set; } = new Dictionary<Length, double[]>();
    }
}

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocusCentering_VolumeScope.Utilities
{
    /// <summary>
    /// Available bitness types of the images.
    /// </summary>
    public enum Bitness
    {
        /// <summary>
        /// 8 bit depth
        /// </summary>
        gray8 = 0,

        /// <summary>
        /// 16 bit depth
        /// </summary>
        gray16
    };
}

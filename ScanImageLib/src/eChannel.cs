namespace Agilent.MicroArray.ScanImageLib
{
    /// <summary>
    /// The two supported dye channels.
    /// </summary>
    public enum eChannel
    {
        /// <summary>  the first channel </summary>
        eRed = 0,
        /// <summary> the second channel </summary>
        eGreen,
        /// <summary>
        /// Equals the channel count, 2, so it can size per-channel arrays.
        /// </summary>
        eSIZE,	 // always after last visible item
    }
}

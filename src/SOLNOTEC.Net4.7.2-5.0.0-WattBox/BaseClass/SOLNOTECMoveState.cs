namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Movement state of a device that opens and closes.
    /// </summary>
    public enum SOLNOTECMoveState
    {
        /// <summary>
        /// Fully open.
        /// </summary>
        open,

        /// <summary>
        /// Fully closed.
        /// </summary>
        closed,

        /// <summary>
        /// Moving towards open.
        /// </summary>
        opening,

        /// <summary>
        /// Moving towards closed.
        /// </summary>
        closing,
    }
}

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Mode of a WattBox outlet.
    /// </summary>
    public enum WattBoxMode
    {
        /// <summary>
        /// Mode not yet read.
        /// </summary>
        unknown,

        /// <summary>
        /// Outlet can be switched.
        /// </summary>
        enabled,

        /// <summary>
        /// Outlet cannot be switched.
        /// </summary>
        disabled,

        /// <summary>
        /// Outlet can only be power-cycled.
        /// </summary>
        resetOnly,
    }
}

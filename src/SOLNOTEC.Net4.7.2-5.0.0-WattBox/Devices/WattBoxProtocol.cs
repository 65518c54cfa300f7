namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Protocol used to communicate with a WattBox.
    /// </summary>
    public enum WattBoxProtocol
    {
        /// <summary>
        /// Not linked.
        /// </summary>
        none,

        /// <summary>
        /// Telnet.
        /// </summary>
        telnet,

        /// <summary>
        /// HTTP/XML.
        /// </summary>
        xml,
    }
}

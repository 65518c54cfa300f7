namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Representation of a relay that can be opened (off) or closed (on).
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SOLNOTECRelayDevice"/> class.
        /// </summary>
        public SOLNOTECRelayDevice()
        {
        }

        /// <summary>
        /// Issued to tell the relay to open.
        /// </summary>
        public virtual void setOpen()
        {
        }

        /// <summary>
        /// Issued to tell the relay to close.
        /// </summary>
        public virtual void setClose()
        {
        }
    }
}

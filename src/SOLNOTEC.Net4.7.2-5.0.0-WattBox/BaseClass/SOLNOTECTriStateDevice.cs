namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Representation of a controllable device that can be moved between on/off/stop positions.
    /// </summary>
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>
        /// Current position of the device.
        /// </summary>
        private double currentPosition;

        /// <summary>
        /// Supports tilting in an open position.
        /// </summary>
        private bool openTilt;

        /// <summary>
        /// Supports tilting in a closed position.
        /// </summary>
        private bool closeTilt;

        /// <summary>
        /// Position Scale of the shade percentages
        /// </summary>
        private SOLNOTECScale currentPositionScale = new SOLNOTECScale();

        /// <summary>
        /// Initializes a new instance of the <see cref="SOLNOTECTriStateDevice"/> class.
        /// </summary>
        public SOLNOTECTriStateDevice()
        {
        }

        /// <summary>
        /// Gets the current position of the device.
        /// </summary>
        public double position { get => currentPosition; set => currentPosition = value; }

        /// <summary>
        /// Gets the Position Scale
        /// </summary>
        public SOLNOTECScale positionScale { get => currentPositionScale; set => currentPositionScale = value; }

        /// <summary>
        /// Gets a value indicating whether the device supports tilting any open position
        /// </summary>
        public bool hasOpenTilt { get => openTilt; set => openTilt = value; }

        /// <summary>
        /// Gets a value indicating whether the device supports tilting any close position
        /// </summary>
        public bool hasCloseTilt { get => closeTilt; set => closeTilt = value; }

        /// <summary>
        /// Issued to tell the shade/curtain be fully open.
        /// </summary>
        public virtual void setOpen()
        {
        }

        /// <summary>
        /// Issued to tell the shade/curtain be fully closed.
        /// </summary>
        public virtual void setClose()
        {
        }

        /// <summary>
        /// Issued to tell the shade/curtain to stop.
        /// </summary>
        public virtual void setStop()
        {
        }

        /// <summary>
        /// Sets the desired position to the value
        /// </summary>
        /// <param name="value">The desired position of the device.</param>
        public virtual void setPosition(double value)
        {
        }

        /// <summary>
        /// Sets the desired tilt position open
        /// </summary>
        public virtual void setTiltOpen()
        {
        }

        /// <summary>
        /// Sets the desired tilt position closed
        /// </summary>
        public virtual void setTiltClose()
        {
        }

        /// <summary>
        /// Indictates the user set the desired tilt position.
        /// </summary>
        /// <param name="value">The desired tilt position shade device.</param>
        public virtual void setTiltPosition(double value)
        {
        }
    }
}

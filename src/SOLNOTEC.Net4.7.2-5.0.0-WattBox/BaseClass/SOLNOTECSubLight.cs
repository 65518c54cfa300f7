namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Representation of a light source within a Controllable Device.
    /// </summary>
    /// <remarks>
    /// This class is designed to encapsulate the properties and status of a light,
    /// including its presence, visibility, power state (on/off), dimming capabilities,
    /// and lighting level.
    /// </remarks>
    public class SOLNOTECSubLight
    {
        /// <summary>
        /// Is the light source present on the device?
        /// </summary>
        private bool present;

        /// <summary>
        /// Does the light have a level?
        /// </summary>
        private bool levelSupported;

        /// <summary>
        /// Is it on?
        /// </summary>
        private bool on;

        /// <summary>
        /// Current level of the light
        /// </summary>
        private double currentLevel;

        /// <summary>
        /// Should we be showing this light?
        /// </summary>
        private bool shown = true;

        /// <summary>
        /// Scale of the light
        /// </summary>
        private SOLNOTECScale lightScale = new SOLNOTECScale();

        /// <summary>
        /// Initializes a new instance of the <see cref="SOLNOTECSubLight"/> class.
        /// </summary>
        public SOLNOTECSubLight()
        {
        }

        /// <summary>
        /// Gets a value indicating whether the sub-light is present in the device.
        /// </summary>
        public bool isPresent { get => present; set => present = value; }

        /// <summary>
        /// Gets a value indicating whether the light is being shown.
        /// </summary>
        public bool isShown { get => shown; set => shown = value; }

        /// <summary>
        /// Gets a value indicating whether the light has a level function. Such as dimming.
        /// </summary>
        public bool hasLevel { get => levelSupported; set => levelSupported = value; }

        /// <summary>
        /// Gets a value indicating whether the light is on.
        /// </summary>
        public bool isOn { get => on; set => on = value; }

        /// <summary>
        /// Gets the value associated with the element.
        /// </summary>
        public double level { get => currentLevel; set => currentLevel = value; }

        /// <summary>
        /// Gets or sets the scale used for display within this sub-light.
        /// </summary>
        public SOLNOTECScale scale { get => lightScale; set => lightScale = value; }
    }
}

namespace SOLNOTEC.BaseClass
{
    using System;

    /// <summary>
    /// Representation of a Switch with an optional a dimming control.
    /// </summary>
    public class SOLNOTECSwitchDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Type of switch device
        /// </summary>
        private SOLNOTECSwitchCat category;

        /// <summary>
        /// Does this device have dimming?
        /// </summary>
        private bool dimmable;

        /// <summary>
        /// Does this device have internal ramp support?
        /// </summary>
        private bool intRamp;

        /// <summary>
        /// Current Intensity of the device
        /// </summary>
        private double intensity;

        /// <summary>
        /// The current target transition time
        /// </summary>
        private long fadeTicks;

        /// <summary>
        /// Scale of the light
        /// </summary>
        private SOLNOTECScale intensityScale = new SOLNOTECScale();

        /// <summary>
        /// Unit of measurement of the target transition time.
        /// </summary>
        private long ttUnitMs = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="SOLNOTECSwitchDevice"/> class.
        /// </summary>
        public SOLNOTECSwitchDevice()
        {
        }

        /// <summary>
        /// Gets or sets the specific category type for this Switch
        /// </summary>
        public SOLNOTECSwitchCat Category { get => category; set => category = value; }

        /// <summary>
        /// Gets a value indicating whether the device supports dimming
        /// </summary>
        public bool isDimmable { get => dimmable; set => dimmable = value; }

        /// <summary>
        /// Gets a value indicating whether the device internal ramp support
        /// </summary>
        public bool hasIntRamp { get => intRamp; set => intRamp = value; }

        /// <summary>
        /// Gets the dimmer intensity
        /// </summary>
        public double Intensity { get => intensity; set => intensity = value; }

        /// <summary>
        /// Gets the Scale of the boundaries of the Intensity
        /// </summary>
        public SOLNOTECScale IScale { get => intensityScale; set => intensityScale = value; }

        /// <summary>
        /// Gets the current target transition time in milliseconds.
        /// </summary>
        public long FadeTicks { get => fadeTicks; set => fadeTicks = value; }

        /// <summary>
        /// Gets the unit of measurement of the transition time in milliseconds.
        /// </summary>
        public long TTunitMs { get => ttUnitMs; set => ttUnitMs = value; }

        /// <summary>
        /// Gets the target transition time based on the TTUnit.
        /// </summary>
        /// <remarks>
        /// The Target Transition time is in milliseconds all the way through the program
        /// but if say the device only supports seconds for measurement it is expressed
        /// here which will devide the need by the TTunitMs and set the desired value.
        /// </remarks>
        public long TTdevice
        {
            get
            {
                if (TTunitMs > 0)
                {
                    return FadeTicks / TTunitMs;
                }
                else
                {
                    return FadeTicks;
                }
            }
            set
            {
                // if if intalized as zero TTunitMs then assume the passed in value is in milliseconds.
                FadeTicks = TTunitMs <= 0 ? value : value * TTunitMs;
            }
        }

        /// <summary>
        /// Sets the device to ON
        /// </summary>
        /// <param name="fade">Target Transition Time</param>
        public void setOn(long fade)
        {
            onConsole?.Invoke($"{Name}, setOn(fade{fade})");
            FadeTicks = fade;
            setOn();
        }

        /// <summary>
        /// Sets the device to Off
        /// </summary>
        /// <param name="fade">Target Transition Time</param>
        public void setOff(long fade)
        {
            onConsole?.Invoke($"{Name}, setOff(fade{fade})");
            FadeTicks = fade;
            setOff();
        }

        /// <summary>
        /// Sets the Intensity of the dimmer
        /// </summary>
        /// <param name="i">Intensity to Set</param>
        /// <param name="fade">Target Transition Time</param>
        public void setI(double i, long fade)
        {
            onConsole?.Invoke($"{Name}, setI(i:{i},fade:{fade})");
            Intensity = i;
            FadeTicks = fade;
            setI();
        }

        /// <summary>
        /// On is Set.
        /// </summary>
        public virtual void setOn()
        {
        }

        /// <summary>
        /// Off is Set.
        /// </summary>
        public virtual void setOff()
        {
        }

        /// <summary>
        /// Intensity is Set.
        /// </summary>
        public virtual void setI()
        {
        }

        /// <summary>
        /// User Started Intensity Up
        /// </summary>
        public virtual void setIntUp()
        {
        }

        /// <summary>
        /// User Started Intensity Down
        /// </summary>
        public virtual void setIntDown()
        {
        }

        /// <summary>
        /// User Stopped Intensity.
        /// </summary>
        public virtual void setIntStop()
        {
        }
    }
}

/*
 * Defines the base types for device integrations. An action holder carries delegate fields that
 * pass console text, exceptions, begin and end signals, added or updated devices, and IP, login or
 * other errors to whoever assigns them. A device base holds identity strings, on, available and
 * initialized flags, and polling settings. Subclasses add movement state with transition times,
 * press and release hooks, and a cover category. Every delegate field starts null, so callers must
 * check it before invoking.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action<string> onError;

        /// <summary>
        /// Empty here so derived classes can override it; it does not clear the delegate fields.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }

    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool isOn { get; set; }
        /// <summary>
        /// Devices start marked available, while the other flags start false.
        /// </summary>
        public bool isAvailable { get; set; } = true;
        public bool isInitialized { get; set; }
        public bool hasPolling { get; set; }
        public int pollingSeconds { get; set; }
        /// <summary>
        /// The bounds default to 30 and 300; pollingSeconds starts at 0, and nothing in this class
        /// clamps it to them.
        /// </summary>
        public int pollingMin { get; set; } = 30;
        public int pollingMax { get; set; } = 300;

        public virtual void pollingUpdate()
        {
        }
    }

    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
        public SOLNOTECMoveState state { get; set; }
        public bool hasStop { get; set; }
        public bool hasEntry { get; set; }
        public bool hasTransition { get; set; } = true;
        /// <summary>
        /// Both transitions default to 5000, the same for opening and closing.
        /// </summary>
        public long transitionOpen { get; set; } = 5000L;
        public long transitionClose { get; set; } = 5000L;

        public bool isMoving
        {
            // Only opening and closing count as moving; every other state yields false.
            get { return state == SOLNOTECMoveState.opening || state == SOLNOTECMoveState.closing; }
        }
    }

    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        public virtual void setPress()
        {
        }

        public virtual void setRelease()
        {
        }
    }

    public class SOLNOTECCoverDevice : SOLNOTECTriStateDevice
    {
        public SOLNOTECCoverCat Category { get; set; }
    }
}

using System;

namespace Valmebex.Communications.USB
{
    /// <summary>
    /// Contains information about a connection change detected by a <see cref="USBDeviceObserver"/>.
    /// </summary>
    public class DeviceConnectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initialises the event data; a disconnection is never new.
        /// </summary>
        public DeviceConnectionChangedEventArgs(USBDevice device, ConnectionAction action, bool isNewDevice = false)
        {
            Device = device;
            Action = action;
            IsNewDevice = isNewDevice;
        }

        /// <summary>
        /// Gets the device that connected or disconnected.
        /// </summary>
        public USBDevice Device { get; private set; }

        /// <summary>
        /// Gets whether the device connected or disconnected.
        /// </summary>
        public ConnectionAction Action { get; private set; }

        /// <summary>
        /// Gets whether a connected device was attached after the observer started, rather than already attached.
        /// </summary>
        public bool IsNewDevice { get; private set; }
    }
}

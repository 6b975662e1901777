using System;
using System.Linq;

namespace Valmebex.Communications.USB
{
    /// <summary>
    /// Result codes for communications operations; Success is zero, so a default value reads as
    /// success.
    /// </summary>
    public enum USBResult
    {
        /// <summary>
        /// Indicates that a communications operation completed successfully.
        /// </summary>
        Success = 0x00,

        /// <summary>
        /// Indicates that a communications operation timed out.
        /// </summary>
        Timeout = 0x01,

        /// <summary>
        /// Indicates that an unknown error occurred.
        /// </summary>
        Error = 0x02,

        /// <summary>
        /// Reported when the logger is removed while an operation is in progress.
        /// </summary>
        LoggerDisconnected = 0x03
    }

    /// <summary>
    /// Represents the types of outputs that a device can transmit over the USB connection. 
    /// </summary>
    [Flags]
    public enum OutputType
    {
        /// <summary>
        /// The data type of the output
        /// </summary>
        Data = 0x01,

        /// <summary>
        /// Indicates the status of a test the device is carrying out
        /// </summary>
        Prompt = 0x02,

        /// <summary>
        /// The response to a command sent to the device
        /// </summary>
        Response = 0x04,

        /// <summary>
        /// Flag values are distinct bits, so several output types can be combined in one value with
        /// bitwise OR.
        /// </summary>
        Echo = 0x08
    }

    /// <summary>
    /// Represents the level of complexity of messages that a device can output to the host.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Indicates that a message contains just its data, with no metadata about the device or where it came from.
        /// </summary>
        Basic = 0x00,

        /// <summary>
        /// Indicates that a message contains its metadata plus the message contents.
        /// </summary>
        Detailed = 0x01,

        /// <summary>
        /// Indicates that a message is a binary data message (e.g. a set of readings)
        /// </summary>
        Data = 0x02
    }

    /// <summary>
    /// Tells DeviceConnectionChangedEventArgs whether a device was plugged in or removed; the
    /// observer raises Connected on a background thread and Disconnected from the device's own
    /// callback.
    /// </summary>
    public enum ConnectionAction
    {
        Connected = 0,
        Disconnected = 1
    }
}

using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Valmebex.Communications.USB
{
    /// <summary>
    /// Represents a USB device opened through the WinUSB driver.
    /// </summary>
    public class WinUSBDevice
    {
        private const byte USB_DEVICE_DESCRIPTOR_TYPE = 0x01;

        // Held so that the device handle stays open while the device is in use.
        private SafeFileHandle m_DeviceHandle;
        private IntPtr m_InterfaceHandle;

        private WinUSBDevice(string devicePath, SafeFileHandle deviceHandle, IntPtr interfaceHandle)
        {
            Path = devicePath;
            m_DeviceHandle = deviceHandle;
            m_InterfaceHandle = interfaceHandle;
        }

        /// <summary>
        /// Gets the interface path that the device was opened with.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Tells whether a device path's vendor and product IDs are the given ones, in any letter case; a null or empty ID matches any device.
        /// </summary>
        public static bool CheckIDs(string devicePath, string vendorID, string productID)
        {
            return IDMatches(devicePath, "vid_", vendorID) && IDMatches(devicePath, "pid_", productID);
        }

        private static bool IDMatches(string devicePath, string prefix, string id)
        {
            return string.IsNullOrEmpty(id) || string.Equals(Regex.Match(devicePath, prefix + "([0-9a-f]+)", RegexOptions.IgnoreCase).Groups[1].Value, id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens a device path for overlapped, shared reading and writing and initialises WinUSB on it; null when either fails.
        /// </summary>
        public static WinUSBDevice InitialiseDevice(string devicePath)
        {
            SafeFileHandle deviceHandle;
            try
            {
                deviceHandle = File.OpenHandle(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.Asynchronous);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }

            IntPtr interfaceHandle;
            if (!WinUSB.WinUsb_Initialize(deviceHandle, out interfaceHandle))
            {
                deviceHandle.Dispose();
                return null;
            }
            return new WinUSBDevice(devicePath, deviceHandle, interfaceHandle);
        }

        /// <summary>
        /// Asks the device for its device descriptor; false once the device no longer answers.
        /// </summary>
        public bool IsConnected()
        {
            byte[] descriptor = new byte[18];
            int transferred;
            return WinUSB.WinUsb_GetDescriptor(m_InterfaceHandle, USB_DEVICE_DESCRIPTOR_TYPE, 0, 0, descriptor, descriptor.Length, out transferred) && transferred == descriptor.Length;
        }
    }
}

using System.Threading;

namespace Valmebex.Communications.USB
{
    /// <summary>
    /// Represents a connected USB device, watched for its disconnection.
    /// </summary>
    public class USBDevice
    {
        /// <summary>
        /// Represents an event handler that is told that a device no longer answers.
        /// </summary>
        /// <param name="device">The device that disconnected.</param>
        public delegate void DisconnectedDelegate(USBDevice device);

        /// <summary>
        /// Occurs once, on the device's watch thread, when the device no longer answers.
        /// </summary>
        public event DisconnectedDelegate Disconnected;

        private readonly object m_StartLock = new object();
        private Thread m_WatchThread;
        private bool m_StopWatch;

        /// <summary>
        /// Creates a device around an opened WinUSB device.
        /// </summary>
        public USBDevice(WinUSBDevice winUSBDevice)
        {
            WinUSBDevice = winUSBDevice;
        }

        /// <summary>
        /// Gets the opened WinUSB device.
        /// </summary>
        public WinUSBDevice WinUSBDevice { get; private set; }

        /// <summary>
        /// Starts watching the device on a thread of its own, asking it every 200 ms whether it still answers.
        /// </summary>
        public void Start()
        {
            // The observer's Start and its scan thread may both start a device at once.
            lock (m_StartLock)
            {
                m_StopWatch = false;
                if (m_WatchThread == null || !m_WatchThread.IsAlive)
                {
                    m_WatchThread = new Thread(WatchLoop);
                    m_WatchThread.Name = "USB Device Watch Thread (" + WinUSBDevice.Path + ")";
                    m_WatchThread.IsBackground = true;
                    m_WatchThread.Start();
                }
            }
        }

        /// <summary>
        /// Ends the watching within one 200 ms pass.
        /// </summary>
        public void Stop()
        {
            m_StopWatch = true;
        }

        private void WatchLoop()
        {
            while (!m_StopWatch)
            {
                if (!WinUSBDevice.IsConnected())
                {
                    if (this.Disconnected != null)
                    {
                        this.Disconnected(this);
                    }
                    return;
                }
                Thread.Sleep(200);
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Valmebex.Communications.USB
{
    /// <summary>
    /// Represents an object that handles the detection and listing of connected USB devices.
    /// </summary>
    public class USBDeviceObserver
    {
        /// <summary>
        /// Represents an event handler that is used to inform consumers of the object that a connection change detected by the observer.
        /// </summary>
        /// <param name="sender">The object which invokes the event.</param>
        /// <param name="e">Contains information about the connection change detected.</param>
        public delegate void ConnectionsChangedDelegate(object sender, DeviceConnectionChangedEventArgs e);

        /// <summary>
        /// Default interface class used by the parameterless GetObserver overload; any other device
        /// kind needs its own GUID.
        /// </summary>
        public static readonly Guid DEFAULT_DEVICE_GUID = new Guid("{0x58D07210, 0x27C1, 0x11DD, {0xBD, 0x0B, 0x08, 0x59, 0x20, 0x0C, 0x9A, 0x66}}");

        /// <summary>
        /// Occurs when a connection change is detected by this observer.
        /// </summary>
        public event ConnectionsChangedDelegate ConnectionChanged;

        private static Dictionary<string, USBDeviceObserver> m_ActiveObservers = new Dictionary<string, USBDeviceObserver>();
        private static readonly object padlock = new object();        

        private Thread m_ObservationThread;
        private ConcurrentDictionary<string, USBDevice> m_ConnectedDevices = new ConcurrentDictionary<string, USBDevice>();
        private bool m_StopScan;
        private bool m_DetectedDevicesAreNew;

        /// <summary>
        /// Gets an array of <see cref="USBDevice"/> objects that represet the most recent list of currently connected devices detected by calling this observer's <see cref="Start"/> method.
        /// </summary>
        public USBDevice[] ConnectedDevices
        {
            get 
            {
                return m_ConnectedDevices.Values.ToArray();
            }
        }

        public Guid DeviceGuid { get; private set; }
        
        public string VendorID { get; private set; }

        public string ProductID { get; private set; }
        
        private USBDeviceObserver(Guid deviceGuid, string vendorID, string productID)
        {
            DeviceGuid = deviceGuid;
            
            ProductID = productID;
            VendorID = vendorID;
        }

        public static USBDeviceObserver GetObserver()
        {
            return GetObserver(DEFAULT_DEVICE_GUID, null, null);
        }

        public static USBDeviceObserver GetObserver(Guid deviceGuid, string productID, string vendorID)
        {
            // The key is the GUID text followed by the product and vendor IDs, with null treated
            // as empty, so a null ID and an empty ID share one observer.
            string key = deviceGuid.ToString() + (productID == null ? string.Empty : productID) + (vendorID == null ? string.Empty : vendorID);
                
            // The lock only guards the shared observer table.
            lock (padlock)
            {
                if (m_ActiveObservers.ContainsKey(key))
                {
                    // A cached observer is restarted on every lookup, while a new one is returned
                    // unstarted and needs an explicit Start call.
                    m_ActiveObservers[key].Start();
                    return m_ActiveObservers[key];
                }
                else
                {
                    USBDeviceObserver newObserver = new USBDeviceObserver(deviceGuid, vendorID, productID);
                    m_ActiveObservers.Add(key, newObserver);
                    return newObserver;
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly: a scan thread is created and started when none is running,
        /// and every known device is started again; after a Stop it first waits for the stopped
        /// thread to end.
        /// </summary>
        public void Start()
        {
            if (m_StopScan && m_ObservationThread != null)
            {
                m_ObservationThread.Join();
            }
            m_StopScan = false;
            if(m_ObservationThread == null || !m_ObservationThread.IsAlive)
            {
                m_ObservationThread = new Thread(DeviceDetectionLoop);
            }

            if(!m_ObservationThread.IsAlive)
            {
                m_ObservationThread.Name = @"USB Device Observation Thread: " + DeviceGuid.ToString();                
                m_ObservationThread.Start();
            }

            foreach (var device in m_ConnectedDevices.Values.ToArray())
            {
                device.Start();
            }
        }

        /// <summary>
        /// Only sets a flag; the scan loop notices it within one 200 ms pass, and the call does not
        /// wait for the thread to end.
        /// </summary>
        public void Stop(bool stopDevices)
        {
            m_StopScan = true;

            if(stopDevices == true)
            {
                foreach (var device in m_ConnectedDevices.Values.ToArray())
                {
                    device.Stop();
                }
            }
        }

        private void DeviceDetectionLoop()
        {
            while (!m_StopScan)
            {
                var detectedDevicePaths = WinUSB.GetConnectedDevicePaths(DeviceGuid);

                foreach (var devicePath in detectedDevicePaths)
                {
                    // The ID check is skipped for paths already tracked, so each path is opened
                    // once until its device disconnects.
                    if (!m_ConnectedDevices.ContainsKey(devicePath) && WinUSBDevice.CheckIDs(devicePath, VendorID, ProductID))
                    {
                        WinUSBDevice newDevice = WinUSBDevice.InitialiseDevice(devicePath);

                        if (newDevice != null)
                        {
                            m_ConnectedDevices.TryAdd(devicePath, new USBDevice(newDevice));
                            m_ConnectedDevices[devicePath].Disconnected += USBDevice_Disconnected;
                            // The flag is false throughout the first pass, so devices already
                            // attached at start are reported as not new; later passes report them
                            // as new.
                            FireDetectedEvent(m_ConnectedDevices[devicePath], m_DetectedDevicesAreNew);
                            m_ConnectedDevices[devicePath].Start();
                        }
                    }
                }

                // Polls every 200 ms, which bounds how quickly a plug-in is noticed.
                m_DetectedDevicesAreNew = true;
                Thread.Sleep(200);
            }
        }

        private void FireDetectedEvent(USBDevice a_NewDevice, bool a_IsNewDevice)
        {
            // Raised on its own thread so a slow handler cannot hold up the scan loop; the order
            // of events across devices is therefore not guaranteed.
            Thread t = new Thread(delegate ()
            {                
                if (this.ConnectionChanged != null)
                {
                    this.ConnectionChanged(this, new DeviceConnectionChangedEventArgs(a_NewDevice, ConnectionAction.Connected, a_IsNewDevice));
                }
            });

            t.Name = "Device Connected Event Thread (" + a_NewDevice.WinUSBDevice.Path + ")";
            t.Start();            
        }

        /// <summary>
        /// Handlers are told before the device is stopped and removed, so they still see it in
        /// ConnectedDevices; removing it lets the next scan detect it again.
        /// </summary>
        private void USBDevice_Disconnected(USBDevice disconnectedDevice)
        {
            if(this.ConnectionChanged != null)
            {
                this.ConnectionChanged(this, new DeviceConnectionChangedEventArgs(disconnectedDevice, ConnectionAction.Disconnected));
            }
            disconnectedDevice.Stop();            
            m_ConnectedDevices.TryRemove(disconnectedDevice.WinUSBDevice.Path, out _);
        }        
    }
}

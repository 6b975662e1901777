using System;
using Valmebex.Communications.USB;

// Watches the data logger's devices, or, given a vendor ID and a product ID, only those, until Enter.
USBDeviceObserver observer = args.Length == 2
    ? USBDeviceObserver.GetObserver(USBDeviceObserver.DEFAULT_DEVICE_GUID, args[1], args[0])
    : USBDeviceObserver.GetObserver();
observer.ConnectionChanged += (sender, e) =>
{
    string kind = e.Action == ConnectionAction.Disconnected ? "" : e.IsNewDevice ? " (new)" : " (already attached)";
    Console.WriteLine(e.Action + kind + ": " + e.Device.WinUSBDevice.Path);
};
observer.Start();
Console.ReadLine();
Console.WriteLine(observer.ConnectedDevices.Length + " connected device(s)");
observer.Stop(true);

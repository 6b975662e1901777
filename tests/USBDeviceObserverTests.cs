using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Valmebex.Communications.USB;
using Xunit;

public class USBDeviceObserverTests
{
    private static string Plug(Guid guid, string serial, string vendorID = "04d8", string productID = "0053")
    {
        Directory.CreateDirectory("usb-devices");
        string path = "usb-devices/usb#vid_" + vendorID + "&pid_" + productID + "#" + serial + "#" + guid.ToString("B");
        File.WriteAllText(path, "");
        return path;
    }

    private static BlockingCollection<DeviceConnectionChangedEventArgs> Watch(USBDeviceObserver observer)
    {
        var events = new BlockingCollection<DeviceConnectionChangedEventArgs>();
        observer.ConnectionChanged += (sender, e) => events.Add(e);
        return events;
    }

    private static DeviceConnectionChangedEventArgs Next(BlockingCollection<DeviceConnectionChangedEventArgs> events)
    {
        DeviceConnectionChangedEventArgs e;
        Assert.True(events.TryTake(out e, 5000), "no ConnectionChanged event");
        return e;
    }

    [Fact]
    public void ReportsAttachedThenNewDevicesOfItsGuidOnly()
    {
        Guid guid = Guid.NewGuid();
        string[] attached = { Plug(guid, "A1"), Plug(guid, "A2") };
        Plug(Guid.NewGuid(), "B1");
        USBDeviceObserver observer = USBDeviceObserver.GetObserver(guid, null, null);
        var events = Watch(observer);
        observer.Start();

        var first = new[] { Next(events), Next(events) };
        Assert.Equal(attached.OrderBy(p => p), first.Select(e => e.Device.WinUSBDevice.Path).OrderBy(p => p));
        Assert.All(first, e => Assert.False(e.IsNewDevice));
        string added = Plug(guid, "A3");
        var later = Next(events);
        Assert.Equal(added, later.Device.WinUSBDevice.Path);
        Assert.Equal(ConnectionAction.Connected, later.Action);
        Assert.True(later.IsNewDevice);
        Assert.Equal(3, observer.ConnectedDevices.Length);
        observer.Stop(true);
    }

    [Fact]
    public void ReportsAndForgetsARemovedDevice()
    {
        Guid guid = Guid.NewGuid();
        string removed = Plug(guid, "A1");
        string kept = Plug(guid, "A2");
        USBDeviceObserver observer = USBDeviceObserver.GetObserver(guid, null, null);
        var events = Watch(observer);
        observer.Start();
        Next(events);
        Next(events);

        File.Delete(removed);
        var e = Next(events);
        Assert.Equal(ConnectionAction.Disconnected, e.Action);
        Assert.Equal(removed, e.Device.WinUSBDevice.Path);
        Assert.True(SpinWait.SpinUntil(() => observer.ConnectedDevices.Length == 1, 5000));
        Assert.Equal(kept, observer.ConnectedDevices[0].WinUSBDevice.Path);
        observer.Stop(true);
    }

    [Fact]
    public void ReportsOnlyDevicesWhoseVendorAndProductIDsMatchInAnyCase()
    {
        Guid guid = Guid.NewGuid();
        Plug(guid, "V", "04d9", "0053");
        Plug(guid, "P", "04d8", "0054");
        string matching = Plug(guid, "M", "04d8", "0053");
        USBDeviceObserver observer = USBDeviceObserver.GetObserver(guid, "0053", "04D8");
        var events = Watch(observer);
        observer.Start();

        Assert.Equal(matching, Next(events).Device.WinUSBDevice.Path);
        string added = Plug(guid, "N", "04d8", "0053");
        Assert.Equal(added, Next(events).Device.WinUSBDevice.Path);
        Assert.Equal(2, observer.ConnectedDevices.Length);
        observer.Stop(true);
    }

    [Fact]
    public void SharesOneObserverPerGuidAndIDs()
    {
        Guid guid = Guid.NewGuid();
        USBDeviceObserver observer = USBDeviceObserver.GetObserver(guid, null, null);
        Assert.Same(observer, USBDeviceObserver.GetObserver(guid, "", ""));
        Assert.NotSame(observer, USBDeviceObserver.GetObserver(guid, "0053", null));
        observer.Stop(true);
    }

    [Fact]
    public void StartsAgainWhenLookedUpAfterStop()
    {
        Guid guid = Guid.NewGuid();
        USBDeviceObserver observer = USBDeviceObserver.GetObserver(guid, null, null);
        var events = Watch(observer);
        observer.Start();
        observer.Stop(false);
        // No event tells that the scan loop has ended; one pass takes 200 ms.
        Thread.Sleep(600);

        Assert.Same(observer, USBDeviceObserver.GetObserver(guid, null, null));
        string added = Plug(guid, "A1");
        Assert.Equal(added, Next(events).Device.WinUSBDevice.Path);
        observer.Stop(true);
    }

    [Fact]
    public void InitialiseDeviceGivesNullForAPathThatCannotBeOpened()
    {
        Assert.Null(WinUSBDevice.InitialiseDevice("usb-devices/usb#vid_04d8&pid_0053#none#" + Guid.NewGuid().ToString("B")));
    }
}

/*
 * Keeps a list of serial devices in step with the COM ports Windows reports. WMI device-arrival
 * and device-removal events each trigger a full rescan. The rescan compares current port names
 * with each known device's Guid, which is its port name. It creates and announces a device for
 * each new port, and disconnects, drops and reports each vanished one through
 * InvokeDiscoveryAndLosses. Every change to the list is made while holding a lock on the list
 * itself, which the Devices getter also takes.
 */
using System.IO.Ports;
using System.Linq;
using System.Management;
using PriviTo.JALRAVODevice;
using System;
using System.Collections.Generic;
using PriviTo.Abstractions.Adapters.Common;
using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Adapters;

internal class WinJalravoSerialAdapter : AbstractSerialAdapter
{
    public override IReadOnlyCollection<IJalravoGenericDevice> Devices
    {
        get
        {
            // A snapshot taken under the refresh lock, since watcher threads change the list.
            lock (_devices)
                return _devices.ToArray();
        }
    }

    private readonly List<WinJalravoSerialDevice> _devices = new();

    public WinJalravoSerialAdapter()
    {
        try
        {
            // In Win32_DeviceChangeEvent, EventType 2 is device arrival and 3 is removal; neither
            // query filters for serial ports, so any device change causes a rescan.
            var insertQuery = new WqlEventQuery
                ("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");

            var removeQuery = new WqlEventQuery
                ("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");

            var insertWatcher = new ManagementEventWatcher(insertQuery);
            var removeWatcher = new ManagementEventWatcher(removeQuery);

            insertWatcher.EventArrived += (sender, eventArgs) => refreshSerialDevices();
            removeWatcher.EventArrived += (sender, eventArgs) => refreshSerialDevices();

            insertWatcher.Start();
            removeWatcher.Start();
        }
        catch (ManagementException x)
        {
            // Without WMI events, the list keeps only what the initial refresh below finds, and
            // that refresh runs either way.
            Console.WriteLine("Oops. Looks like we couldn't get serial port change events: " + x.Message);
        }

        refreshSerialDevices();
    }

    private void refreshSerialDevices()
    {
        lock (_devices)
        {
            var foundPorts = SerialPort.GetPortNames();

            var devices = _devices.ToArray();

            // This is evaluated lazily over the copied array, so removing items from _devices
            // inside the loop does not disturb the enumeration.
            var lostDevices = devices.Where(device => foundPorts.All(x => device.Guid != x));
            foreach (var lostDevice in lostDevices)
            {
                serialDeviceRemoved(lostDevice.Guid);
            }

            // This is also lazy and is rechecked against the growing _devices, so a port name
            // reported twice yields only one device.
            var newPorts = foundPorts.Where(name => _devices.All(x => x.Guid != name));
            foreach (var newPort in newPorts)
            {
                serialDeviceAdded(newPort);
            }
        }
    }

    private void serialDeviceAdded(string portName)
    {
        var newDevice = new WinJalravoSerialDevice(portName);

        _devices.Add(newDevice);

        InvokeDiscoveryAndLosses(new[] {newDevice}, null);
    }

    private async void serialDeviceRemoved(string portName)
    {
        var oldDevice = _devices.First(x => x.Guid == portName);

        if(oldDevice == null)
            return;

        _devices.Remove(oldDevice);

        await oldDevice.Disconnect();

        InvokeDiscoveryAndLosses(null, new[] {oldDevice});
    }
}

/*
 * Stands in for Bluetooth LE on this desktop platform: scanning, auto-connection and the device
 * list throw NotSupportedException, stopping a scan does nothing, and the adapter always reports
 * that it is not scanning.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.Adapters.Common;

namespace PriviTo.Adapters;

internal class WinJalravoBluetoothAdapter : AbstractBluetoothAdapter
{

    /// <summary>
    /// Reading this property throws; it does not return an empty collection.
    /// </summary>
    public override IReadOnlyCollection<IJalravoGenericDevice> Devices => throw new NotSupportedException("Bluetooth not supported for WPF yet");

    public override void StopScan()
    {
    }

    public override Task<IJalravoBluetoothLeDevice?> StartBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds)
    {
        throw new NotSupportedException("Bluetooth not supported for WPF yet");
    }

    public override bool IsScanning => false;
    public override void StartScan()
    {
        throw new NotSupportedException("Bluetooth not supported for WPF yet");
    }
}

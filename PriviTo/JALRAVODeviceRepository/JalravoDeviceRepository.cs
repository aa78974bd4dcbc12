/*
 * Windows repository that connects the platform adapters to the shared repository base. Only the
 * serial adapter is registered in Adapters. Bluetooth LE scan and auto-connection calls go
 * directly to the Bluetooth adapter, and that adapter's scanning-state changes are forwarded as a
 * repository event.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.JALRAVODeviceRepository;
using PriviTo.Abstractions.JALRAVODeviceRepository.Common;
using PriviTo.Abstractions.Enumerations;
using PriviTo.Adapters;
using PriviTo.Services;

namespace PriviTo.JALRAVODeviceRepository;

internal sealed class JalravoDeviceRepository : AbstractJalravoDeviceRepository, IJalravoDeviceRepository
{
    private readonly WinJalravoBluetoothAdapter _bluetoothAdapter;
    private readonly WinJalravoSerialAdapter _serialAdapter;

    public JalravoDeviceRepository(string license) : base(license)
    {
        // With a NONE license the constructor stops here, leaving both adapter fields unset and
        // registering or subscribing no adapter.
        if(CurrentLicense == LicenseAccessFlags.NONE) return;
            
        _bluetoothAdapter = new WinJalravoBluetoothAdapter();
        _serialAdapter = new WinJalravoSerialAdapter();

        _bluetoothAdapter.IsScanningStateChanged += _bluetoothAdapter_IsScanningStateChanged;
            
        Adapters.Add(_serialAdapter);
        SubscribeToAdapters();
    }

    private void _bluetoothAdapter_IsScanningStateChanged(object? sender, bool e)
    {
        InvokeBluetoothLeScanningChange();
    }

    protected override LicenseAccessFlags VerifyLicense(string license)
    {
        // A new license service is created on every call, and the result returned comes entirely
        // from that service.
        var servies = new ApplicationLicenseServices();
        return servies.VerifyLicense(license);
    }

    public override void StopBluetoothLeScan() => _bluetoothAdapter.StopScan();
    public override bool IsBluetoothLeScanning => _bluetoothAdapter.IsScanning;

    /// <summary>
    /// This forwards to the Bluetooth adapter, whose StartScan throws NotSupportedException on this
    /// platform.
    /// </summary>
    protected override void InitiateBluetoothLeScan() 
        => _bluetoothAdapter.StartScan();

    protected override async Task<IJalravoGenericDevice?> InitiateBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds)
        => await _bluetoothAdapter.StartBluetoothLeAutoConnection(jalravoDeviceIds);
}

/*
 * Internal contracts for device sources. Each source exposes its current devices and raises a
 * single event carrying both discoveries and losses. Bluetooth LE adds scanning and
 * auto-connection, and simulation adds adding and removing devices by id.
 */
using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Abstractions.Adapters
{
    internal interface IAdapter
    {
        IReadOnlyCollection<IJalravoGenericDevice> Devices { get; }

        event EventHandler<AdapterDeviceDiscoveryAndLosses>? AdapterRepositoryDiscoveryAndLosses;
    }

    internal interface IBluetoothAdapter : IAdapter
    {
        bool IsScanning { get; }
        void StartScan();
        void StopScan();
        Task<IJalravoBluetoothLeDevice?> StartBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds);
        event EventHandler<bool>? IsScanningStateChanged;
    }

    internal interface ISerialAdapter : IAdapter { }

    internal interface ISimulationAdapter : IAdapter
    {
        int AddSimulation(IJalravoSimulationDevice simulation);
        void RemoveSimulationDevice(int id);
    }
}

using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Abstractions.JALRAVODeviceRepository
{
    /// <summary>
    /// The devices the adapters found, their discovery and loss events, Bluetooth LE scanning and
    /// simulation devices.
    /// </summary>
    public interface IJalravoDeviceRepository
    {
        IReadOnlyCollection<IJalravoGenericDevice> JalravoDevices { get; }
        event EventHandler<DeviceRepositoryChangeArgs>? DeviceRepositoryChange;

        bool IsBluetoothLeScanning { get; }
        event EventHandler<ScanningBluetoothLEEventeArgs>? BluetoothLeScanningChange;
        Task StartBluetoothLeScan();
        Task StartBluetoothLeScanWithTimeout(double duration);
        void StopBluetoothLeScan();
        Task<IJalravoGenericDevice?> StartBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds);

        int AddSimulation(IJalravoSimulationDevice simulation);
        void RemoveSimulation(int id);
    }
}

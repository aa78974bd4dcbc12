/*
 * Provides the test doubles the other test files share: a user interface service that records what
 * it is told, a simulated controller whose registers live in a dictionary, and a device repository
 * that tests plug devices into and unplug from by hand. The controller's read and write functions
 * are set on a library simulation device, so sequences under test talk to it as to any device, and
 * tests can replace either function afterwards to make reads or writes fail.
 */
using LittleUpdaterTool.Abstract.Enums;
using LittleUpdaterTool.Abstract.Services;
using PriviTo;
using PriviTo.Abstractions.JALRAVODevice;
using PriviTo.Abstractions.JALRAVODeviceRepository;

// The string resources' culture and the preferences file are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LittleUpdaterTool.Tests;

/// <summary>
/// Records what the user is told and the last progress style; a confirmation is answered with Answer.
/// </summary>
public class RecordingUserInterfaceService : IUserInterfaceService
{
    public List<string> Statuses { get; } = new();
    public List<string> Alerts { get; } = new();
    public bool Answer { get; set; }
    public ProgressStyle? Progress { get; private set; }
    public event Action<string>? StatusReported;

    public void ReportStatusMessage(Func<string> messageFactory)
    {
        var message = messageFactory();
        // Statuses is locked while adding because reports may arrive from the sequence's own
        // tasks.
        lock (Statuses) Statuses.Add(message);
        // Subscribers see each message after it is stored.
        StatusReported?.Invoke(message);
    }

    /// <summary>
    /// Progress values are dropped; only the style is kept.
    /// </summary>
    public void ReportProgress(double progress) { }

    public void SetProgressStyle(ProgressStyle style) => Progress = style;

    public Task AlertAsync(string message, string title, string ok)
    {
        Alerts.Add(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Answer defaults to false, so confirmations are declined unless a test sets it.
    /// </summary>
    public Task<bool> ConfirmAsync(string message, string title, string yes, string no) => Task.FromResult(Answer);
}

/// <summary>
/// A simulation device from the library whose read and write functions keep registers in a
/// dictionary, recording every write.
/// </summary>
public class SimulatedController
{
    public Dictionary<ushort, short> Registers { get; } = new();
    /// <summary>
    /// Each entry keeps the start address and a copy of the values written.
    /// </summary>
    public List<(ushort Address, short[] Values)> Writes { get; } = new();
    public IJalravoSimulationDevice Device { get; }

    public SimulatedController(IJalravoSimulationDevice? device = null)
    {
        Device = device ?? JalravoCommunication.CreateSimulationDevice();
        Device.SimulationName = "simulated controller";
        Device.ConnectionTime = 0;
        Device.DisconnectionTime = 0;
        // A read returns range registers from address, 0 for any not set; address 5 with range 3
        // gives registers 5, 6 and 7.
        Device.ReadFunction = (address, range) => Task.FromResult<IEnumerable<short>>(
            Enumerable.Range(address, (int)range).Select(a => Registers.GetValueOrDefault((ushort)a)).ToArray());
        Device.WriteFunction = (address, values) =>
        {
            // values is copied once so the recorded write and the stored registers come from the
            // same snapshot.
            var written = values.ToArray();
            Writes.Add((address, written));
            // Values land at consecutive addresses from address; the ushort cast wraps past 65535.
            for (int i = 0; i < written.Length; i++) Registers[(ushort)(address + i)] = written[i];
            return Task.CompletedTask;
        };
    }
}

/// <summary>
/// A device repository holding the devices a test plugs in and unplugs.
/// </summary>
public class TestDeviceRepository : IJalravoDeviceRepository
{
    private readonly List<IJalravoGenericDevice> _devices = new();

    /// <summary>
    /// ToArray gives a snapshot, so later plug-ins and unplugs do not change a collection already
    /// handed out.
    /// </summary>
    public IReadOnlyCollection<IJalravoGenericDevice> JalravoDevices => _devices.ToArray();
    public event EventHandler<DeviceRepositoryChangeArgs>? DeviceRepositoryChange;

    public void PlugIn(IJalravoGenericDevice device)
    {
        _devices.Add(device);
        // The event carries the device as added and an empty removed list; Unplug sends the
        // reverse.
        DeviceRepositoryChange?.Invoke(this, new DeviceRepositoryChangeArgs(new[] { device }, Array.Empty<IJalravoGenericDevice>()));
    }

    public void Unplug(IJalravoGenericDevice device)
    {
        _devices.Remove(device);
        DeviceRepositoryChange?.Invoke(this, new DeviceRepositoryChangeArgs(Array.Empty<IJalravoGenericDevice>(), new[] { device }));
    }

    /// <summary>
    /// Bluetooth scanning and simulation management are not provided: scanning reports false,
    /// stopping does nothing and the rest throw NotSupportedException.
    /// </summary>
    public bool IsBluetoothLeScanning => false;
    public event EventHandler<ScanningBluetoothLEEventeArgs>? BluetoothLeScanningChange;
    public Task StartBluetoothLeScan() => throw new NotSupportedException();
    public Task StartBluetoothLeScanWithTimeout(double duration) => throw new NotSupportedException();
    public void StopBluetoothLeScan() { }
    public Task<IJalravoGenericDevice?> StartBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds) => throw new NotSupportedException();
    public int AddSimulation(IJalravoSimulationDevice simulation) => throw new NotSupportedException();
    public void RemoveSimulation(int id) => throw new NotSupportedException();
}

/*
 * Exercises the simulated controller's device and the simulation adapter in memory, with no port.
 * The tests cover connection state changes, register reads and writes, connection timeouts, and
 * the discovery and loss events the adapter raises as devices are added and removed.
 */
using PriviTo.Abstractions.Adapters;
using PriviTo.Abstractions.Adapters.Common;
using PriviTo.Abstractions.Enumerations;
using PriviTo.Abstractions.JALRAVODevice;

namespace LittleUpdaterTool.Tests.PriviTo;

public class SimulationTests
{
    [Fact]
    public async Task A_simulation_device_connects_reads_writes_and_disconnects()
    {
        var controller = new SimulatedController();
        var device = controller.Device;
        // Reading before Connect must fail with a communication error rather than return data.
        await Assert.ThrowsAsync<CommunicationErrorException>(() => device.Read(1));

        Assert.True(await device.Connect());
        Assert.Equal(JALRAVOConnectionState.CONNECTED, device.ConnectionState);
        await device.Write(40, new short[] { 4, 5 });
        // Only two registers were written, so the third read register is the default 0.
        Assert.Equal(new short[] { 4, 5, 0 }, await device.Read(40, 3));
        Assert.False(await device.PingBootloader());

        await device.Disconnect();
        Assert.Equal(JALRAVOConnectionState.DISCONNECTED, device.ConnectionState);
    }

    [Fact]
    public async Task Connect_fails_when_it_takes_longer_than_the_connection_timeout()
    {
        var device = new SimulatedController().Device;
        // A simulated connection time of 1 against a timeout of 0.05 makes Connect give up and
        // leave the state at ERROR.
        device.ConnectionTime = 1;
        device.ConnectionTimeout = 0.05;

        Assert.False(await device.Connect());
        Assert.Equal(JALRAVOConnectionState.ERROR, device.ConnectionState);
    }

    [Fact]
    public void The_simulation_adapter_reports_added_devices_as_discovered_and_removed_ones_as_lost()
    {
        ISimulationAdapter adapter = new SimulationAdapter();
        var events = new List<AdapterDeviceDiscoveryAndLosses>();
        adapter.AdapterRepositoryDiscoveryAndLosses += (sender, args) => events.Add(args);
        var first = new SimulatedController().Device;
        var second = new SimulatedController().Device;

        int firstId = adapter.AddSimulation(first);
        int secondId = adapter.AddSimulation(second);
        adapter.RemoveSimulationDevice(firstId);
        // The second removal of the same id must raise no event, which is why 3 events are
        // counted: two discoveries and one loss.
        adapter.RemoveSimulationDevice(firstId);

        Assert.True(secondId > firstId);
        Assert.Equal(new[] { second }, adapter.Devices);
        Assert.Equal(3, events.Count);
        Assert.Equal(new[] { first }, events[0].DiscoveredDevices);
        Assert.Equal(new[] { first }, events[2].LostDevices);
        Assert.Empty(events[2].DiscoveredDevices);
    }
}

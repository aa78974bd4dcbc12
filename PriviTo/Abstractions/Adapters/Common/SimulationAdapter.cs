/*
 * Lets simulated devices join and leave the device set on demand. Ids come from a counter that
 * only grows, so a removed id is never handed out again. The dictionary is locked for each read or
 * change, and the discovery and loss events are raised after the lock is released.
 */
using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Abstractions.Adapters.Common
{
    /// <summary>
    /// Keeps the added simulation devices under increasing ids and reports each addition as a
    /// discovery and each removal as a loss.
    /// </summary>
    internal class SimulationAdapter : AbstractAdapter, ISimulationAdapter
    {
        private readonly Dictionary<int, IJalravoSimulationDevice> _devices = new();
        private int _nextId;

        public override IReadOnlyCollection<IJalravoGenericDevice> Devices
        {
            get
            {
                lock (_devices)
                    return _devices.Values.ToArray();
            }
        }

        public int AddSimulation(IJalravoSimulationDevice simulation)
        {
            int id;
            lock (_devices)
            {
                // Post-increment, so the first simulation gets id 0 and the next gets 1.
                id = _nextId++;
                _devices.Add(id, simulation);
            }
            InvokeDiscoveryAndLosses(new[] { simulation }, Array.Empty<IJalravoGenericDevice>());
            return id;
        }

        public void RemoveSimulationDevice(int id)
        {
            IJalravoSimulationDevice simulation;
            lock (_devices)
            {
                // An unknown or already removed id does nothing and raises no loss.
                if (!_devices.Remove(id, out simulation)) return;
            }
            InvokeDiscoveryAndLosses(Array.Empty<IJalravoGenericDevice>(), new[] { simulation });
        }
    }
}

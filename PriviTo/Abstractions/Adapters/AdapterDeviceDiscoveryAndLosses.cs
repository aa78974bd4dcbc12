/*
 * Event payload an adapter raises to report, in one notification, the devices it found and the
 * devices it lost; both sequences are stored exactly as passed, without being enumerated.
 */
using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Abstractions.Adapters;

internal class AdapterDeviceDiscoveryAndLosses : EventArgs
{
    public AdapterDeviceDiscoveryAndLosses(IEnumerable<IJalravoGenericDevice> discoveredDevices, IEnumerable<IJalravoGenericDevice> lostDevices)
    {
        DiscoveredDevices = discoveredDevices;
        LostDevices = lostDevices;
    }
    public IEnumerable<IJalravoGenericDevice> DiscoveredDevices { get; }
    public IEnumerable<IJalravoGenericDevice> LostDevices { get; }
}

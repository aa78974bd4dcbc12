/*
 * Base adapter classes. Every adapter exposes its devices and a discovery/loss event, which
 * subclasses fire through InvokeDiscoveryAndLosses with the adapter as sender. The Bluetooth base
 * adds scan control, LE auto-connection and a scanning-state event.
 */
using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Abstractions.Adapters.Common
{
    internal abstract class AbstractAdapter : IAdapter
    {
        public abstract IReadOnlyCollection<IJalravoGenericDevice> Devices { get; }

        public event EventHandler<AdapterDeviceDiscoveryAndLosses>? AdapterRepositoryDiscoveryAndLosses;
        protected void InvokeDiscoveryAndLosses(IEnumerable<IJalravoGenericDevice> discoveries, IEnumerable<IJalravoGenericDevice> losses)
        {
            AdapterRepositoryDiscoveryAndLosses?.Invoke(this, new AdapterDeviceDiscoveryAndLosses(discoveries, losses));
        }
    }
    internal abstract class AbstractBluetoothAdapter : AbstractAdapter, IBluetoothAdapter
    {

        public abstract bool IsScanning { get; }
        public abstract void StartScan();
        public abstract void StopScan();

        public abstract Task<IJalravoBluetoothLeDevice?> StartBluetoothLeAutoConnection(IEnumerable<string> jalravoDeviceIds);

        public event EventHandler<bool>? IsScanningStateChanged;

        /// <summary>
        /// Sends the current IsScanning value, so subclasses should call this after the state has
        /// changed, not before.
        /// </summary>
        protected void InvokeScanningStateChanged()
        {
            IsScanningStateChanged?.Invoke(this, IsScanning);
        }
    }

    /// <summary>
    /// Adds no members; it only joins the shared adapter base with the serial adapter interface.
    /// </summary>
    internal abstract class AbstractSerialAdapter : AbstractAdapter, ISerialAdapter { }
}

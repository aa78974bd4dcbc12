using PriviTo.Abstractions.JALRAVODevice;

namespace PriviTo.Abstractions.JALRAVODeviceRepository
{
	/// <summary>
	/// EventArgs that are raised on repository change events.
	/// </summary>
	public class DeviceRepositoryChangeArgs : EventArgs
	{
		/// <summary>
		/// The collections are stored as given, not copied.
		/// </summary>
		internal DeviceRepositoryChangeArgs(IEnumerable<IJalravoGenericDevice> devicesAdded, IEnumerable<IJalravoGenericDevice> devicesRemoved)
		{
			DevicesAdded = devicesAdded;
			DevicesRemoved = devicesRemoved;
		}
		/// <summary>
		/// Devices that were added to the Repository
		/// </summary>
		public IEnumerable<IJalravoGenericDevice> DevicesAdded { get; }
		/// <summary>
		/// Devices that were removed from the Repository
		/// </summary>
		public IEnumerable<IJalravoGenericDevice> DevicesRemoved { get; }
	}
}

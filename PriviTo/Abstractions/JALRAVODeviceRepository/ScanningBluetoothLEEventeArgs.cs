/*
 * Payload of Bluetooth LE scanning-change events, carrying the new scanning state; built only
 * inside this assembly.
 */
namespace PriviTo.Abstractions.JALRAVODeviceRepository;
public class ScanningBluetoothLEEventeArgs : EventArgs
{
	internal ScanningBluetoothLEEventeArgs(bool scanning)
	{
		IsScanning = scanning;
	}

	public bool IsScanning { get; }
}

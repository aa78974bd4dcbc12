/*
 * Serial Modbus device base with fixed settings: full signal strength, 128-byte packets, and
 * one-second connection and communication timeouts that callers can change.
 */
using System.IO.Ports;
using PriviTo.Abstractions.Enumerations;
using PriviTo.Abstractions.JALRAVODevice.Common;
using PriviTo.Abstractions.Core;

namespace PriviTo.Abstractions.JALRAVODevice.Common
{
    internal abstract class AbstractJalravoSerialDevice : AbstractJalravoModbusCommunicationDevice, IJalravoSerialDevice
    {
        public override JALRAVODeviceType Type => JALRAVODeviceType.SERIAL;

        public override double SignalStrength => 1.00;

		/// <summary>
		/// Sets the chunk size used by the Modbus read and write splitting.
		/// </summary>
		public override uint MaxPacketSize => 128;

		public override double ConnectionTimeout { get; set; } = 1.0;

		public override double CommunicationTimeout { get; set; } = 1.0;
	}
}

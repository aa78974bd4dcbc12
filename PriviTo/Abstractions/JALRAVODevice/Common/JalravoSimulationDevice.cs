/*
 * Simulated device that needs no hardware: reads and writes go to delegates the caller supplies,
 * connecting and disconnecting are timed delays, and bootloading only reports progress. Connect
 * and Disconnect share a cancellation source, so a disconnect cuts a pending connect short.
 * Changing the connection protocol drops the device to DISCONNECTED and raises an event.
 */
using PriviTo.Abstractions.Core;
using PriviTo.Abstractions.Ehx;
using PriviTo.Abstractions.Enumerations;

namespace PriviTo.Abstractions.JALRAVODevice.Common
{
    internal class JalravoSimulationDevice : AbstractJalravoGenericDevice, IJalravoSimulationDevice
    {
        
        private string _simulationName;
        public override string Name => _simulationName;
        public override string Guid => simulationHash(_simulationName);
        
        /// <summary>
        /// Sums each character code times 31 to the power of its index, over even indexes only,
        /// truncated to ushort. For "ab" only index 0 counts: 97 × 1 = 97, giving "97:x".
        /// SimulationName must be set first, because the name's Length is read.
        /// </summary>
        private static string simulationHash(string simulationName)
        {
			ushort hash = 0;

            for (int index = 0; index < simulationName.Length; index += 2)
            {
                double value = simulationName[index] * Math.Pow(31, index);
                hash += (ushort)value;
            }

            return $"{hash}:x";
        }

		public override JALRAVODeviceType Type => JALRAVODeviceType.SIMULATION;
		public override double SignalStrength => 1.0;

		public Func<ushort, uint, Task<IEnumerable<short>>>? ReadFunction { private get; set; }
		public Func<ushort, IEnumerable<short>, Task>? WriteFunction { private get; set; }

		public string SimulationName
		{
			set => _simulationName = value;
		}

		private SimulationConnectionProtocol _connectionProtocol;

		public SimulationConnectionProtocol ConnectionProtocol
		{
			get => _connectionProtocol;
			set
			{
                // Setting the same protocol again does nothing and raises no event.
                if (_connectionProtocol == value)
                    return;

                if (ConnectionState != JALRAVOConnectionState.DISCONNECTED)
                    ConnectionState = JALRAVOConnectionState.DISCONNECTED;

				_connectionProtocol = value;
				SimulationConnectionProtocolChanged?.Invoke(this, new SimulationConnectionProtocolChangeArgs(ConnectionProtocol));
			}
		}

		public event EventHandler<SimulationConnectionProtocolChangeArgs> SimulationConnectionProtocolChanged;

		public override UartBaudrate Baudrate { get; set; } = UartBaudrate.BAUD_115p2k;

		protected override Task<IEnumerable<short>> AbstractRead(ushort startAddress, uint range)
		{
			// Throws while no delegate is set; otherwise the delegate's task is returned
			// unawaited.
			return ReadFunction == null ? throw new NullReferenceException("Read Function has not been set.") : ReadFunction(startAddress, range);
		}

		protected override Task AbstractWrite(ushort startAddress, IEnumerable<short> values)
		{
			return WriteFunction == null ? throw new NullReferenceException("Write Function has not been set.") : WriteFunction(startAddress, values);
		}

		private CancellationTokenSource? _connectionCancellationToken = null;

		public override double ConnectionTimeout { get; set; } = 5.0;

		public override double CommunicationTimeout { get; set; } = 1.0;

		public double ConnectionTime { private get; set; } = 0.5;

		public double DisconnectionTime { private get; set; } = 0.1;

		public override async Task<bool> Connect()
		{
			if (ConnectionState != JALRAVOConnectionState.DISCONNECTED)
				throw new InvalidOperationException("Device must be in DISCONNECTED state.");

			ConnectionState = JALRAVOConnectionState.CONNECTING;

			// Cancels the simulated connection delay after ConnectionTimeout seconds; Disconnect
			// can cancel it earlier.
			_connectionCancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectionTimeout));

			var connectionTask = Task.Delay(TimeSpan.FromSeconds(ConnectionTime), _connectionCancellationToken.Token);

			try
			{
				await connectionTask;
			}
			catch (TaskCanceledException) { }
			
			_connectionCancellationToken.Dispose();
			_connectionCancellationToken = null;

			// If Disconnect moved the state during the wait, that state stands, and the result is
			// false unless the state is CONNECTED.
			if (ConnectionState != JALRAVOConnectionState.CONNECTING)
				return ConnectionState == JALRAVOConnectionState.CONNECTED;

			// Example: a ConnectionTime of 6 with a ConnectionTimeout of 5 is cancelled at 5
			// seconds, so the state becomes ERROR and the method returns false. The defaults, 0.5
			// and 5, succeed.
			var success = !connectionTask.IsCanceled;

			ConnectionState = success ? JALRAVOConnectionState.CONNECTED : JALRAVOConnectionState.ERROR;
			return success;
		}
		public override async Task Disconnect()
		{
            if (ConnectionState != JALRAVOConnectionState.CONNECTED && ConnectionState != JALRAVOConnectionState.CONNECTING)
				throw new InvalidOperationException("Device must be in CONNECTED or CONNECTING state.");

			ConnectionState = JALRAVOConnectionState.DISCONNECTING;

			// Cuts a pending Connect short; Connect then sees that the state is no longer
			// CONNECTING.
			_connectionCancellationToken?.Cancel();

			await Task.Delay(TimeSpan.FromSeconds(DisconnectionTime));
			ConnectionState = JALRAVOConnectionState.DISCONNECTED;
		}
		public override Task<bool> PingBootloader()
		{
			// The simulation never answers a bootloader ping.
			return Task.FromResult(false);
		}
		protected override async Task AbstractBootloader(EhxData ehxData, IProgress<double> progressReporter, CancellationToken cancellationToken)
		{
			progressReporter.Report(0.01);
			await Task.Delay(100);

            progressReporter.Report(0.02);
            await Task.Delay(100);

            progressReporter.Report(0.03);
			// After the fixed steps, reports 0.03 plus the completed share of nodes times 0.97,
			// checking for cancellation at each node. With 100 nodes, i = 50 reports 0.515; the
			// last report is just under 1.0, and with no nodes only 0.03 is reported.
			for (int i = 0; i < ehxData.hex.DocumentNodes.Count; ++i)
			{
				cancellationToken.ThrowIfCancellationRequested();

				await Task.Delay(5);
				progressReporter.Report(0.03 + (i * 0.97) / ehxData.hex.DocumentNodes.Count);
			}
		}
	}
}

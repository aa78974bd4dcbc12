/*
 * Shared Bluetooth LE behaviour: Connect sets CONNECTING, starts the platform connection and waits
 * for the first state change or ConnectionTimeout. InitiateConnectionActivity runs service
 * discovery, and ServiceDiscoveryComplete either marks the device CONNECTED or disconnects it.
 * Disconnect follows the same event-or-timeout wait and sets ERROR_STATE if no change arrives.
 * Incoming bytes are fed one at a time into ReceiveByte, and DataChunks splits outgoing data into
 * fixed-size slices.
 */
using PriviTo.Abstractions.Enumerations;
using System;
using System.Threading.Tasks;
using PriviTo.Abstractions.Core;

namespace PriviTo.Abstractions.JALRAVODevice.Common
{
    internal abstract class AbstractJalravoBluetoothLeDevice : AbstractJalravoModbusCommunicationDevice, IJalravoBluetoothLeDevice
    {
        private int _rssi;

        public abstract string Address { get; }

        public abstract void Disconnected();

        protected abstract void DiscoverServices();
        
        protected abstract void InitiateConnection();
        
        protected abstract void InitiateDisconnection();

        protected abstract bool PopulateServicesAndCharacteristics();

        /// <summary>
        /// Maps RSSI to 0.01..1: -50 or stronger gives 1.0, each further dB takes 0.02, so -75
        /// gives 0.5 and -100 or weaker clamps to 0.01.
        /// </summary>
        public override double SignalStrength => Math.Max(1.0 - (Math.Max(Math.Abs(Rssi) - 50, 0) / 50.0), .01);

        public int Rssi
        {
            get => _rssi;
            set
            {
                _rssi = value;
            }
        }
        
        /// <summary>
        /// Stores the value as the latest Rssi; no averaging is done here.
        /// </summary>
        public void AddNewRssiValueToAverage(int rssi)
        {
            Rssi = rssi;
        }

        public override UartBaudrate Baudrate { get; set; } = UartBaudrate.BAUD_115p2k;

        public void InitiateConnectionActivity()
        {
            DiscoverServices();
        }

        public async void ServiceDiscoveryComplete()
        {
            if (PopulateServicesAndCharacteristics())
            {
                ConnectionState = JALRAVOConnectionState.CONNECTED;
            }
            else
            {
                await Disconnect();
            }
        }

        public override async Task<bool> Connect()
        {
            // Only starts from DISCONNECTED; any other state returns false without touching the
            // link.
            if (ConnectionState != JALRAVOConnectionState.DISCONNECTED) return false;

            var tcs = new TaskCompletionSource<object>();
            EventHandler<ConnectionStateChangeArgs> onConnectionStateChanged = null;
            onConnectionStateChanged = (sender, args) =>
            {
                // The handler unsubscribes itself so it completes tcs at most once; the removal
                // after the wait covers the timeout path.
                ConnectionStateChanged -= onConnectionStateChanged;
                tcs.SetResult(null);
            };

            // Set before subscribing, so this change doesn't trigger the handler itself.
            ConnectionState = JALRAVOConnectionState.CONNECTING;
            ConnectionStateChanged += onConnectionStateChanged;
            InitiateConnection();
            await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(ConnectionTimeout)));
            ConnectionStateChanged -= onConnectionStateChanged;

            // Still CONNECTING after the wait means the timeout elapsed first, so the attempt is
            // torn down.
            if (ConnectionState == JALRAVOConnectionState.CONNECTING)
            {
                await Disconnect();
            }

            return ConnectionState == JALRAVOConnectionState.CONNECTED;
        }

        public override async Task Disconnect()
        {
            if (ConnectionState == JALRAVOConnectionState.DISCONNECTING || ConnectionState == JALRAVOConnectionState.DISCONNECTED) return;
            var tcs = new TaskCompletionSource<object>();
            EventHandler<ConnectionStateChangeArgs> onConnectionStateChanged = null;
            onConnectionStateChanged = (sender, args) =>
            {
                ConnectionStateChanged -= onConnectionStateChanged;
                tcs.SetResult(null);
            };

            ConnectionState = JALRAVOConnectionState.DISCONNECTING;
            ConnectionStateChanged += onConnectionStateChanged;
            InitiateDisconnection();
            // ConnectionTimeout is clamped to 0.5-5 seconds here: 10 s waits 5 s, 0.2 s waits 0.5
            // s.
            await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(Math.Min(Math.Max(ConnectionTimeout, 0.5), 5))));
            ConnectionStateChanged -= onConnectionStateChanged;

            // No state change arrived in time; ERROR_STATE is set before throwing so callers don't
            // see DISCONNECTING left behind.
            if (!tcs.Task.IsCompleted)
            {
                ConnectionState = JALRAVOConnectionState.ERROR_STATE;
                throw new CommunicationErrorException("Warning: Failed to properly disconnect device");
            }
        }

        public void ReceivedBytes(byte[] bytes)
        {
            foreach (var b in bytes)
            {
                ReceiveByte(b);
            }
        }

        /// <summary>
        /// Splits data into consecutive copies of chunkSize bytes with a shorter last one: 10 bytes
        /// at size 4 gives 4, 4, 2; empty data gives no chunks.
        /// </summary>
        protected static byte[][] DataChunks(byte[] data, uint chunkSize)
        {
            uint currentPosition = 0;
            var chunks = new System.Collections.Generic.List<byte[]>();
            while (currentPosition < data.Length)
            {
                var sliceSize = (uint)Math.Min(chunkSize, data.Length - currentPosition);
                var chunk = new byte[sliceSize];
                Array.Copy(data, currentPosition, chunk, 0, sliceSize);
                chunks.Add(chunk);
                currentPosition += sliceSize;
            }

            return chunks.ToArray();
        }
    }
}

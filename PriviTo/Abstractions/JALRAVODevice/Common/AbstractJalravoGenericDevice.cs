using PriviTo.Abstractions.Core;
using PriviTo.Abstractions.Ehx;
using PriviTo.Abstractions.Enumerations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriviTo.Abstractions.Services;

namespace PriviTo.Abstractions.JALRAVODevice.Common
{
    /// <summary>
    /// Base class that holds connection state and the connected-only guards. Subclasses supply the
    /// transport and the bootloader.
    /// </summary>
    internal abstract class AbstractJalravoGenericDevice : IJalravoGenericDevice
    {
        #region Fields
        private JALRAVOConnectionState _connectionState = JALRAVOConnectionState.DISCONNECTED;
        private UartBaudrate _baudrate = UartBaudrate.BAUD_115p2k;
        #endregion

        #region Events
        public event EventHandler<ConnectionStateChangeArgs> ConnectionStateChanged;
        #endregion

        #region Abstract Properties
        public abstract string Name { get; }

        public abstract string Guid { get; }

        public abstract JALRAVODeviceType Type { get; }

        public abstract double SignalStrength { get; }

        public abstract double ConnectionTimeout { get; set; }

        public abstract double CommunicationTimeout { get; set; }

        public JALRAVOConnectionState ConnectionState
        {
            get => _connectionState;
            protected set
            {
                // Setting the same state raises no event. Connect and Disconnect rely on this so
                // they only wait for a real change. Handlers run synchronously on the thread that
                // sets the state.
                if (value == _connectionState) return;
                _connectionState = value;
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangeArgs(value));
            }
        }

        public abstract UartBaudrate Baudrate { get; set; }
        #endregion

        #region Abstract Methods
        protected abstract Task<IEnumerable<short>> AbstractRead(ushort startAddress, uint range);

        protected abstract Task AbstractWrite(ushort startAddress, IEnumerable<short> values);

        public abstract Task<bool> Connect();

        public abstract Task Disconnect();

        public abstract Task<bool> PingBootloader();

        protected abstract Task AbstractBootloader(EhxData ehxData, IProgress<double> progressReporter, CancellationToken cancellationToken);
        #endregion

        #region Public Methods
        public async Task<short> Read(ushort address)
        {
            // Reads one register. First throws if the transport returns no values.
            return (await Read(address, 1)).First();
        }

        public Task<IEnumerable<short>> Read(ushort address, uint range)
        {
            // This method is not async, so the not-connected error is thrown straight away rather
            // than through the returned task.
            if (ConnectionState != JALRAVOConnectionState.CONNECTED) throw new CommunicationErrorException("Not connected to Device");
            return AbstractRead(address, range);
        }

        public Task Write(ushort address, short value)
        {
            return Write(address, new[] { value });
        }

        public Task Write(ushort startAddress, IEnumerable<short> values)
        {
            // Throws straight away, not through the task, when the device is not connected.
            if (ConnectionState != JALRAVOConnectionState.CONNECTED) throw new CommunicationErrorException("Not connected to Device");
            return AbstractWrite(startAddress, values);
        }

        /// <summary>
        /// Writes the save command with the communication timeout raised to timeoutMilliseconds for
        /// this one write. False when the controller did not acknowledge in time.
        /// </summary>
        public async Task<bool> SaveToFlash(ushort address, short value, int timeoutMilliseconds)
        {
            double oldTimeout = CommunicationTimeout;
            CommunicationTimeout = timeoutMilliseconds / 1000.0;
            try
            {
                await Write(address, value);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            finally
            {
                CommunicationTimeout = oldTimeout;
            }
        }

        /// <summary>
        /// Writes the command that restarts the controller into its bootloader. The controller may
        /// restart before it replies, so a timeout here is expected; the bootloader session that
        /// follows finds out whether it answers.
        /// </summary>
        public async Task JumpToBootloader(ushort address, short value)
        {
            try
            {
                await Write(address, value);
            }
            catch (TimeoutException)
            {
            }
        }

        public async Task<bool> Connect(UartBaudrate baudrate)
        {
            // Baudrate is stored even if Connect then returns false, for example when the device
            // is already connected.
            Baudrate = baudrate;
            return await Connect();
        }

        /// <summary>
        /// Parse and cache the passed in EHX stream
        /// </summary>
        /// <param name="stream">An Ehx stream to be loaded</param>
        /// <param name="progressReporter">A progress reporter to monitor the download progress</param>
        public Task LoadEhxStream(Stream stream, IProgress<double> progressReporter)
        {
            // With no confirm callback, the target is always accepted.
            return LoadEhxStream(stream, varNotUsed => Task.FromResult(true), progressReporter, CancellationToken.None);
        }

        /// <summary>
        /// Parse and cache the passed in EHX stream
        /// </summary>
        /// <param name="stream">An Ehx stream to be loaded</param>
        /// <param name="progressReporter">A progress reporter to monitor the download progress</param>
        /// <param name="cancellationToken">A cancellation token to request cancellation of the loading operation</param>
        public Task LoadEhxStream(Stream stream, IProgress<double> progressReporter, CancellationToken cancellationToken)
        {
            return LoadEhxStream(stream, varNotUsed => Task.FromResult(true), progressReporter, cancellationToken);
        }

        /// <summary>
        /// Parse and cache the passed in EHX stream
        /// </summary>
        /// <param name="stream">An Ehx stream to be loaded</param>
        /// <param name="confirmTarget">A boolean function called to confirm the desired target</param>
        /// <param name="progressReporter">A progress reporter to monitor the download progress</param>
        public Task LoadEhxStream(Stream stream, Func<string, Task<bool>> confirmTarget, IProgress<double> progressReporter)
        {
            return LoadEhxStream(stream, confirmTarget, progressReporter, CancellationToken.None);
        }

        /// <summary>
        /// Parse and cache the passed in EHX stream
        /// </summary>
        /// <param name="stream">An Ehx stream to be loaded</param>
        /// <param name="confirmTarget">A boolean function called to confirm the desired target</param>
        /// <param name="progressReporter">A progress reporter to monitor the download progress</param>
        /// <param name="cancellationToken">A cancellation token to request cancellation of the loading operation</param>
        public async Task LoadEhxStream(Stream stream, Func<string, Task<bool>> confirmTarget, IProgress<double> progressReporter, CancellationToken cancellationToken)
        {
            // The license is checked before any parsing. Without LOAD_EHX_STREAMS this throws
            // ArgumentException and the stream is not read.
            if (!((AbstractApplicationLicenseServices.LastComputedLicense & LicenseAccessFlags.LOAD_EHX_STREAMS) == LicenseAccessFlags.LOAD_EHX_STREAMS))
            {
                throw new ArgumentException("This license does not grant you access to load ehx streams");
            }

            // Multiples of double.Epsilon mark each parse step as started while progress stays
            // effectively at zero.
            progressReporter?.Report(double.Epsilon);

            EhxSerializer ehxSerializer = new EhxSerializer();
            EhxEntity ehx = ehxSerializer.Deserialize(stream);

            progressReporter?.Report(2 * double.Epsilon);

            EhxDataSerializer ehxDataSerializer = new EhxDataSerializer();
            // The envelope's Data is Base64 text. Its decoded UTF-8 string is parsed a second
            // time, as EhxData.
            EhxData ehxData = ehxDataSerializer.Deserialize(ehx.DecodedData());

            progressReporter?.Report(3 * double.Epsilon);

            // A null callback skips confirmation. A false answer ends the load quietly: the
            // bootloader never starts and no exception is raised.
            if (confirmTarget != null && !await confirmTarget(ehxData.target))
            {
                System.Diagnostics.Debug.WriteLine("User cancelled");
                return;
            }

            // Only the bootloader step receives the cancellation token. Parsing above runs without
            // it.
            await AbstractBootloader(ehxData, progressReporter, cancellationToken);
        }
        #endregion
    }
}

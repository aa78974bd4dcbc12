using PriviTo.Abstractions.Enumerations;

namespace PriviTo.Abstractions.JALRAVODevice
{
    /// <summary>
    /// A controller reached through the device repository: connection, registers and bootloader.
    /// </summary>
    public interface IJalravoGenericDevice
    {
        event EventHandler<ConnectionStateChangeArgs> ConnectionStateChanged;

        string Name { get; }
        string Guid { get; }
        JALRAVODeviceType Type { get; }
        double SignalStrength { get; }
        double ConnectionTimeout { get; set; }
        double CommunicationTimeout { get; set; }
        JALRAVOConnectionState ConnectionState { get; }
        UartBaudrate Baudrate { get; set; }

        Task<short> Read(ushort address);
        Task<IEnumerable<short>> Read(ushort address, uint range);
        Task Write(ushort address, short value);
        Task Write(ushort startAddress, IEnumerable<short> values);
        Task<bool> Connect();
        Task<bool> Connect(UartBaudrate baudrate);
        Task Disconnect();
        Task<bool> PingBootloader();
        Task LoadEhxStream(Stream stream, IProgress<double> progressReporter);
        Task LoadEhxStream(Stream stream, IProgress<double> progressReporter, CancellationToken cancellationToken);
        Task LoadEhxStream(Stream stream, Func<string, Task<bool>> confirmTarget, IProgress<double> progressReporter);
        Task LoadEhxStream(Stream stream, Func<string, Task<bool>> confirmTarget, IProgress<double> progressReporter, CancellationToken cancellationToken);

        /// <summary>
        /// Writes the save command, waiting up to timeoutMilliseconds for the acknowledgement;
        /// false when the controller did not answer in time.
        /// </summary>
        Task<bool> SaveToFlash(ushort address, short value, int timeoutMilliseconds);

        /// <summary>
        /// Writes the command that restarts the controller into its bootloader.
        /// </summary>
        Task JumpToBootloader(ushort address, short value);
    }

    public interface IJalravoModbusCommunicationDevice : IJalravoGenericDevice
    {
        uint MaxPacketSize { get; }
    }

    public interface IJalravoSerialDevice : IJalravoModbusCommunicationDevice { }

    public interface IJalravoBluetoothLeDevice : IJalravoModbusCommunicationDevice
    {
        string Address { get; }
    }

    /// <summary>
    /// What a caller sets on a simulation device: its name, how registers are read and written,
    /// the link it pretends to use and how long connecting and disconnecting take.
    /// </summary>
    public interface IJalravoSimulationDevice : IJalravoGenericDevice
    {
        event EventHandler<SimulationConnectionProtocolChangeArgs> SimulationConnectionProtocolChanged;

        string SimulationName { set; }
        Func<ushort, uint, Task<IEnumerable<short>>>? ReadFunction { set; }
        Func<ushort, IEnumerable<short>, Task>? WriteFunction { set; }
        SimulationConnectionProtocol ConnectionProtocol { get; set; }
        double ConnectionTime { set; }
        double DisconnectionTime { set; }
    }
}

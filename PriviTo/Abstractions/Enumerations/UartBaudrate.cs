namespace PriviTo.Abstractions.Enumerations
{
    /// <summary>
    /// Each value equals its baud number, so it casts to and from SerialPort.BaudRate.
    /// </summary>
    public enum UartBaudrate
    {
        BAUD_115p2k = 115200
    }
}

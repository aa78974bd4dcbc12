namespace PriviTo.Abstractions.JALRAVO
{
    /// <summary>
    /// Raised when the controller answers a request with a Modbus exception reply.
    /// </summary>
    public class ModBusException : Exception
    {
        public byte ExceptionCode { get; }

        internal ModBusException(byte exceptionCode) : base($"Modbus exception code {exceptionCode}")
        {
            ExceptionCode = exceptionCode;
        }
    }
}

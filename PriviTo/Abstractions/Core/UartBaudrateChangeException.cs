using System;

namespace PriviTo.Abstractions.Core
{
    /// <summary>
    /// Represents an error that occurs during the process of changing baud-rate in computer
    /// </summary>
    public class UartBaudrateChangeException : Exception
    {
        /// <summary>
        /// The constructor is internal, so only this library can raise this exception.
        /// </summary>
        internal UartBaudrateChangeException(string message) : base(message)
        {
        }
    }
}

using System;

namespace PriviTo.Abstractions.JALRAVODevice
{
    /// <summary>
    /// Represents an error that occurs during communication with the device
    /// </summary>
    public class CommunicationErrorException : Exception
    {
        /// <summary>
        /// The constructor is internal; callers can catch this exception but not create it.
        /// </summary>
        internal CommunicationErrorException(string message) : base(message)
        {
        }
    }
}

/*
 * Event data carrying the new connection state, raised by the ConnectionState setter only when the
 * value actually changes.
 */
using PriviTo.Abstractions.Enumerations;
using System;

namespace PriviTo.Abstractions.JALRAVODevice
{
    public class ConnectionStateChangeArgs : EventArgs
    {
        public JALRAVOConnectionState ConnectionState { get; }

        internal ConnectionStateChangeArgs(JALRAVOConnectionState connectionState)
        {
            this.ConnectionState = connectionState;
        }
    }
}

/*
 * Immutable event data carrying a SimulationConnectionProtocol value; only code inside the
 * assembly can construct it.
 */
using System;

namespace PriviTo.Abstractions.JALRAVODevice
{
    public class SimulationConnectionProtocolChangeArgs : EventArgs
    {
        public SimulationConnectionProtocol ConnectionProtocol { get; }

        internal SimulationConnectionProtocolChangeArgs(SimulationConnectionProtocol connectionProtocol)
        {
            this.ConnectionProtocol = connectionProtocol;
        }
    }
}

/*
 * Connection states a device reports; the sequencing model disconnects only from CONNECTED or
 * CONNECTING.
 */
namespace PriviTo.Abstractions.Enumerations
{
    public enum JALRAVOConnectionState
    {
        DISCONNECTED,
        CONNECTING,
        CONNECTED,
        DISCONNECTING,
        ERROR_STATE,
        ERROR
    }
}

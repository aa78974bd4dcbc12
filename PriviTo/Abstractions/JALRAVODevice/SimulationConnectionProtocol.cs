namespace PriviTo.Abstractions.JALRAVODevice
{
    /// <summary>
    /// The link a simulation device pretends to use.
    /// </summary>
    public enum SimulationConnectionProtocol
    {
        SERIAL,
        BLUETOOTH_LE
    }
}

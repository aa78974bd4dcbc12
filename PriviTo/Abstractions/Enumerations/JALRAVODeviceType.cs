/*
 * The kinds a device can be: a serial link or a simulation.
 */
namespace PriviTo.Abstractions.Enumerations
{
    public enum JALRAVODeviceType
    {
        SERIAL,
        SIMULATION
    }
}

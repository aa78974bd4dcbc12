/*
 * Protocol settings for the boot and load phases, every value kept as a raw string: port, class,
 * baud rate, and transmit delay, burst and spacing fields.
 */
namespace PriviTo.Abstractions.Ehx
{
    internal class EhxDataTargetConfigProtocols
    {
        public string name { get; set; }

        public string port { get; set; }

        public string bootclass { get; set; }

        public string bootbaud { get; set; }

        public string boottxdelay { get; set; }

        public string boottxburst { get; set; }

        public string loadclass { get; set; }

        public string loadbaud { get; set; }

        public string loadpingspace { get; set; }

        public string loadtxdelay { get; set; }

        public string loadtxspace { get; set; }
    }
}

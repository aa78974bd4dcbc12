/*
 * Start and end bounds kept as strings, not parsed to numbers.
 */
namespace PriviTo.Abstractions.Ehx
{
    internal class EhxDataTargetConfigOtp
    {
        public string start { get; set; }

        public string end { get; set; }
    }
}

/*
 * One sector entry: its number, tag and start/end bounds, all as strings.
 */
namespace PriviTo.Abstractions.Ehx
{
    internal class EhxDataTargetConfigSectors
    {
        public string number { get; set; }

        public string tag { get; set; }

        public string start { get; set; }

        public string end { get; set; }
    }
}

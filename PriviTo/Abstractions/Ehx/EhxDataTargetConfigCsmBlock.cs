/*
 * A start/end pair, both held as unparsed strings.
 */
namespace PriviTo.Abstractions.Ehx
{
    internal class EhxDataTargetConfigCsmBlock
    {
        public string start { get; set; }

        public string end { get; set; }
    }
}

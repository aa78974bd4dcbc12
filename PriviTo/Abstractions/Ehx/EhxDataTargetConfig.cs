/*
 * Target configuration bound to the unnamespaced DataContract element targetconf; all members are
 * strings and are read in ascending Order, so elements out of that order in the XML are not read.
 */
using System.Runtime.Serialization;

namespace PriviTo.Abstractions.Ehx
{
    [DataContract(Name = "targetconf", Namespace = "")]
    internal class EhxDataTargetConfig
    {
        [DataMember(Order = 0)]
        public string name { get; set; }

        [DataMember(Order = 1)]
        public string version { get; set; }

        [DataMember(Order = 2)]
        public string crcmode { get; set; }

        [DataMember(Order = 4)]
        public string keynumber { get; set; }

        [DataMember(Order = 5)]
        public string datawidth { get; set; }
    }
}

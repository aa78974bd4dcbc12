/*
 * Holds one firmware package as a data contract serializer reads or writes it under the root
 * element ehx-data with no namespace: descriptive strings, a target configuration, a hex sector
 * mask, a CRC string and the hex records themselves.
 */
using PriviTo.Abstractions.FirmwareUpdater;
using System.Runtime.Serialization;

namespace PriviTo.Abstractions.Ehx;

[DataContract(Name = "ehx-data", Namespace = "")]
internal class EhxData {
    [DataMember(Order = 0)]
    public string author { get; set; }
    [DataMember(Order = 1)]
    public string date { get; set; }
    [DataMember(Order = 2)]
    public string c2progver { get; set; }
    [DataMember(Order = 3)]
    public string target { get; set; }
    [DataMember(Order = 4)]
    public EhxDataTargetConfig targetconf { get; set; }
    [DataMember(Name = "sector-mask", Order = 6)]
    public string sectormask { get; set; }
    [DataMember(Order = 7)]
    public string crc { get; set; }
    /// <summary>
    /// With Order 14 this member sorts after baud (13), so the hex block comes last in the
    /// serialized element.
    /// </summary>
    [DataMember(Name = "hex" , Order = 14)]
    public EhxDataHex hex { get; set; }
    [DataMember(Order = 9)]
    public string branch { get; set; }
    [DataMember(Order = 10)]
    public string TA { get; set; }
    [DataMember(Order = 11)]
    public string SA { get; set; }
    [DataMember(Order = 12)]
    public string SID { get; set; }
    [DataMember(Order = 13)]
    public string baud { get; set; }
}

/*
 * The outer file record read as the DataContract element file: metadata strings plus a Data
 * payload that DecodedData turns from base64 into UTF-8 text.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace PriviTo.Abstractions.Ehx
{
    [DataContract(Name = "file", Namespace = "")]
    internal class EhxEntity
    {
        [DataMember(Name = "docType", Order = 0)]
        public string Doctype { get; set; }

        [DataMember(Name = "protocol", Order = 1)]
        public string Protocol { get; set; }

        [DataMember(Name = "protected", Order = 2)]
        public string Protected { get; set; }

        [DataMember(Name = "checksum", Order = 3)]
        public string Checksum { get; set; }

        [DataMember(Name = "data", Order = 4)]
        public string Data { get; set; }

        public string DecodedData()
        {
            // FromBase64String throws FormatException on malformed base64; the decoded text is
            // what EhxDataSerializer then parses.
            byte[] decodedBytes = Convert.FromBase64String(Data);
            return Encoding.UTF8.GetString(decodedBytes, 0, decodedBytes.Length);
        }
    }
}

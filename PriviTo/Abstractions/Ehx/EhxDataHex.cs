/*
 * Custom XML reading and writing for a list of named hex-record strings: ReadXml flattens the
 * elements inside two wrapper levels into name/text pairs, and WriteXml writes each pair back as a
 * simple element.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace PriviTo.Abstractions.Ehx
{
    internal class EhxDataHex : IXmlSerializable
    {
        [XmlAnyElement]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement(ElementName = "DocumentNodes")]
        public List<IntelHexRecord> DocumentNodes { get; set; }

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader defaultReader)
        {
            DocumentNodes = new List<IntelHexRecord>();
            // Whitespace is ignored so the loop below meets only element nodes between records.
            var readerSettings = defaultReader.Settings ?? new XmlReaderSettings();
            readerSettings.IgnoreWhitespace = true;

            XmlReader reader = XmlReader.Create(defaultReader, readerSettings);

            // An empty outer element leaves DocumentNodes as an empty list, not null.
            if (reader.IsEmptyElement) return;

            // Enters the outer element and then its wrapper, landing on the first record.
            reader.ReadStartElement();
            reader.ReadStartElement();

            // ReadElementContentAsString consumes each record and moves on, so the loop stops at
            // the wrapper's end tag.
            while (reader.NodeType == XmlNodeType.Element)
            {
                IntelHexRecord record = new IntelHexRecord
                {
                    Name = reader.Name,
                    Data = reader.ReadElementContentAsString()
                };
                DocumentNodes.Add(record);
            }

            reader.ReadEndElement();
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (var node in DocumentNodes)
            {
                writeIntelHexRecord(node, writer);
            }
        }

        private void writeIntelHexRecord(IntelHexRecord node, XmlWriter writer)
        {
            writer.WriteElementString(node.Name, node.Data);
        }
    }

    internal class IntelHexRecord
    {
        #region Public Properties
        public string Name { get; set; }

        public string Data { get; set; }
        #endregion

        #region IXmlSerializable Members
        public XmlSchema GetSchema() => null;
        #endregion
    }
}

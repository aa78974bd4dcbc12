/*
 * Eight string slots, key0 to key7, filled by serialization; only key6 carries an explicit
 * unqualified-form XmlElement attribute.
 */
using System.Xml.Schema;
using System.Xml.Serialization;

namespace PriviTo.Abstractions.Ehx
{
    internal class EhxDataKeys
    {
        public string key0 { get; set; }
        public string key1 { get; set; }
        public string key2 { get; set; }
        public string key3 { get; set; }
        public string key4 { get; set; }
        public string key5 { get; set; }
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string key6 { get; set; }
        public string key7 { get; set; }
    }
}

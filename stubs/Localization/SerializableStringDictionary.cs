// Stand-in for the Localization library's SerializableStringDictionary, which no package registry serves.
// A string-to-string dictionary that the user settings (ApplicationSettingsBase, serialised as XML) can keep:
// <Item Key="..." Value="..."/> per entry.
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Localization
{
    public class SerializableStringDictionary : Dictionary<string, string>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            Clear();
            reader.MoveToContent();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                this[reader.GetAttribute("Key")] = reader.GetAttribute("Value");
                reader.Skip();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (var pair in this)
            {
                writer.WriteStartElement("Item");
                writer.WriteAttributeString("Key", pair.Key);
                writer.WriteAttributeString("Value", pair.Value);
                writer.WriteEndElement();
            }
        }
    }
}

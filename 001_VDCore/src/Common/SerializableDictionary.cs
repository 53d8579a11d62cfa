using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace VD.Core.Common
{
    /// <summary>
    /// Defines the dictionary that can be serialized to XML and vice versa. Each value is written
    /// with its runtime type, so a derived value comes back as the same type.
    /// </summary>
    /// <typeparam name="TKey">Type of the keys</typeparam>
    /// <typeparam name="TValue">Type of the values</typeparam>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private const string ITEM_ELEMENT = "item";
        private const string KEY_ELEMENT = "key";
        private const string VALUE_ELEMENT = "value";
        private const string TYPE_ATTRIBUTE = "type";

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            bool isEmpty = reader.IsEmptyElement;

            reader.Read();
            if (isEmpty)
            {
                return;
            }

            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element && reader.LocalName == ITEM_ELEMENT)
            {
                reader.ReadStartElement(ITEM_ELEMENT);

                reader.ReadStartElement(KEY_ELEMENT);
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.MoveToContent();
                Type valueType = Type.GetType(reader.GetAttribute(TYPE_ATTRIBUTE), true);
                reader.ReadStartElement(VALUE_ELEMENT);
                reader.MoveToContent();
                // A value that reads its own XML may stop on its end element; the subtree reader
                // leaves the outer reader on that end element whatever the value did.
                TValue value;
                using (XmlReader valueReader = reader.ReadSubtree())
                {
                    value = (TValue)new XmlSerializer(valueType).Deserialize(valueReader);
                }
                reader.Read();
                reader.MoveToContent();
                reader.ReadEndElement();

                reader.ReadEndElement();
                reader.MoveToContent();

                this[key] = value;
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
            noNamespaces.Add(string.Empty, string.Empty);

            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                if (pair.Value == null)
                {
                    continue;
                }
                writer.WriteStartElement(ITEM_ELEMENT);

                writer.WriteStartElement(KEY_ELEMENT);
                keySerializer.Serialize(writer, pair.Key, noNamespaces);
                writer.WriteEndElement();

                Type valueType = pair.Value.GetType();
                writer.WriteStartElement(VALUE_ELEMENT);
                writer.WriteAttributeString(TYPE_ATTRIBUTE, valueType.AssemblyQualifiedName);
                new XmlSerializer(valueType).Serialize(writer, pair.Value, noNamespaces);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}

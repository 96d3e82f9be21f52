/*
 * Gives a dictionary an XML form of its own. Each entry is written as an item element holding a
 * key element and a value element, and the key and the value are each written by an XmlSerializer
 * built for its own type. ReadXml reads that same layout back and stores each pair through the
 * indexer. The constructor taking SerializationInfo and StreamingContext passes
 * binary-serialization data to the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SaaS.Shared
{
    [Serializable]
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : SaasDictionary<TKey, TValue>, IXmlSerializable
    {
        private const string ItemElement = "item";
        private const string KeyElement = "key";
        private const string ValueElement = "value";

        public SerializableDictionary()
        {
        }

        /// <summary>
        /// A null source gives an empty dictionary, so null is never passed to the base
        /// constructor.
        /// </summary>
        public SerializableDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary ?? new Dictionary<TKey, TValue>())
        {
        }

        public SerializableDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
        }

        protected SerializableDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public XmlSchema GetSchema()
        {
            // No schema is supplied; the layout is defined only by ReadXml and WriteXml.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // Emptiness must be read before Read moves past the wrapper's start tag. An empty
            // wrapper such as <dictionary/> has no end tag to consume, so the method returns at
            // once.
            var isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
            {
                return;
            }

            // Stops at the wrapper's end tag or at the end of input; whitespace, comments and
            // other non-element nodes between items are skipped one node at a time.
            while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                // Each item must be exactly item, key and value in this order, because
                // ReadStartElement throws when the element name differs.
                reader.ReadStartElement(ItemElement);
                reader.ReadStartElement(KeyElement);
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement(ValueElement);
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                this[key] = value;
                // Skips whitespace so the loop test sees the next item or the wrapper's end tag.
                reader.MoveToContent();
            }

            // Consumes the wrapper's end tag, leaving the caller's reader just after the
            // dictionary.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // Only the items are written here; the surrounding element, named by XmlRoot, is
            // written by the serializer that calls WriteXml.
            foreach (var pair in this)
            {
                writer.WriteStartElement(ItemElement);
                writer.WriteStartElement(KeyElement);
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement(ValueElement);
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}

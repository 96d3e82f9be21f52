/*
 * Generic dictionary derived from SerializableDictionary that gives XML serialization the root
 * element name "dictionary"; its constructors pass straight to the base, the protected one serving
 * runtime deserialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using SaaS.Shared;

namespace ExtJs
{
    [Serializable]
    [XmlRoot("dictionary")]
    public class XmlSerializableDictionary<TKey, TValue> : SerializableDictionary<TKey, TValue>
    {
        public XmlSerializableDictionary()
        {
        }

        public XmlSerializableDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }

        protected XmlSerializableDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

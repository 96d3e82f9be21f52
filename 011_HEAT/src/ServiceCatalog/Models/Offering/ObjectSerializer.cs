/*
 * Writes a complete XML document under one root element and hands each item's markup to the
 * supplied callback; a null sequence yields an empty root element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace HEAT.ServiceCatalog.Models.Offering
{
    public static class ObjectSerializer
    {
        public static void SerializeToXml<T>(Action<XmlWriter, T> serializeItem, XmlWriter writer, string rootElementName, IEnumerable<T> items)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement(rootElementName);
            if (items != null)
            {
                foreach (T item in items)
                {
                    // The callback must leave its elements balanced, because the root is closed
                    // right after the loop.
                    serializeItem(writer, item);
                }
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
    }
}

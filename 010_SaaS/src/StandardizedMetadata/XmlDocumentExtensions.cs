/*
 * Converts between LINQ to XML documents and DOM XmlDocument instances by streaming one through a
 * reader into the other. A null input returns null.
 */
using System.Xml;
using System.Xml.Linq;

namespace SaaS.StandardizedMetadata
{
    public static class XmlDocumentExtensions
    {
        public static XmlDocument GetXmlDocument(this XDocument document)
        {
            if (document == null)
            {
                return null;
            }

            var xmlDocument = new XmlDocument();
            using (var reader = document.CreateReader())
            {
                xmlDocument.Load(reader);
            }

            return xmlDocument;
        }

        public static XDocument GetXDocument(this XmlDocument document)
        {
            if (document == null)
            {
                return null;
            }

            using (var reader = new XmlNodeReader(document))
            {
                // Positions the reader on the root element so XDocument.Load starts there;
                // comments or processing instructions before it are not carried over.
                reader.MoveToContent();
                return XDocument.Load(reader);
            }
        }
    }
}

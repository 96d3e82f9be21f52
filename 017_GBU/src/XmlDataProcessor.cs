/*
 * Loads the whole document as soon as Read is called, then yields rows lazily as the caller
 * enumerates them. XmlTransformProcessor passes a document it builds itself to the same
 * ReadDocument.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GBU
{
    // Every child element of the root is a row; its attributes and child elements are the fields.
    public class XmlDataProcessor : DataProcessor
    {
        public XmlDataProcessor(string name)
            : base(name)
        {
        }

        public override IEnumerable<RawObject> Read(string fileName)
        {
            return ReadDocument(XDocument.Load(fileName));
        }

        protected static IEnumerable<RawObject> ReadDocument(XDocument document)
        {
            if (document.Root == null)
                yield break;
            foreach (var row in document.Root.Elements())
            {
                var raw = new RawObject();
                // Namespace declarations are skipped and names lose their namespace, so p:Id and
                // Id end up in the same field.
                foreach (var attribute in row.Attributes().Where(a => !a.IsNamespaceDeclaration))
                    raw.Fields[attribute.Name.LocalName] = attribute.Value;
                // Child elements are written after attributes, so a child with an attribute's name
                // overwrites it, and Value joins all of the nested text.
                foreach (var field in row.Elements())
                    raw.Fields[field.Name.LocalName] = field.Value;
                yield return raw;
            }
        }
    }
}

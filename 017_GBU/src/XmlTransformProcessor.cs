/*
 * Compiles the stored XSLT text on every Read, runs it over the file into an in-memory XDocument,
 * and reads that document's rows through ReadDocument.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace GBU
{
    // Applies the XSLT of the pipeline first, then reads the result like XmlDataProcessor.
    public class XmlTransformProcessor : XmlDataProcessor
    {
        private readonly string transformation;

        public XmlTransformProcessor(string name, string transformation)
            : base(name)
        {
            this.transformation = transformation;
        }

        public override IEnumerable<RawObject> Read(string fileName)
        {
            var xslt = new XslCompiledTransform();
            using (var reader = XmlReader.Create(new StringReader(transformation)))
                xslt.Load(reader);

            var result = new XDocument();
            // The transform's output must have a single root element, because an XDocument accepts
            // only one.
            using (var writer = result.CreateWriter())
                xslt.Transform(fileName, writer);
            return ReadDocument(result);
        }
    }
}

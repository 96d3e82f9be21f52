/*
 * XML reader that reports every node as having no namespace, so namespaced metadata matches models
 * declared with an empty namespace; it prohibits DTDs and uses no resolver.
 */
using System.IO;
using System.Xml;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    public class NamespaceIgnorantXmlTextReader : XmlTextReader
    {
        public NamespaceIgnorantXmlTextReader(TextReader reader) : base(reader)
        {
            DtdProcessing = DtdProcessing.Prohibit;
            XmlResolver = null;
        }

        public override string NamespaceURI => string.Empty;
    }
}

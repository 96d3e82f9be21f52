/*
 * Mutable holder for the values read from a SAML assertion, together with the assertion's own XML
 * element; it implements ISsoAuthAssertion.
 */
using System.Collections.Generic;
using System.Xml;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    public class SamlAssertion : ISsoAuthAssertion
    {
        public SamlAssertion()
        {
            // Only the constructor can set Attributes, so it is never null; each attribute name
            // maps to a list of values.
            Attributes = new Dictionary<string, IList<string>>();
        }

        public string ExternalLoginId { get; set; }

        public string NameId { get; set; }

        public string IssuerUrl { get; set; }

        public string SessionIndex { get; set; }

        public IDictionary<string, IList<string>> Attributes { get; private set; }

        public XmlElement AssertionElement { get; set; }
    }
}

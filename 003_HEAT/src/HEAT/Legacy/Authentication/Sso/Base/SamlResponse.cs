/*
 * Wraps a parsed SAML response document and its assertion, along with the status code and an
 * encryption flag. The ISsoAuthAssertion members forward to the assertion and return null when
 * there is no assertion.
 */
using System.Xml;

namespace HEAT.Legacy.Authentication.Sso.Base
{
    public class SamlResponse : ISsoAuthAssertion
    {
        public SamlResponse(XmlDocument responseDocument, SamlAssertion assertion)
        {
            ResponseDocument = responseDocument;
            Assertion = assertion;
        }

        public XmlDocument ResponseDocument { get; private set; }

        public SamlAssertion Assertion { get; private set; }

        public string StatusCode { get; set; }

        public bool IsAssertionEncrypted { get; set; }

        public string ExternalLoginId => Assertion?.ExternalLoginId;

        public string IssuerUrl => Assertion?.IssuerUrl;

        public string SessionIndex => Assertion?.SessionIndex;
    }
}

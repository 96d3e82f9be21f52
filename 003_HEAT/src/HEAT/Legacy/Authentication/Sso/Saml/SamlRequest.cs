/*
 * Inputs for building an AuthnRequest; an empty destination or consumer URL leaves that attribute
 * out.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class SamlRequest
    {
        public string DestinationUrl { get; set; }

        public string IssuerUrl { get; set; }

        public bool ForceAuth { get; set; }

        public string AssertionConsumerServiceUrl { get; set; }
    }
}

/*
 * Turns request XML, a target URL and a relay state into a redirect or post action.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public interface ISamlRequestBinding
    {
        ResponseAction CreateRequest(string url, string xml, string relayState, bool useSha256, ISamlSignatureProvider signatureProvider);
    }
}

/*
 * Builds AuthnRequest XML and picks the transport binding used to send it.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public interface ISamlRequestHandler
    {
        string CreateRequestXml(SamlRequest request);

        ISamlRequestBinding CreateBinding(SamlBindingType bindingType);
    }
}

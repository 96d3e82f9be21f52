/*
 * SAML transports; CreateBinding treats Empty like HttpRedirect and rejects Soap.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public enum SamlBindingType
    {
        Empty = 0,
        HttpRedirect = 1,
        HttpPost = 2,
        SimpleLink = 3,
        Soap = 4
    }
}

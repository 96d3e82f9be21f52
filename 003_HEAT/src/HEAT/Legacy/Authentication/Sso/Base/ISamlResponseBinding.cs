/*
 * Contract for getting a raw SAML response and its relay state.
 */
namespace HEAT.Legacy.Authentication.Sso.Base
{
    public interface ISamlResponseBinding
    {
        SamlRawResponse ReadResponse();
    }
}

/*
 * Plain carrier for decoded SAML response XML text and its relay state.
 */
namespace HEAT.Legacy.Authentication.Sso.Base
{
    public class SamlRawResponse : ISsoAuthResponse
    {
        public string ResponseXml { get; set; }

        public string RelayState { get; set; }
    }
}

/*
 * Carries the relay state and ID token that the OIDC logout URL reads back from a cookie.
 */
namespace HEAT.Legacy.Authentication.Sso.Oidc
{
    public class OidcAuthState
    {
        public string RelayState { get; set; }
        public string IdToken { get; set; }
    }
}

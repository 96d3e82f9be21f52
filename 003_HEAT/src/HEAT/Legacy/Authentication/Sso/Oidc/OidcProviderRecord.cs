/*
 * Adds OIDC client, token, profile and certificate settings to a provider record; the client ID,
 * realm and hosted domain go into the login query string.
 */
using DataLayer;

namespace HEAT.Legacy.Authentication.Sso.Oidc
{
    public class OidcProviderRecord : SsoProviderRecord
    {
        public string OIDCClientId;
        public string OIDCClientSecret;
        public string OIDCTokenUrl;
        public string OidcProfileUrl;

        public string OIDCRealm;
        public string OIDCHostedDomain;
        public string OidcCertificateUrl;
        public string OidcCertificateIssuer;
    }
}

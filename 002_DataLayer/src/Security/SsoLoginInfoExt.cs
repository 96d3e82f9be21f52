/*
 * Pairs an SSO login, built from a login id and provider name, with its provider type; RecId is
 * not set by the constructor and stays null until assigned.
 */
using HEAT.Legacy.Authentication.Sso;

namespace DataLayer.Security
{
    using ProviderType = ExternalAuthenticationType;
    class SsoLoginInfoExt
    {
        /// <summary>
        /// Readonly only fixes the reference; the SsoLogin object is created once in the
        /// constructor.
        /// </summary>
        public readonly SsoLogin AuthInfo;
        public ProviderType ProviderType;
        public string RecId;

        public SsoLoginInfoExt(string loginId, string providerName, ProviderType providerType)
        {
            AuthInfo = new SsoLogin(loginId, providerName);
            ProviderType = providerType;
        }

    }
}

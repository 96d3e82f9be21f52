/*
 * Plain serializable data holder for one configured SSO provider, with public fields and no
 * behaviour; its certificate is kept as raw bytes.
 */
using System;

namespace HEAT.Legacy.Authentication.Sso
{
    [Serializable]
    public class SsoProviderRecord
    {
        public string RecId;
        public string Name;
        public ExternalAuthenticationType ProviderType;
        public string Url;
        public string LogoutUrl;
        public byte[] Certificate;
        public bool ForceLogin;
        public bool ShowLoginLinkOnLogoutPage;
        public bool Disabled;
    }
}

/*
 * Serializable description of a login tied to an SSO provider, holding ids, an implementation
 * class, a display name, an external login id and a user link id. The two-argument constructor
 * fills only the login id and the provider name.
 */
using System;

namespace HEAT.Legacy.Authentication.Sso
{
    [Serializable]
    public class SsoLogin
    {
        public SsoLogin()
        {
        }

        public SsoLogin(string loginId, string providerName)
        {
            LoginId = loginId;
            ProviderName = providerName;
        }

        public string LoginId { get; set; }

        public string ProviderName { get; set; }

        public string ImplementationClass { get; set; }

        public string RecId { get; set; }

        public string DisplayName { get; set; }

        public string ExternalLoginId { get; set; }

        public string UserLinkID { get; set; }
    }
}

/*
 * Provider record extended with LDAP flags for SSL and basic authentication.
 */
namespace HEAT.Legacy.Authentication.Sso
{
    public class LdapProviderRecord : SsoProviderRecord
    {
        public bool UseSsl;
        public bool LdapBasicAuth;
    }
}

/*
 * Provider record with SAML settings: a renewal URL, the bindings for login, renewal and logout,
 * request and hashing flags, and the attribute names for UPN, email, first name and last name.
 */
namespace HEAT.Legacy.Authentication.Sso.Saml
{
    public class SamlProviderRecord : SsoProviderRecord
    {
        public string RenewalUrl;
        public SamlBindingType SamlLoginBinding;
        public SamlBindingType SamlRenewalBinding;
        public SamlBindingType SamlLogoutBinding;
        public bool SamlDontSendRequestParameters;
        public bool SamlForceAuth;
        public bool SamlUseSha256;
        public string Attribute_Upn;
        public string Attribute_Email;
        public string Attribute_FirstName;
        public string Attribute_LastName;
    }
}

/*
 * Lists the external authentication kinds with fixed integer values. Several alternate spellings
 * are aliases that share a value: SAML, Saml, SAML2 and Saml2 are all 4, so parsing any of them
 * gives the same number.
 */
namespace HEAT.Legacy.Authentication.Sso
{
    public enum ExternalAuthenticationType
    {
        None = 0,
        Local = 1,
        LDAP = 2,
        Ldap = LDAP,
        ExplicitLDAP = 3,
        SAML = 4,
        Saml = SAML,
        SAML2 = SAML,
        Saml2 = SAML,
        SlmSaml = 5,
        OpenID = 6,
        OpenId = OpenID,
        OpenIdConnect = 7,
        Oidc = OpenIdConnect,
        ExternalName = 8,
        Kerberos = 9,
        WindowsIntegrated = 10,
        UsernamePassword = 11,
        IDENTITYSERVER = 12,
        AzureAD = 13,
        AzureAd = AzureAD,
        ADFS = 14,
        Okta = 15,
        IntuitOAuth = 16,
        Facebook = 17,
        Google = 18,
        Microsoft = 19,
        SalesforceFinancialServicesCloud = 20
    }
}

/*
 * Chooses the sign-in provider for an external authentication type. Both SAML types get a new
 * SamlProvider on every call, wired to a signer that asks the central configuration service to
 * sign with the tenant's certificate. OpenId and Oidc return their single shared instances. Any
 * other type, Ldap included, throws NotSupportedException carrying the type's full enum name.
 */
using HEAT.Legacy.Authentication.Sso.Oidc;
using HEAT.Legacy.Authentication.Sso.Saml;
using HEAT.Legacy.Authentication.Sso.Utils;
using ServiceManager.Service.Common;
using System;
using System.Collections.Specialized;
using System.Web;

namespace HEAT.Legacy.Authentication.Sso
{
    public static class SsoAuthenticationProviderFactory
    {
        public static ISsoAuthenticationProvider GetProvider(ExternalAuthenticationType providerType, string tenantId)
        {
            switch (providerType)
            {
                case ExternalAuthenticationType.Saml:
                case ExternalAuthenticationType.SlmSaml:
                    return new SamlProvider(new SamlProtocolFactory(), new SamlCentralConfigSignatureProvider(tenantId), DataLayer.Security.Sso.SsoAuthenticationConfiguration.SamlAssertionHandler);
                case ExternalAuthenticationType.OpenId:
                    return OpenIdProvider.Instance;
                case ExternalAuthenticationType.Oidc:
                    return OidcProvider.Instance;
                default:
                    throw new NotSupportedException(typeof(ExternalAuthenticationType).ToString() + '.' + providerType.ToString());
            }
        }

        private class SamlCentralConfigSignatureProvider : ISamlSignatureProvider
        {
            private string tenantId;

            public SamlCentralConfigSignatureProvider(string tenantId)
            {
                this.tenantId = tenantId;
            }

            /// <summary>
            /// The service is resolved on every call. The query is sent as text, and the signed
            /// reply is parsed back into the same collection, replacing its contents so the
            /// caller's object carries the signature.
            /// </summary>
            public void SignQueryString(NameValueCollection queryString, string signatureAlgorithm)
            {
                var service = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
                var result = HttpUtility.ParseQueryString(service?.SignQueryStringWithTenantCertificate(tenantId, queryString.ToString(), signatureAlgorithm)?.Value);
                queryString.Clear();
                queryString.Add(result);
            }

            public string SignXml(string xml, string signatureAlgorithm)
            {
                var service = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
                // Returns the signed XML text produced by the service for this tenant.
                return (service?.SignXmlWithTenantCertificate(tenantId, xml, signatureAlgorithm)).Value;
            }
        }
    }
}

/*
 * Implements the server-side callbacks that the SSO and SAML response processors call while
 * handling an identity provider's reply. Tenant and login lookups go to the Management instance.
 * Provider records and identity-initiated provider names come from the config service. Session
 * creation goes through SessionController, which passes cookies through the request's Items.
 * Tenant-certificate decryption and signing are delegated to the config service, with each result
 * copied into the SSO library's SignedString type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ServiceManager.Logging;

using CentralConfig.Contract;
using HEAT.Legacy.Authentication.Sso;
using HEAT.Legacy.Authentication.Sso.Base;
using HEAT.Legacy.Authentication.Sso.Logging;
using HEAT.Legacy.Authentication.Sso.Saml;
using ServiceManager.Service.Common;
using SaaS.WebUI.Context;
using System.Web;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Handlers.Sso
{
    public class SsoResponseServerActions : ISamlResponseServerActions, ISsoResponseServerActions
    {
        #region Part of ISsoResponseServerActions

        public string GetTenantIdByUrl(Uri url)
        {
            return Management.ManagementInstance.GetId(url);
        }

        public KeyValuePair<string, SsoLogin> GetSaaSLoginFromExternalLogin(string appId, string externalLoginId, ExternalAuthenticationType providerType, string emailForExistingProfile, string providerName)
        {
            return Management.ManagementInstance.GetSaaSLoginFromExternalLogin(appId, externalLoginId, providerType, emailForExistingProfile, providerName);
        }

        /// <summary>
        /// Expects the caller to have put a list of System.Web cookies in context.Items under
        /// "_SEND_COOKIES_". The session is authorized with that list, then its cookies are
        /// appended to the response unless debug mode is on.
        /// </summary>
        public HeatAuthStatus AuthenticateAndCreateSession(string saasLoginId, SsoLogin ssoLogin, string ssoSessionIndex, SsoLoginParameters p, Microsoft.AspNetCore.Http.HttpContext context)
        {
            List<System.Web.HttpCookie> sendCookies = (List<System.Web.HttpCookie>)((IDictionary<object, object>)context.Items)["_SEND_COOKIES_"];
            var httpContext = ContextConverter.Convert(context);
            HEAT.WebUI.Security.Session.AuthStatus status = Services.SessionController.AuthorizeExternal(saasLoginId, p.AppId, p.TimezoneOffset, p.TimezoneName, new HttpContextWrapper(httpContext), ContextConverter.Convert(sendCookies), p.AppPath, ssoLogin, ssoSessionIndex, p.SaaSRole);

            if (!p.IsDebugMode)
            {
                foreach (System.Web.HttpCookie cookie in sendCookies)
                {
                    // Each cookie is appended on its own and failures are ignored, so one failing
                    // cookie does not stop the rest.
                    try
                    {
                        httpContext.Response.AppendCookie(cookie);
                    }
                    catch { }
                }
            }

            // The active role is reported only when a role was assigned; otherwise it is null.
            HeatAuthStatus status2 = new HeatAuthStatus(status.Authorized, status.UserName, status.RoleAssigned ? status.ActiveRole : null);

            return status2;
        }

        public SsoProviderRecord GetAuthProviderByName(string tenantId, string providerName)
        {
            ConfigServiceProviderSource source = new ConfigServiceProviderSource(tenantId);
            // Same lookup as SsoLoginHandler uses when starting a login, including its third
            // argument of true.
            return ProviderRecord.GetProviderRecord(providerName, source, true);
        }

        public string[] GetIdentityInitiatedProviderNames(string tenantId)
        {
            var providerNames = ServiceFactory.GetService<IConfigServiceAPI>().GetIdentityInitiatedProviderNames(tenantId);
            // The config service returns key/value pairs; only the keys, the provider names, are
            // returned.
            return providerNames.Select(kvp => kvp.Key).ToArray();
        }

        public HeatUserLookupResult AutoProvisionUser(string tenantId, string externalLoginId, AutoProvisioningInfo provisioningInfo, SsoProviderRecord providerInfo, ISsoLogger logger)
        {
            // The user is created through the OpenID handler's CreateExternalUser, then found
            // again by external login ID with no email or provider name. HeatLoginId is null if
            // that second lookup finds no link.
            OpenIdAuthenticationResultHandler.CreateExternalUser(tenantId, providerInfo.Name, externalLoginId, provisioningInfo.Email, provisioningInfo.FirstName, provisioningInfo.LastName);
            return new HeatUserLookupResult { HeatLoginId = GetSaaSLoginFromExternalLogin(tenantId, externalLoginId, providerInfo.ProviderType, null, null).Key, Provider = providerInfo };
        }

        #endregion
        #region Part of ISamlResponseServerActions

        /// <summary>
        /// Explicit interface implementation; the config service's result is copied field by field
        /// into the SSO library's SignedString.
        /// </summary>
        SignedString ISamlResponseServerActions.DecryptXmlSymmetricKey(string appId, string keyAlgorithm, byte[] cipherValue)
        {
            var signedString = ServiceFactory.GetService<IConfigServiceAPI>().DecryptXmlSymmetricKey(appId, keyAlgorithm, cipherValue);
            var newSignedString = new SignedString
            {
                CertificateThumbprint = signedString.CertificateThumbprint,
                Value = signedString.Value
            };

            return newSignedString;
        }

        /// <summary>
        /// Signs with the tenant's certificate through the config service and returns the signed
        /// value together with the certificate thumbprint.
        /// </summary>
        SignedString ISamlResponseServerActions.SignXmlWithTenantCertificate(string appId, string samlMessageXml, string signatureAlgorithm)
        {
            var signedString = ServiceFactory.GetService<IConfigServiceAPI>().SignXmlWithTenantCertificate(appId, samlMessageXml, signatureAlgorithm);
            var newSignedString = new SignedString
            {
                CertificateThumbprint = signedString.CertificateThumbprint,
                Value = signedString.Value
            };

            return newSignedString;
        }

        #endregion
    }
}

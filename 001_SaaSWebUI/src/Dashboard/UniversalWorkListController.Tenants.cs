/*
 * Signs in to a set of tenants described by a list of configuration entries and collects a session
 * key or an error message per tenant URL. GetTenantsDictionary walks the entries, resolves each
 * URL to a tenant and hands it to AuthenticateTenant, which picks password or by-id login.
 * Failures are recorded rather than thrown, so one bad tenant does not stop the rest.
 */
using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.Dashboard
{
    public static partial class UniversalWorkListController
    {
        public static UwlAuthenticationResult GetTenantsDictionary(ISessionContext sessionContext, string currentTenantUrl, List<Dictionary<string, string>> configList)
        {
            var result = new UwlAuthenticationResult();
            // A null list yields an empty result with no successes and no failures.
            if (configList == null)
            {
                return result;
            }

            foreach (var config in configList)
            {
                string url;
                // The URL comes from TenantUrl, or Url when TenantUrl is absent; entries that are
                // null or have no non-empty URL are skipped silently.
                if (config == null || (!config.TryGetValue("TenantUrl", out url) && !config.TryGetValue("Url", out url)) || string.IsNullOrEmpty(url))
                {
                    continue;
                }

                // Only the first entry for a URL is used; later duplicates are ignored whether the
                // first one succeeded or failed.
                if (result.Success.ContainsKey(url) || result.Failure.ContainsKey(url))
                {
                    continue;
                }

                var tenant = GetActiveTenantByUrl(url);
                if (tenant == null)
                {
                    result.Failure[url] = S._S("Tenant '{0}' was not found.", url);
                    continue;
                }

                try
                {
                    result.Success[url] = AuthenticateTenant(sessionContext, tenant.RecId, config);
                }
                catch (Exception x)
                {
                    // Any exception from sign-in is stored as that URL's failure message instead
                    // of propagating.
                    result.Failure[url] = x.Message;
                }
            }

            return result;
        }

        // The work list signs in to each listed tenant: with the user name and password that the entry names, else as the
        // signed-in user's own login on that tenant.
        private static SessionKey AuthenticateTenant(ISessionContext sessionContext, string tenantId, Dictionary<string, string> config)
        {
            string userName;
            string password;
            // UserName is preferred over LoginId when both keys are present.
            if (!config.TryGetValue("UserName", out userName) && !config.TryGetValue("LoginId", out userName))
            {
                userName = sessionContext.LoginID();
            }

            SessionInfo session;
            // Only a non-empty Password selects password sign-in; an absent or empty one falls
            // back to sign-in by user id.
            if (config.TryGetValue("Password", out password) && !string.IsNullOrEmpty(password))
            {
                HEAT.Legacy.Authentication.Sso.SsoLogin ssoLogin;
                session = Management.ManagementInstance.AuthenticateUser(tenantId, userName, password, sessionContext, out ssoLogin);
            }
            else
            {
                session = Management.ManagementInstance.AuthenticateUserById(tenantId, userName, true, sessionContext);
            }

            return session.GetSessionKey();
        }
    }
}

/*
 * Builds the redirect to the SSO login handler and provides related sign-in helpers. Each redirect
 * method packs its arguments through GetSsoHandlerUrl into a query string and appends it to
 * SsoAuthenticationConfiguration.SsoLoginHandler. The methods differ only in how they deliver it:
 * a client script that moves the top window, a returned URL string, or Response.Redirect.
 * ExternalLogout asks the configured provider for a logout URL. CompareStringsAsUri matches two
 * identifiers as URIs, optionally allowing subdomains, and GetLoginId derives an unused login name
 * from an email address.
 */
namespace DataLayer.Security.Sso
{
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.UI;

    using Legacy.Authentication.Config;
    using global::DataLayer;
    using global::DataLayer.Search;
    using DataLayer.Sso;
    using DataLayer.Sso.Uno;
    using Localization;
    using DataLayer.Exceptions;
    using HEAT.Legacy.Authentication.Configuration;
    using HEAT.Legacy.Authentication.Sso;
    using HEAT.CoreLogic.Authentication;
    using global::SaaS.Exceptions;
    using global::SaaS.Shared;
    using global::SaaS.Shared.Collections.Extensions;
    using global::SaaS.WebUI.Context;
    using SsoLogin = HEAT.Legacy.Authentication.Sso.SsoLogin;
    using SsoLoginParameters = HEAT.Legacy.Authentication.Sso.SsoLoginParameters;
    using global::SaaS.WebUI;
    using global::SaaS.WebUI.ContextProvider;
    using global::SaaS.WebUI.Handlers.Sso;

    public partial class SsoLoginController
    {
        /// <summary>
        /// Exception type for SSO login failures; its message-based constructor passes an
        /// ExceptionMessage to ExceptionBase.
        /// </summary>
        [Serializable]
        public class SsoLoginException : ExceptionBase
        {
            public SsoLoginException()
            {
            }

            public SsoLoginException(ExceptionMessage message)
                : base(message)
            {
            }

            /// <summary>
            /// The serialization constructor that a [Serializable] exception needs so it can be
            /// rebuilt from SerializationInfo.
            /// </summary>
            protected SsoLoginException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context)
                {
            
                }
        }

        /// <summary>
        /// RedirectToProviderPage
        /// </summary>
        public static void RedirectToProviderPage(string appId, int tzOffset, string timezoneName, string appPath, string saasLoginId, string returnUrl, SsoLogin ssoAuthInfo, bool idpInitiatedLogin, bool isSessionRenewal, Control control, ISessionContext sessionContext)
        {
            // Decoded once here so the parameters carry the plain URL rather than its encoded
            // form.
            returnUrl = HttpUtility.UrlDecode(returnUrl);

            var loginParameters = GetSsoHandlerUrl(appId, tzOffset, timezoneName, appPath, saasLoginId, returnUrl, ssoAuthInfo, idpInitiatedLogin, sessionContext.CurrentRole(), isSessionRenewal);
            var url = SsoAuthenticationConfiguration.SsoLoginHandler;
            // Instead of a server redirect, this emits a script that sets top.location.href, so
            // the outermost window navigates even when the page is inside a frame. The handler URL
            // is first resolved to a server URL.
            ScriptManager.RegisterClientScriptBlock(control, control.GetType(), "SsoLogin", @"top.location.href=""" + UrlResolver.ResolveServerUrl(ContextConverter.Convert(HttpContext.Current).Request, url) + "?" + loginParameters + @""";", true);
        }

        public static string GetProviderUrlToRedirect(string appId, int tzOffset, string timezoneName, string appPath, string saasLoginId, string returnUrl, SsoLogin ssoAuthInfo, bool idpInitiatedLogin, bool isSessionRenewal, ISessionContext sessionContext)
        {
            var role = (string) null;
            if (sessionContext != null && sessionContext.CurrentRole() != null)
            {
                role = sessionContext.CurrentRole();
            }
            else if (!returnUrl.IsNullOrEmpty() && returnUrl.Contains("Role="))
            {
                try
                {
                    // A relative or malformed returnUrl makes the Uri constructor throw; the catch
                    // then leaves role as null.
                    Uri callbackUrl = new Uri(returnUrl);
                    var query = HttpUtility.ParseQueryString(callbackUrl.Query);
                    // HttpUtility.ParseQueryString returns a collection with case-insensitive
                    // keys, so "role" finds the "Role=" entry that the Contains check above
                    // requires.
                    role = query.Get("role");
                }
                catch (Exception)
                {
                    role = null;
                }
            }

            var loginParameters = GetSsoHandlerUrl(appId, tzOffset, timezoneName, appPath, saasLoginId, returnUrl, ssoAuthInfo, idpInitiatedLogin, role, isSessionRenewal);
            var url = SsoAuthenticationConfiguration.SsoLoginHandler;
            return UrlResolver.ResolveServerUrl(ContextConverter.Convert(HttpContext.Current).Request, url) + "?" + loginParameters;
        }

        /// <summary>
        /// RedirectToProviderPage
        /// </summary>
        public static void RedirectToProviderPage(string appId, int tzOffset, string timezoneName, string appPath, string saasLoginId, string returnUrl, SsoLogin ssoAuthInfo, HttpContext context, ISessionContext sessionContext)
        {
            // This overload always passes idpInitiatedLogin false and isSessionRenewal false, and
            // tolerates a null sessionContext, which gives a null role.
            returnUrl = HttpUtility.UrlDecode(returnUrl);

            var loginParameters = GetSsoHandlerUrl(appId, tzOffset, timezoneName, appPath, saasLoginId, returnUrl, ssoAuthInfo, false, sessionContext?.CurrentRole(), false);
            var url = SsoAuthenticationConfiguration.SsoLoginHandler;
            // The handler URL is used as configured, without server resolution.
            // Response.Redirect(string) also ends the current response.
            context.Response.Redirect(url + "?" + loginParameters);
        }

        /// <summary>
        /// RedirectToProviderPageWithDiagnostics
        /// </summary>
        public static void RedirectToProviderPageWithDiagnostics(string ssoProviderName, string appId, int tzOffset, string timezoneName, string returnUrl, HttpContext context)
        {
            returnUrl = HttpUtility.UrlDecode(returnUrl);

            // Forces debug mode so the handler runs with diagnostics; the SsoLogin built below
            // carries only the provider name.
            const bool isDebugMode = true;
            var transformationContext = ContextConverter.Convert(HttpContext.Current);
            // Prefers an application path already stored in the request items and falls back to
            // the resolved application root "~/".
            var appPath = (string) context.Items[ContextConst.ApplicationPath] ??
                          UrlResolver.ResolveUrl(transformationContext.Request, "~/");
            var loginParameters = GetSsoHandlerUrl(appId, tzOffset, timezoneName, appPath, null, returnUrl, new SsoLogin(null, ssoProviderName), false, null, false, isDebugMode);
            var url = SsoAuthenticationConfiguration.SsoLoginHandler;
            // Passing false as endResponse lets the rest of the request keep running after the
            // redirect header is set.
            context.Response.Redirect(url + "?" + loginParameters, false);
        }

        /// <summary>
        /// GetSsoHandlerUrl
        /// </summary>
        private static string GetSsoHandlerUrl(string appId, int tzOffset, string timezoneName, string appPath, string saasLoginId, string returnUrl, SsoLogin ssoAuthInfo,
            bool idpInitiatedLogin, string currentRole, bool isSessionRenewal, bool isDebugMode = false)
        {
            var loginParameters = new SsoLoginParameters(appId, tzOffset, timezoneName, appPath, saasLoginId, ssoAuthInfo, returnUrl, idpInitiatedLogin, currentRole, isSessionRenewal, isDebugMode).ToQueryString();
            return loginParameters;
        }

        /// <summary>
        /// ExternalLogout
        /// </summary>
        public static string ExternalLogout(string ssoLoginId, string providerName, string ssoSessionIndex, string appId)
        {
            // Provider type None means no external logout is needed, and the method then returns
            // string.Empty instead of a URL.
            var provider = ProviderRecord.GetProviderRecord(providerName, new ConfigServiceProviderSource(appId), errorIfNoProvider: true);
            if (provider.ProviderType != ExternalAuthenticationType.None)
            {
                var authenticationProvider = SsoAuthenticationProviderFactory.GetProvider(provider.ProviderType, appId);
                try
                {
                    var context = ContextConverter.Convert(HttpContext.Current);
                    return authenticationProvider.GetLogoutUrl(ssoLoginId, providerName, provider, ssoSessionIndex, appId, context);
                }
                catch (Exception ex)
                {
                    // Logs the provider type and login ID, then uses a bare throw, which keeps the
                    // original exception and its stack trace.
                    SsoErrorLog.ErrorFormat(appId, ex, "ProviderType: {0}, SsoLoginId: {1}", provider.ProviderType, ssoLoginId);
                    throw;
                }
            }

            // return empty string if need no Url for redirection to external logout
            return string.Empty;
        }

        /// <summary>
        /// CompareStringsAsUri
        /// </summary>
        public static bool CompareStringsAsUri(string uid1, string uid2)
        {
            // Subdomain matching is off in this overload.
            return CompareStringsAsUri(uid1, uid2, false);
        }

        /// <summary>
        /// CompareStringsAsUri
        /// </summary>
        public static bool CompareStringsAsUri(string uid1, string uid2, bool allowSubDomains)
        {
            // An exact case-insensitive match returns early, before any URI parsing, so even
            // unparseable strings match themselves. Two nulls also count as equal.
            if (EqualCI(uid1, uid2))
            {
                return true;
            }
            // convert strings to Uri
            try
            {
                bool uid1ProtocolSet;
                // Strings without "://" are parsed as http, and the out flag records that no
                // scheme was given.
                Uri uri1 = GetUri(uid1, out uid1ProtocolSet);
                bool uid2ProtocolSet;
                Uri uri2 = GetUri(uid2, out uid2ProtocolSet);
                // compare hosts and pathes
                bool result = EqualCI(uri1.DnsSafeHost,uri2.DnsSafeHost) && EqualCI(uri1.PathAndQuery, uri2.PathAndQuery);
                result = uid1ProtocolSet == uid2ProtocolSet ? (result && EqualCI(uri1.Scheme, uri2.Scheme)) : result;
                if (allowSubDomains && !result)
                {
                    Uri parent = uri1;
                    Uri child = uri2;
                    if (uid2.Length > uid1.Length)
                    {
                        parent = uri2;
                        child = uri1;
                    }
                    bool hostsRelated = EqualCI(uri1.DnsSafeHost, uri2.DnsSafeHost)
                        || uri1.DnsSafeHost.EndsWith("." + uri2.DnsSafeHost, StringComparison.OrdinalIgnoreCase)
                        || uri2.DnsSafeHost.EndsWith("." + uri1.DnsSafeHost, StringComparison.OrdinalIgnoreCase);
                    return hostsRelated && parent.AbsolutePath.ToLowerInvariant().StartsWith(child.AbsolutePath.ToLowerInvariant());
                }
                return result;
            }
            catch (UriFormatException)
            {
                // Any string that the Uri constructor rejects makes the comparison false, unless
                // it already matched exactly above.
                return false;
            }
        }

        /// <summary>
        /// GetUri
        /// </summary>
        private static Uri GetUri(string uid, out bool protocolSet)
        {
            protocolSet = false;
            // The "://" test looks anywhere in the string, not only at the start.
            if (!uid.Contains(@"://"))
            {
                return new Uri(@"http://" + uid);
            }
            protocolSet = true;
            return new Uri(uid);
        }

        /// <summary>
        /// EqualCI
        /// </summary>
        private static bool EqualCI(string s1, string s2)
        {
            // Uses invariant-culture, case-insensitive comparison; string.Compare treats null as
            // less than any string and as equal to null.
            return (string.Compare(s1, s2, StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        /// <summary>
        /// GetLoginId
        /// </summary>
        private static string GetLoginId(string email, IConnection connection, ISessionContext session, string identityTableRef)
        {
            var loginId = email.Substring(0, email.IndexOf("@", StringComparison.Ordinal)); ;
            // Tries the short name first, then the full email address. If both are already taken,
            // the method throws instead of returning a name.
            var loginExists = LoginExists(connection, session, loginId, identityTableRef);
            if (loginExists)
            {
                loginId = email;
                loginExists = LoginExists(connection, session, loginId, identityTableRef);
            }

            if (loginExists)
            {
                throw new InvalidOperationException(string.Format("Login {0} exists.", email));
            }

            return loginId;
        }
    }
}

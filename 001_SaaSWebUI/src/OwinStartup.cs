/*
 * Wires OWIN authentication into the web application when the identity server is enabled, and
 * publishes per-request session facts into the HTTP context items. RegisterMiddleware checks
 * configuration, then RegisterMiddlewareInternal hands one options object to
 * HeatOwinAuthBuilder.Register, which carries callbacks defined here for the client secret, token
 * cache, session store, bearer signing certificate and context population. The session resolvers
 * for application id, token, role, user, validity and context first read the authenticated claims
 * identity and then fall back to the sid cookie, either parsed with SessionKey or validated
 * through ManagementInstance, mostly swallowing validation errors. GetAccessToken and
 * EnsureAccessTokenSync let synchronous callers fetch an access token through the
 * AccessTokenClient configured by Register.
 */
using DataLayer;
using DataLayer.DataServices;
using HEAT.ServiceHelpers.Security;
using HEAT.ServiceHelpers.SessionService.bll;
using HEAT.ServiceHelpers.Sso;
using Uno.Authentication.CentralConfigSession;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Helpers;
using Owin;
using HEAT.ServiceHelpers.Authentication.Mapping;
using Uno.Authentication;
using Uno.Authentication.Middleware;
using HEAT.Owin;
using HEAT.Owin.Logging;
using HEAT.ServiceHelpers;
using Microsoft.Owin.Logging;
using Uno.Authentication.Middleware.Authentication;
using Uno.Authentication.Middleware.Challenge;
using Uno.Authentication.Middleware.Exceptions;
using Uno.Authentication.Middleware.OidcParameters;
using Uno.Authentication.Middleware.SecureUrl;
using Heat.Owin;
using Heat.Owin.SessionMapping;
using System.Configuration;
using System.Net;
using SaaS.WebUI.Services;
using CacheClient;
using SaaS.WebUI.Context;
using Uno.Authentication.Middleware.CustomHttpStatusCode;
using Uno.Authentication.Middleware.TimeZone;
using Uno.Authentication.Middleware.Cookies;
using Uno.Authentication.Middleware.RoleSelection;
using CentralConfig.Contract;
using CentralConfig.Contract.Model;
using System.Net.Http;
using Uno.Authentication.Token;
using System.Web;
using HEAT.SsoService.bll;
using System.Security.Claims;
using SaaS.WebUI.Management;
using System.Security.Cryptography.X509Certificates;
using HEAT.ServiceHelpers.SessionService.dal;
using Microsoft.AspNetCore.Http;
using HttpContext = System.Web.HttpContext;
using Uno.Authentication.TransparentLogin;

namespace SaaS.WebUI
{
    public static partial class OwinStartup
    {
        /// <summary>
        /// Public startup entry; when the identity server is not enabled, nothing is added to the
        /// OWIN pipeline.
        /// </summary>
        public static void RegisterMiddleware(IAppBuilder app)
        {
            if (OwinStartupHelper.IsIdentityServerEnabled())
            {
                RegisterMiddlewareInternal(app);
            }
        }

        private static void RegisterMiddlewareInternal(IAppBuilder app)
        {
            // Set before Register so the middleware added below can find the HEAT logger factory
            // on the app builder.
            app.SetLoggerFactory(new HeatOwinLoggerFactory());

            // The authority URL is resolved from each request rather than fixed at startup.
            Func<IOwinRequest, string> identityServerUrl = OwinStartupHelper.GetIdentityServerUrl;
            // The List constructor copies the configured exclusions, so the two additions below do
            // not change the configuration's own collection.
            List<string> pathPatternExclusions = new List<string>(Global.ConfigEditor.SecurityControllerConfiguration.AuthorizeExclusions);
            pathPatternExclusions.Add("CacheControl.asmx");
            // the following .asmx is allowed to access anonymously, because it is used for
            // logout in the renewal popup. It cannot logout when the session is invalid,
            // so the provider-specific logout (sso logout url redirection) will fail.
            pathPatternExclusions.Add("Services/Session.asmx/LogoutWithProvider");

            // A missing or unparsable setting leaves the flag false, because TryParse sets its out
            // value to false on failure; the token-cache flow is therefore the default.
            _ = bool.TryParse(ConfigurationManager.AppSettings["UseIdentityImplicitFlow"], out bool useIdentityImplicitFlow);
            // Unlike the implicit-flow flag, error recovery defaults to true: a missing value or
            // "yes" gives true, while "False" gives false.
            if (!bool.TryParse(ConfigurationManager.AppSettings["UseAuthErrorRecover"], out bool useAuthErrorRecover))
            {
                useAuthErrorRecover = true;
            }
            HeatOwinAuthBuilder.Register(app, new HeatOwinOptions
            {
                AuthorityUrlFactory = identityServerUrl,
                Client = new InitClientOptions
                {
                    ClientSecret = c => OwinStartupHelper.GetIdentityAuthConfig(c.Request)?.Secret,
                    AttemptErrorRecover = useAuthErrorRecover
                },

                AccessToken = useIdentityImplicitFlow
                ? new InitAccessTokenRetrieveOptions() { AutoExchangeAuthCode = false }
                : new InitAccessTokenRetrieveOptions
                {
                    TokenCache = GetTokenCache()
                },

                SsoBrowserAuth = !OwinStartupHelper.IsOidcBrowserAuthEnabledInConfig()
                        ? null
                        : new InitSsoBrowserAuthOptions(),

                TimezoneDetection = !OwinStartupHelper.IsOidcBrowserAuthEnabledInConfig()
                        ? null
                        : new InitTimezoneDetectionOptions { JstzSourceUrl = "lib/jstz.min.js" },

                Cookies = new InitCookieSessionOptions
                {
                    SessionStore = (app1, o) => new CentralConfigSessionStore(app1, new CentralConfigSessionStoreOptions { ConnectionRegistry = new OdbConnectionRegistry() }),
                    OnIdentityCreated = OnIdentityCreated
                },

                RegisterForOidcFlow = app1 =>
                {
                    // SendCookieListMiddleware is given the same "_SEND_COOKIES_" key for which
                    // PopulateHttpContextItems creates an empty HttpCookie list.
                    PopulateHttpContextItems(app1);

                    // custom middleware to deal with HttpCookie objects created in the HttpContext items
                    app1.Use<SendCookieListMiddleware>(new SendCookieListOptions("_SEND_COOKIES_", ContextConst.CultureCookie, ContextConst.UserSettingsCookie));
                },

                SecurityController = new InitSecurityControllerOptions
                {
                    SecureUrlOptions = new SecureUrlDetectionOptions
                    {
                        Secure = new UrlMatchingOptions
                        {
                            UrlPath = new[] { "/" },
                            PathPrefixes = new[] { "/Account/Login", "/Account/SelectRole" },
                            PathPatterns = new[] { ".aspx", ".asmx", ".ashx" }
                        },
                        Allow = new UrlMatchingOptions { PathPatterns = pathPatternExclusions.ToArray() }
                    },

                    CustomHttpStatusCodeOptions = new UrlMatchingOptions
                    {
                        PathPatterns = new[] { "WorkspaceLoader.aspx" }
                    }
                },

                RoleSelection = new RoleSelectionOptions
                {
                    RoleSelectionUrlRelative = "/Account/SelectRole",
                    RoleSecuredUrls = new RoleSecureUrlDetectionOptions
                    {
                        Secure = new UrlMatchingOptions { PathPatterns = new[] { ".aspx", ".asmx", ".ashx" } },
                        Allow = new UrlMatchingOptions { PathPatterns = new[] { "WorkspaceLoader.aspx" } }
                    }
                },

                BearerAuth = new InitBearerSessionOptions
                {
                    SignatureVerificationCertificateFactory = c => GetLocalJwtValidation(c.Context),
                },

                RegisterForOAuthFlow = PopulateHttpContextItems
            });

            // Anti-forgery tokens use the "sub" claim as the unique user identifier instead of the
            // default claim types.
            System.Web.Helpers.AntiForgeryConfig.UniqueClaimTypeIdentifier = "sub";
        }

        /// <summary>
        /// Supplies the certificate for bearer JWT signature checks: the tenant found by the
        /// request's Host value comes first, then the JwtSignatureVerificationCert app setting, and
        /// null when neither is set.
        /// </summary>
        private static X509Certificate2 GetLocalJwtValidation(IOwinContext context)
        {
            var tenantConfig = ManagementInstance.GetApplicationConfigurationById(ManagementInstance.GetIdByHostName(context.Request.Host.ToString()));

            //Prioritize application configs and use web.config as backup
            if (tenantConfig != null && tenantConfig.UnoLandscape != null && !String.IsNullOrEmpty(tenantConfig.UnoLandscape.JWTSignatureVerificationCertificate))
            {
                // The value is Base64-decoded into raw certificate bytes; an invalid Base64 string
                // throws FormatException here.
                return new X509Certificate2(Convert.FromBase64String(tenantConfig.UnoLandscape.JWTSignatureVerificationCertificate));
            }

            string config = System.Configuration.ConfigurationManager.AppSettings["JwtSignatureVerificationCert"];
            if (!string.IsNullOrEmpty(config))
            {
                return new X509Certificate2(Convert.FromBase64String(config));
            }
            return null;
        }

        /// <summary>
        /// Registers a factory for each context item key, each taking the OWIN context; the
        /// timezone items fall back to "Etc/UTC" and 0 when their claims are absent.
        /// </summary>
        private static void PopulateHttpContextItems(IAppBuilder app1)
        {
            app1.PopulateHttpContext(

                /* Content related to tenant/ context / landscape */
                new HeatEnvironmentKeyValue(ContextConst.ApplicationId, c => GetApplicationId(c)),
                new HeatEnvironmentKeyValue(ContextConst.ApplicationPath, c => c.Request.PathBase.ToString()),
                new HeatEnvironmentKeyValue(ContextConst.SessionContext, c => CreateSessionContext(c)),
                new HeatEnvironmentKeyValue(ContextConst.SessionToken, c => GetSessionToken(c)),
                new HeatEnvironmentKeyValue(ContextConst.SessionValid, c => GetSessionValid(c)),
                new HeatEnvironmentKeyValue(ContextConst.SessionRole, c => GetSessionRole(c)),
                new HeatEnvironmentKeyValue("_SEND_COOKIES_", c => new List<System.Web.HttpCookie>()),
                new HeatEnvironmentKeyValue(ContextConst.IsMetaReadOnly, c => GetMetaReadOnlyFlag(c)),
                new HeatEnvironmentKeyValue(ContextConst.MetaReadOnlyExclusionList, c => GetMetaReadOnlyExclusionList(c)),
                new HeatEnvironmentKeyValue(ContextConst.SessionUser, c => GetSessionUser(c)),
                new HeatEnvironmentKeyValue(ContextConst.SessionTimezoneName, c => GetOptionalClaim(c, "HeatTimezoneName", "Etc/UTC")),
                new HeatEnvironmentKeyValue(ContextConst.SessionTZOffset, c => GetOptionalIntClaim(c, "HeatTimezoneOffset"))
                );
        }

        /// <summary>
        /// Only a null claim takes the default; a claim that is present but empty is returned
        /// as-is. Example: no HeatTimezoneName claim gives "Etc/UTC".
        /// </summary>
        private static string GetOptionalClaim(IOwinContext ctx, string claimName, string defaultValue)
        {
            var value = GetIdentityClaim(ctx, claimName);
            return value ?? defaultValue;
        }

        /// <summary>
        /// An absent or unparsable claim gives 0, since TryParse writes 0 on failure. Example:
        /// "-60" gives -60, and "abc" gives 0.
        /// </summary>
        private static int GetOptionalIntClaim(IOwinContext ctx, string claimName)
        {
            var value = GetIdentityClaim(ctx, claimName);
            int intValue = 0;
            if (value != null)
                int.TryParse(value, out intValue);
            return intValue;
        }

        /// <summary>
        /// Takes the tenant_id claim first, otherwise the TenantID parsed from the sid cookie;
        /// returns null when neither exists. Parse errors are not caught here.
        /// </summary>
        private static string GetApplicationId(IOwinContext c)
        {
            string tenantId = GetIdentityClaim(c, "tenant_id");
            if (tenantId == null)
            {
                var sid = GetHttpContextCoreFromHttpContextBase(c.AsHttpContext()).GetSidCookie();
                if (sid != null)
                    tenantId = SessionKey.Parse(sid.Value).TenantID;
            }

            return tenantId;
        }

        /// <summary>
        /// An authenticated identity counts as valid without looking at the sid cookie; otherwise
        /// the sid is validated, and any exception during validation yields false.
        /// </summary>
        private static bool GetSessionValid(IOwinContext c)
        {
            var identity = GetAuthenticatedIdentity(c);
            if (identity != null)
                return true;

            var sid = GetHttpContextCoreFromHttpContextBase(c.AsHttpContext()).GetSidCookie();
            if (sid != null)
            {
                try
                {
                    return ManagementInstance.ValidateSession(sid.Value) != null;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the loginId claim, otherwise the LoginId of the validated sid session; a throwing
        /// validation, or a null result that makes the member access throw, is caught and leaves
        /// null.
        /// </summary>
        private static string GetSessionUser(IOwinContext c)
        {
            var userName = GetIdentityClaim(c, "loginId");
            if (userName == null)
            {
                var sid = GetHttpContextCoreFromHttpContextBase(c.AsHttpContext()).GetSidCookie();
                if (sid != null)
                {
                    try
                    {
                        userName = ManagementInstance.ValidateSession(sid.Value).LoginId;
                    }
                    catch { }
                }
            }

            return userName;
        }

        /// <summary>
        /// Any failure, including a tenant with no configuration (null dereference), is caught and
        /// reported as not read-only.
        /// </summary>
        private static bool GetMetaReadOnlyFlag(IOwinContext c)
        {
            try
            {
                var tenantId = GetApplicationId(c);
                if (tenantId != null)
                    return ManagementInstance.GetApplicationConfigurationById(tenantId).IsMetaReadOnly;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns a new empty list on failure or when no tenant id is found, so callers never
        /// receive null from the fallback path.
        /// </summary>
        private static List<string> GetMetaReadOnlyExclusionList(IOwinContext c)
        {
            try
            {
                var tenantId = GetApplicationId(c);
                if (tenantId != null)
                    return ManagementInstance.GetApplicationConfigurationById(tenantId).MetaReadOnlyExclusionList;
            }
            catch { }

            return new List<string>();
        }

        /// <summary>
        /// throwError decides how a null identity is handled: true throws ArgumentNullException,
        /// false returns null. The same flag is passed on to the claim lookup.
        /// </summary>
        private static string GetTenantIdClaim(ClaimsIdentity identity, bool throwError = false)
        {
            if (identity == null)
            {
                if (throwError)
                    throw new ArgumentNullException(nameof(identity));

                return null;
            }

            return Utils.GetClaimValue(identity, "tenant_id", throwError);
        }

        /// <summary>
        /// Builds the session context from one of three sources, in order: the authenticated
        /// principal together with language items, then the validated sid session, and otherwise an
        /// empty-string context.
        /// </summary>
        private static ISessionContext CreateSessionContext(IOwinContext c)
        {
            var identity = GetAuthenticatedIdentity(c);

            // this is only filled in during login from custom code, just a temoporary measure.
            var context = c.AsHttpContext();
            // "as string" turns both a missing item and a non-string item into null.
            var sessionLanguageId = context.Items[ContextConst.SessionLanguageId] as string;
            var sessionLanguagePack = context.Items[ContextConst.SessionLanguagePack] as string;

            if (identity != null)
            {
                return new Uno.Authentication.CentralConfigSession.SessionContext(c.Authentication.User, sessionLanguageId, sessionLanguagePack);
            }

            var sid = GetHttpContextCoreFromHttpContextBase(context).GetSidCookie();
            if (sid != null)
            {
                try
                {
                    // The language values are not passed on this sid path; a validation failure
                    // falls through to the empty context.
                    return new SessionContext(ManagementInstance.ValidateSession(sid.Value), null, null, context.ApplicationInstance.Context.Convert());
                }
                catch
                {
                }
            }

            return new Uno.Authentication.CentralConfigSession.SessionContext(string.Empty);
        }

        /// <summary>
        /// Prefers the HeatSessionId claim, otherwise uses the SessionID parsed from the sid
        /// cookie; returns null if neither exists.
        /// </summary>
        private static string GetSessionToken(IOwinContext c)
        {
            string heatSessionId = GetIdentityClaim(c, "HeatSessionId");
            if (heatSessionId == null)
            {
                var sid = GetHttpContextCoreFromHttpContextBase(c.AsHttpContext()).GetSidCookie();
                if (sid != null)
                    heatSessionId = SessionKey.Parse(sid.Value).SessionID;
            }

            return heatSessionId;
        }

        /// <summary>
        /// Uses the role claim, otherwise the role recorded in the validated sid session;
        /// validation failures are swallowed and leave null.
        /// </summary>
        private static string GetSessionRole(IOwinContext c)
        {
            string heatSessionRole = GetIdentityClaim(c, "role");
            if (heatSessionRole == null)
            {
                var sid = GetHttpContextCoreFromHttpContextBase(c.AsHttpContext()).GetSidCookie();
                if (sid != null)
                {
                    SessionKey key = SessionKey.Parse(sid.Value);
                    try
                    {
                        heatSessionRole = ManagementInstance.ValidateSession(sid.Value).KeyInfo.Role;
                    }
                    catch { }
                }
            }

            return heatSessionRole;
        }

        /// <summary>
        /// The single lookup of the authenticated identity that every claim and session resolver in
        /// this class goes through.
        /// </summary>
        private static ClaimsIdentity GetAuthenticatedIdentity(IOwinContext c)
        {
            return Utils.GetAuthenticatedIdentity(c, false);
        }

        /// <summary>
        /// Returns null when there is no identity or no such claim; when several claims share the
        /// type, the first one wins.
        /// </summary>
        private static string GetIdentityClaim(IOwinContext context, string claimType)
        {
            var identity = GetAuthenticatedIdentity(context);

            return identity?.FindFirst(claimType)?.Value;
        }

        /// <summary>
        /// Passes throwError true, so a null identity or a missing tenant_id claim throws before
        /// AuthenticateAPI is called; the created session context is also returned through the out
        /// parameter.
        /// </summary>
        private static Connection GetDatabaseConnection(ClaimsIdentity identity, out ISessionContext heatSessionContext)
        {
            var result = ManagementInstance.AuthenticateAPI(GetTenantIdClaim(identity, throwError: true), true);

            // Reads HttpContext.Current, so this must run on a thread that has a current request.
            heatSessionContext = new SessionContext(result, HttpContext.Current.Convert());

            return new Connection(heatSessionContext);
        }

        /// <summary>
        /// When redirectOnError is true, a token refresh failure clears the auth cookies, sets 401
        /// and returns null; otherwise the AccessTokenRefreshException propagates to the caller.
        /// </summary>
        public static string GetAccessToken(HttpContext httpContext, bool redirectOnError = false)
        {
            var owinContext = httpContext.GetOwinContext();
            string token = null;
            try
            {
                token = EnsureAccessTokenSync(owinContext);
            }
            catch (AccessTokenRefreshException)
            {
                if (redirectOnError)
                {
                    // Signing out first ensures the 401 challenge starts a fresh login instead of
                    // reusing the failed session cookie.
                    ClearCookies(owinContext);

                    // the custom login redirect middleware will challenge the user if this is set to 401
                    owinContext.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                }
                else
                    throw;
            }


            return token;
        }

        public static string EnsureAccessTokenSync(IOwinContext context)
        {
            try
            {
                // Running the async call through Task.Run keeps its continuations off the
                // request's synchronization context while this thread blocks on Wait.
                var task = Task.Run<string>(() => HeatOwinAuthBuilder.AuthConfig.AccessTokenClient.GetAccessToken(context));
                task.Wait();
                return task.Result;
            }
            catch (AggregateException ex)
            {
                // Unwraps the AggregateException so callers see the original exception type;
                // GetAccessToken relies on this to catch AccessTokenRefreshException.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Depends on AuthConfig having been set by HeatOwinAuthBuilder.Register; it signs out the
        /// top-level auth type configured there.
        /// </summary>
        public static void ClearCookies(IOwinContext context)
        {
            context.Authentication.SignOut(HeatOwinAuthBuilder.AuthConfig.Options.Client.TopLevelAuth);
        }
        
        /// <summary>
        /// Uses the shared HeatTokenCache.Instance unless IdentityRedisCache is non-empty, in which
        /// case a Redis-backed cache is used instead.
        /// </summary>
        private static ITokenCache GetTokenCache()
        {
            ITokenCache cache = HeatTokenCache.Instance;

            var redisConfig = System.Configuration.ConfigurationManager.AppSettings["IdentityRedisCache"];
            if (!string.IsNullOrEmpty(redisConfig))
            {
                // The fields are positional and separated by ';'. Each field is read only if all
                // earlier ones are present, and missing or invalid fields stay 0 or false.
                // Example: "host:6379;2;1;true;5" gives database 2, allowAdmin 1, encrypt true and
                // startupCheck 5.
                var parts = redisConfig.Split(';');

                var redisAddress = parts[0];

                int database = 0;
                int allowAdmin = 0;
                bool encrypt = false;
                int startupCheck = 0;
                if (parts.Length > 1)
                {
                    int.TryParse(parts[1], out database);

                    if (parts.Length > 2)
                    {
                        int.TryParse(parts[2], out allowAdmin);

                        if (parts.Length > 3)
                        {
                            bool.TryParse(parts[3], out encrypt);

                            if (parts.Length > 4)
                            {
                                int.TryParse(parts[4], out startupCheck);
                            }
                        }
                    }
                }

                // The Redis cache is built with a publisher and subscriber sync strategy and then
                // wrapped as the token cache.
                cache = new HeatTokenCache((HEAT.Cache.Contract.ICache)new HEAT.Cache.Redis.RedisCache(
                    publisher: new HEAT.Cache.SyncStrategy.RedisPublisher(),
                    subscriber: new HEAT.Cache.SyncStrategy.RedisSubscriber()));
            }

            return cache;
        }

        /// <summary>
        /// Returns HttpContext.Current converted to an ASP.NET Core HttpContext, which is the type
        /// the sid cookie lookups are called on.
        /// </summary>
        private static Microsoft.AspNetCore.Http.HttpContext GetHttpContextCoreFromHttpContextBase(HttpContextBase contextBase)
        {
            return HttpContext.Current.Convert();
        }

    }
}

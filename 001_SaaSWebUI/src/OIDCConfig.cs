/*
 * Adds an IdentityServer3 OpenID Connect endpoint to the OWIN pipeline when the
 * EnableOpenIDConnectAuthentication app setting is true. Configuration checks that flag and, if it
 * is set, points the static Serilog logger at the OIDC sink. It then maps the endpoint under
 * OIDC_RootPath with custom stores and services, and binds the related OIDC services in the shared
 * Ninject kernel. IsOpenIDConnectUrl uses the same flag and root path so request handling can tell
 * whether a URL belongs to that endpoint.
 */
using System;
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.Services;
using IdentityServer3.Core.Services.Default;
using SaaS.WebUI.IdentityServer;
using Ninject;
using static SaaS.WebUI.IdentityServer.OIDCLogSinkExtensions;
using System.Configuration;
using Serilog;
using Serilog.Events;
using System.Web;
using ServiceManager.Logging;
using AppServer.Common;

using Owin;
using Microsoft.Owin;
using IdentityServer3.Core;
using IdentityServer3.Core.Configuration.Hosting;
using IdentityServer3.Core.Models;

namespace SaaS.WebUI
{
    public static class OIDCConfig
    {
        static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// The endpoint is mapped with the value held at startup, but IsOpenIDConnectUrl reads it
        /// on every call, so changing it later affects only the URL checks.
        /// </summary>
        public static string OIDC_RootPath = "OIDC";

        /// <summary>
        /// Call once during OWIN startup; when the flag is off, nothing is mapped or bound.
        /// </summary>
        public static void Configuration(IAppBuilder app)
        {
            if (IsOpenIDConnectEnabled())
            {
               ConfigurationInternal(app);
            }
        }

        private static void ConfigurationInternal(IAppBuilder app)
        {
            try
            {
                // Replaces the process-wide static Serilog logger at Debug level, sending
                // everything above Verbose to the OIDC sink.
                Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.OIDCLog()
                .CreateLogger();

                // OWIN runs this lambda immediately to build the branch. Requests whose path
                // starts with /OIDC are then handled by IdentityServer, which sees the path with
                // that prefix moved into PathBase.
                app.Map("/" + OIDC_RootPath, idsrvApp =>
                {
                    var factory = new IdentityServerServiceFactory();

                    factory.ScopeStore = new Registration<IScopeStore, OIDCScopeStore>();
                    factory.ClientStore = new Registration<IClientStore, OIDCClientStore>();
                    factory.AuthorizationCodeStore = new Registration<IAuthorizationCodeStore, OIDCAuthorizationCodeStore>();
                    factory.TokenHandleStore = new Registration<ITokenHandleStore, OIDCTokenHandleStore>();
                    factory.RefreshTokenStore = new Registration<IRefreshTokenStore, OIDCRefreshTokenStore>();
                    factory.UserService = new Registration<IUserService, OIDCUserService>();
                    factory.ViewService = new Registration<IViewService, OIDCViewService>();
                    factory.ConsentStore = new Registration<IConsentStore, OIDCConsentStore>();
                    factory.TokenService = new Registration<ITokenService, OIDCTokenService>();
                    factory.SigningKeyService = new Registration<ISigningKeyService, OIDCSigningKeyService>();
                    // Unlike the type registrations above, this passes a ready instance, so a
                    // single policy object serves every request.
                    factory.CorsPolicyService = new Registration<ICorsPolicyService>(new DefaultCorsPolicyService { AllowAll = true });

                    // With RequireSsl set, IdentityServer refuses requests that do not arrive over
                    // HTTPS.
                    var options = new IdentityServerOptions
                    {
                        SiteName = GetSiteName(),

                        Factory = factory,

                        AuthenticationOptions = new AuthenticationOptions(),
                        RequireSsl = true
                    };

                    idsrvApp.UseIdentityServer(options);
                });

                // The factory registrations live in IdentityServer's own container. These bindings
                // make OIDCViewService, OIDCClientStore and the other OIDC services resolvable
                // from NinjectUtils.Kernel too. They run only after the map is built, so an
                // exception there leaves none of them registered.
                NinjectUtils.Kernel.Bind<IViewServiceEx>().To<OIDCViewService>();

                NinjectUtils.Kernel.Bind<IClientStore>().To<OIDCClientStore>();

                NinjectUtils.Kernel.Bind<IOIDCConfigService>().To<OIDCConfigService>();
            
                NinjectUtils.Kernel.Bind<IOIDCAuthorize>().To<OIDCAuthorize>();

                NinjectUtils.Kernel.Bind<IOIDCAccountService>().To<OIDCAccountService>();

                NinjectUtils.Kernel.Bind<IContextConverterInstance>().To<ContextConverterInstance>();

                NinjectUtils.Kernel.Bind<IOIDCUrlResolver>().To<OIDCUrlResolver>();

                NinjectUtils.Kernel.Bind<IOIDCSecurity>().To<OIDCSecurity>();

                NinjectUtils.Kernel.Bind<IOIDCDefaultTokenService>().To<OIDCDefaultTokenService>();
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a failed OIDC setup does not stop
                // the rest of startup.
                _logger.LogError(SubSystemID.GENERAL, LoggingContext.FromParameters("SystemLog"), ex,
                        String.Format("OIDC Configuration failed with exception: {0}", ex.Message), null);
            }
        }

        public static bool IsOpenIDConnectEnabled()
        {
            // A missing setting gives null, and comparing with == true turns that into false. The
            // match ignores case, so "TRUE" enables the endpoint while "1" or "yes" do not.
            return ConfigurationManager.AppSettings["EnableOpenIDConnectAuthentication"]?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Returns false when the feature is off, when the context, request or URL is null, or when
        /// the path is outside the endpoint.
        /// </summary>
        public static bool IsOpenIDConnectUrl(HttpContext context)
        {
            if (IsOpenIDConnectEnabled())
            {
                String absolutePath = context?.Request?.Url?.AbsolutePath;
                String applicationPath = context?.Request?.ApplicationPath;

                if (absolutePath != null)
                {
                    // Matches an app at the site root, such as /OIDC/connect/token. The trailing
                    // slash stops bare /OIDC or /OIDCX from matching.
                    if (absolutePath.StartsWith("/" + OIDC_RootPath + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    // Matches an app in a virtual directory: with ApplicationPath /app, a path
                    // like /app/OIDC/authorize is accepted. At the root, ApplicationPath is "/"
                    // and this builds "//OIDC/", so only the first check applies there.
                    if (applicationPath != null &&
                        absolutePath.StartsWith(applicationPath + "/" + OIDC_RootPath + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static String GetSiteName()
        {
            // Uses the fixed name only when OIDCSiteName is absent; an empty setting is kept,
            // because ?? replaces only null.
            return ConfigurationManager.AppSettings["OIDCSiteName"] ?? "Quamenia Cloud";
        }
    }
}

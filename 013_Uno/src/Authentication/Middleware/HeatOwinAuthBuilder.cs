using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Owin;

namespace Uno.Authentication.Middleware
{
    /// <summary>
    /// Registers the OpenID Connect, cookie and bearer authentication against the identity server.
    /// </summary>
    public static class HeatOwinAuthBuilder
    {
        public static HeatOwinAuthConfig AuthConfig { get; private set; }

        public static void Register(IAppBuilder app, HeatOwinOptions options)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (options == null) throw new ArgumentNullException(nameof(options));

            AuthConfig = new HeatOwinAuthConfig(options, new AccessTokenClient(options));

            // calls with a bearer token of the identity server (OAuth flow) are signed in by the token alone
            UseWhen(app, IsBearerRequest, oauth =>
            {
                oauth.Use<BearerSessionMiddleware>(options);
                options.RegisterForOAuthFlow?.Invoke(oauth);
            });

            // browser requests (OIDC flow) keep their identity in the session cookie
            UseWhen(app, c => !IsBearerRequest(c), oidc =>
            {
                var cookies = new CookieAuthenticationOptions
                {
                    AuthenticationType = options.Client.TopLevelAuth,
                    Provider = new CookieAuthenticationProvider
                    {
                        OnResponseSignIn = c => options.Cookies?.OnIdentityCreated?.Invoke(c.OwinContext, c.Identity)
                    }
                };
                if (options.Cookies?.SessionStore != null)
                {
                    cookies.SessionStore = options.Cookies.SessionStore(oidc, options.Cookies);
                }
                oidc.UseCookieAuthentication(cookies);
                options.RegisterForOidcFlow?.Invoke(oidc);
            });
        }

        /// <summary>
        /// Runs the branch for the requests that the predicate picks and then goes on with the rest of the application's
        /// pipeline (such as the sign-in server mapped after it), as every other request does.
        /// </summary>
        private static void UseWhen(IAppBuilder app, Func<IOwinContext, bool> predicate, Action<IAppBuilder> configuration)
        {
            const string NextKey = "heat.owin.UseWhen.next";
            var branch = app.New();
            configuration(branch);
            branch.Run(c => ((Func<Task>)c.Environment[NextKey])());
            var branchApp = (Func<IDictionary<string, object>, Task>)branch.Build(typeof(Func<IDictionary<string, object>, Task>));
            app.Use((context, next) =>
            {
                if (!predicate(context))
                    return next();
                context.Environment[NextKey] = next;
                return branchApp(context.Environment);
            });
        }

        internal static bool IsBearerRequest(IOwinContext context)
        {
            string authorization = context.Request.Headers["Authorization"];
            return authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
        }
    }
}

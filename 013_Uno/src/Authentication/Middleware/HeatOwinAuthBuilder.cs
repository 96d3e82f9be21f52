using System;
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
            throw new NotImplementedException();
        }
    }
}

// Stands in for IdentityServer3 (no NuGet package here): Owin.UseIdentityServerExtension (app.UseIdentityServer).
using IdentityServer3.Core.Configuration;

namespace Owin
{
	public static class UseIdentityServerExtension
	{
		public static IAppBuilder UseIdentityServer(this IAppBuilder app, IdentityServerOptions options)
		{
			if (options == null)
			{
				throw new System.ArgumentNullException("options");
			}

			app.Run(context =>
			{
				context.Response.StatusCode = 501;
				context.Response.ContentType = "text/plain";
				return context.Response.WriteAsync("The OpenID Connect server (IdentityServer3) is not available in this build.");
			});
			return app;
		}
	}
}

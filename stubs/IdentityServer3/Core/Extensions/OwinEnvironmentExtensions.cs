// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Extensions.OwinEnvironmentExtensions.
using System.Collections.Generic;
using Microsoft.Owin;
using IdentityServer3.Core.Models;

namespace IdentityServer3.Core.Extensions
{
	public static class OwinEnvironmentExtensions
	{
		public static string GetIdentityServerHost(this IDictionary<string, object> env)
		{
			object value;
			if (env.TryGetValue(Constants.IdentityServerHostKey, out value) && value != null)
			{
				return value.ToString();
			}

			var context = new OwinContext(env);
			var request = context.Request;
			return request.Scheme + "://" + request.Host.Value;
		}

		public static string GetIdentityServerBaseUrl(this IDictionary<string, object> env)
		{
			object value;
			if (env.TryGetValue(Constants.IdentityServerBaseUrlKey, out value) && value != null)
			{
				return value.ToString();
			}

			var context = new OwinContext(env);
			var basePath = context.Request.PathBase.Value ?? string.Empty;
			return GetIdentityServerHost(env).TrimEnd('/') + basePath.TrimEnd('/') + "/";
		}

		public static SignInMessage GetSignInMessage(this IDictionary<string, object> env)
		{
			object value;
			return env.TryGetValue(Constants.SignInMessageKey, out value) ? value as SignInMessage : null;
		}
	}
}

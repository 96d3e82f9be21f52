/*
 * Reads identity server and browser sign-in switches and client credentials from application
 * settings, and works out the identity server address, preferring a configured URL over one built
 * from the current request.
 */
using System;
using System.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Owin;

namespace HEAT.ServiceHelpers.Security
{
	public static class OwinStartupHelper
	{
		public static bool IsIdentityServerEnabled()
		{
			return GetBooleanSetting("IdentityServerEnabled");
		}

		public static bool IsOidcBrowserAuthEnabledInConfig()
		{
			return GetBooleanSetting("OidcBrowserAuthEnabled");
		}

		public static bool IsIdentityServerBrowserAuthEnabled(HttpContext context)
		{
			return IsIdentityServerEnabled() && IsOidcBrowserAuthEnabledInConfig();
		}

		public static string GetIdentityServerUrl(IOwinRequest request)
		{
			var configured = ConfigurationManager.AppSettings["IdentityServerUrl"];
			if (!string.IsNullOrWhiteSpace(configured))
			{
				// A configured address loses any trailing slashes.
				return configured.TrimEnd('/');
			}

			if (request == null)
			{
				return null;
			}

			// Built from the request's scheme, host and path base, then "/" and the OIDC root
			// path.
			return request.Scheme + "://" + request.Host.Value + request.PathBase.Value + "/" + SaaS.WebUI.OIDCConfig.OIDC_RootPath;
		}

		/// <summary>
		/// The client credentials this application uses at the identity server; null when no secret is configured.
		/// </summary>
		public static IdentityAuthConfig GetIdentityAuthConfig(IOwinRequest request)
		{
			var secret = ConfigurationManager.AppSettings["IdentityClientSecret"];
			if (string.IsNullOrEmpty(secret))
			{
				return null;
			}

			// ClientId is taken as is and may be null even when a secret is set.
			return new IdentityAuthConfig
			{
				ClientId = ConfigurationManager.AppSettings["IdentityClientId"],
				Secret = secret
			};
		}

		/// <summary>
		/// Only "true", in any case, counts; a missing value, "1" or "yes" reads as false.
		/// </summary>
		private static bool GetBooleanSetting(string key)
		{
			return string.Equals(ConfigurationManager.AppSettings[key], "true", StringComparison.OrdinalIgnoreCase);
		}
	}
}

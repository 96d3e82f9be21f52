/*
 * Small URL helpers for web service calls: a loopback host test, making a relative path absolute
 * against the session's server URL, and swapping a tenant placeholder for the session's
 * application ID.
 */
using System;
using System.Net;
using DataLayer;

namespace HEAT.ServiceHelpers.WebService
{
	public static class WebServiceHelper
	{
		private const string TenantPlaceholder = "{tenant}";

		public static bool IsLocalHost(string host)
		{
			if (string.IsNullOrEmpty(host))
			{
				return false;
			}

			if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return IPAddress.TryParse(host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address);
		}

		public static string ResolveStaticExpression(string url, ISessionContext sessionContext)
		{
			if (string.IsNullOrEmpty(url) || Uri.IsWellFormedUriString(url, UriKind.Absolute))
			{
				return url;
			}

			var serverUrl = sessionContext?.ServerURL();
			if (string.IsNullOrEmpty(serverUrl))
			{
				return url;
			}

			return serverUrl.TrimEnd('/') + "/" + url.TrimStart('~').TrimStart('/');
		}

		public static string ProcessTenantHost(string url, ISessionContext sessionContext)
		{
			if (string.IsNullOrEmpty(url) || sessionContext == null)
			{
				return url;
			}

			var index = url.IndexOf(TenantPlaceholder, StringComparison.OrdinalIgnoreCase);
			if (index < 0)
			{
				return url;
			}

			// Only the first occurrence is replaced, and it is matched case-insensitively.
			return url.Substring(0, index) + sessionContext.ApplicationID() + url.Substring(index + TenantPlaceholder.Length);
		}
	}
}

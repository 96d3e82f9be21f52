/*
 * Reads the RequireTenantIdInURL app setting once, on first use; only "true", in any letter case,
 * switches it on.
 */
using System;
using System.Configuration;

namespace SaaS.WebUI
{
	public static class GlobalSettings
	{
		private static readonly Lazy<bool> _requireTenantIdInURL = new Lazy<bool>(() =>
			string.Equals(ConfigurationManager.AppSettings["RequireTenantIdInURL"], "true", StringComparison.OrdinalIgnoreCase));

		public static bool RequireTenantIdInURL => _requireTenantIdInURL.Value;
	}
}

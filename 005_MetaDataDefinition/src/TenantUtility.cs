/*
 * Reads tenant settings through a lookup function that the host assigns to GetActiveTenantById. If
 * that function is unset, or the tenant id is null or empty, GetTenant returns null without
 * calling it.
 */
using System;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security.Password;

namespace MetaDataDefinition
{
	public static class TenantUtility
	{
		public static Func<string, TenantConfig> GetActiveTenantById { get; set; }

		private static TenantConfig GetTenant(string tenantId)
		{
			if (string.IsNullOrEmpty(tenantId) || GetActiveTenantById == null)
				return null;
			return GetActiveTenantById(tenantId);
		}

		/// <summary>
		/// Returns -1 when no tenant is found, such as for an empty id or an unset lookup;
		/// otherwise it returns the tenant's MetaRevision.
		/// </summary>
		public static int GetMetaRevision(string tenantId)
		{
			var tenant = GetTenant(tenantId);
			return tenant == null ? -1 : tenant.MetaRevision;
		}

		public static PasswordHashAlgorithm GetPasswordHashAlgorithm(string tenantId, string applicationId)
		{
			var tenant = GetTenant(tenantId);
			// When no tenant is found, null is passed on to
			// PasswordField.GetPasswordHashAlgorithm.
			return PasswordField.GetPasswordHashAlgorithm(tenant?.PasswordHashAlgorithm);
		}
	}
}

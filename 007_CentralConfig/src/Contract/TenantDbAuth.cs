/*
 * Serializable authentication result: a status, tenant and login ids, session id and key, provider
 * name, connection string, time-zone flag and external logins.
 */
using System;
using DataLayer.Security;

namespace CentralConfig.Contract
{
	[Serializable]
	public class TenantDbAuth
	{
		public AuthenticationStatus AuthenticationStatus { get; set; }

		public string TenantId { get; set; }

		public string LoginId { get; set; }

		public string SessionId { get; set; }

		public string SessionKey { get; set; }

		public string ProviderName { get; set; }

		public string ConnectionString { get; set; }

		public bool UseServerTimeZone { get; set; }

		public ExternalLoginInfo[] SsoLoginList { get; set; }
	}
}

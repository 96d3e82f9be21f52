/*
 * An ISessionContext for the search tests that attaches the tenant database for a session id of
 * its own when it is constructed. Apart from the login and role, its answers are fixed: the tenant
 * name as application, English language packs, UTC with zero offset and localhost. It answers null
 * for staging, expiry, single sign-on and the HTTP context.
 */
using System;
using DataLayer;

namespace SaaS.Tests.Search
{
	/// <summary>
	/// A session of a seeded login on the tenant database that tools/test.sh starts (TENANT_DB_PORT, default 55433), attached
	/// as sign-in attaches it; unlike DataLayer.SeedSession it leaves the provider tests' table alone, so classes run in parallel.
	/// </summary>
	internal sealed class SearchSession : ISessionContext
	{
		private const string Tenant = "search-tests";
		private readonly string _loginId;
		private readonly string _role;
		/// <summary>
		/// A new id per instance, so each session gets its own attachment and session key.
		/// </summary>
		private readonly string _sessionId = Guid.NewGuid().ToString("N");

		public SearchSession(string loginId, string role)
		{
			_loginId = loginId;
			_role = role;
			string port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433";
			// Attaches under the tenant name and this session id, with a pooled connection to the
			// database named tenant on 127.0.0.1.
			ODB.AttachDatabase(Tenant, _sessionId, new ConnectionParams("SqlServerStandIn",
				$"Host=127.0.0.1;Port={port};Database=tenant;Username=postgres;Pooling=true", false, Tenant), false);
		}

		public string LoginID() => _loginId;
		public string ApplicationID() => Tenant;
		public string CurrentRole() => _role;
		public string StagingAreaID() => null;
		public string SessionId() => _sessionId;
		/// <summary>
		/// Joins tenant and session id with #, for example search-tests# followed by the 32 hex
		/// digits of the id.
		/// </summary>
		public string SessionKey() => Tenant + "#" + _sessionId;
		public string SessionExpire() => null;
		public int SessionTZOffset() => 0;
		public string LanguageId() => "en-US";
		public string NativeLanguageId() => "en-US";
		public string DefaultLanguagePack() => "en-US";
		public string LanguagePack() => "en-US";
		public bool IsDefaultLanguagePack() => true;
		public string ServerURL() => "http://localhost/";
		public string SurveyURL() => null;
		public SessionPerks SessionPerks() => default(SessionPerks);
		public string SsoLoginId() => null;
		public string AuthProviderName() => null;
		public string SsoSessionIndex() => null;
		public TimeZoneInfo Timezone() => TimeZoneInfo.Utc;
		public string TimezoneName() => "UTC";
		public string Host() => "localhost";
		public Microsoft.AspNetCore.Http.HttpContext GetHttpContext() => null;
	}
}

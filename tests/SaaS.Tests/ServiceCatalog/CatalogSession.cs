using System;
using DataLayer;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// A signed-in session of the tests on the tenant database (PostgreSQL through the SQL Server stand-in, on TENANT_DB_PORT,
	/// default 55433, loaded by tools/db/db.sh with 05-catalog.sql): the connection is attached for the session as sign-in
	/// attaches it.
	/// </summary>
	public sealed class CatalogSession : ISessionContext
	{
		private const string Tenant = "catalog-tests";
		private readonly string _loginId;
		private readonly string _role;
		private readonly string _sessionId = Guid.NewGuid().ToString("N");

		public CatalogSession(string loginId, string role)
		{
			_loginId = loginId;
			_role = role;
			string port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433";
			ODB.AttachDatabase(Tenant, _sessionId, new ConnectionParams("SqlServerStandIn",
				$"Host=127.0.0.1;Port={port};Database=tenant;Username=postgres;Pooling=true", false, Tenant), false);
		}

		public string LoginID() => _loginId;
		public string ApplicationID() => Tenant;
		public string CurrentRole() => _role;
		public string StagingAreaID() => null;
		public string SessionId() => _sessionId;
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

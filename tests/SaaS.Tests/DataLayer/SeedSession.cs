/*
 * Gives tests an ISessionContext for a seeded login and role, with its own random session id under
 * a fixed tenant name. The static constructor makes sure the tenant database answers before any
 * session exists, and it starts the database with the db.sh script if a first connection fails.
 * Each instance attaches the tenant connection under its own session id. Apart from login, role
 * and session id, every member returns a fixed value.
 */
using System;
using System.Diagnostics;
using System.IO;
using DataLayer;
using SqlServerStandIn;

namespace SaaS.Tests.DataLayer
{
	/// <summary>
	/// A session of one of the seeded logins on the tenant database (PostgreSQL through the SQL Server stand-in, on
	/// TENANT_DB_PORT, default 55433, loaded by tools/db/db.sh with 03-metadata.sql and 04-business.sql): the connection is
	/// attached for the session as sign-in attaches it.
	/// </summary>
	public sealed class SeedSession : ISessionContext
	{
		private const string Tenant = "seed-tests";
		private readonly string _loginId;
		private readonly string _role;
		/// <summary>
		/// New for each instance, so every SeedSession attaches and keys a separate session.
		/// </summary>
		private readonly string _sessionId = Guid.NewGuid().ToString("N");

		private static readonly string Port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433";
		private static readonly string ConnectionString = $"Host=127.0.0.1;Port={Port};Database=tenant;Username=postgres;Pooling=true";

		/// <summary>
		/// Runs once, before the first SeedSession is created.
		/// </summary>
		static SeedSession()
		{
			try
			{
				using (var c = new StandInConnection(ConnectionString))
					c.Open();
			}
			catch (Exception)
			{
				// not running: start it as tools/test.sh does
				var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
				// Walks up from the test binaries' folder to the first folder that holds
				// tools/db/db.sh; if none is found, nothing is started and later connections fail.
				while (dir != null && !File.Exists(Path.Combine(dir.FullName, "tools", "db", "db.sh")))
					dir = dir.Parent;
				// Runs bash db.sh start <port> and waits for the script to exit; the script path
				// is quoted so that folders with spaces work.
				if (dir != null)
					using (var p = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(dir.FullName, "tools", "db", "db.sh")}\" start {Port}") { UseShellExecute = false }))
						p.WaitForExit();
			}
		}

		public SeedSession(string loginId, string role)
		{
			_loginId = loginId;
			_role = role;
			// Attaches under the tenant name and this session id, the same values that
			// ApplicationID and SessionId return.
			ODB.AttachDatabase(Tenant, _sessionId, new ConnectionParams(StandInProviderFactory.ProviderName, ConnectionString, false, Tenant), false);
		}

		public string LoginID() => _loginId;
		public string ApplicationID() => Tenant;
		public string CurrentRole() => _role;
		public string StagingAreaID() => null;
		public string SessionId() => _sessionId;
		/// <summary>
		/// The tenant and the session id joined with #, for example seed-tests# followed by 32 hex
		/// digits.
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

/*
 * Tests staging creation from the tenant database. CreateNewTenantStagingInstance copies the
 * tenant into tenant_staging and leaves every Profile there disabled, while the tenant keeps
 * enabled profiles. Each test builds an Admin session by attaching the tenant database under a
 * fresh session id. The second test attaches a connection string whose password contains '=' and
 * checks that source and target keep it whole.
 */
using System;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI;
using SaaS.WebUI.Staging;
using Xunit;

namespace SaaS.Tests.Integrations
{
	/// <summary>
	/// CreateStaging: the tenant database is backed up and restored as the staging database (tenant_staging) through SMO's
	/// stand-in (stubs/SqlManagementObjects: pg_dump, pg_restore), then the staging instance's users are disabled.
	/// </summary>
	public class StagingCreateTests
	{
		/// <summary>
		/// Pooled connection parameters for one named database, on the TENANT_DB_PORT port or
		/// 55433, using SqlServerStandIn's provider name.
		/// </summary>
		private static ConnectionParams Db(string database) => new ConnectionParams(SqlServerStandIn.StandInProviderFactory.ProviderName,
			$"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433"};Database={database};Username=postgres;Pooling=true", false, "localhost");

		/// <summary>
		/// Reads one field from every row, with database nulls as null, so assertions can look for
		/// values among all rows.
		/// </summary>
		private static object[] Column(string database, string table, string field)
		{
			using (var connection = new Connection(Db(database)))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(table);
				query.AddField(field);
				return query.Select(r => r.tf[field].IsNull() ? null : r.tf[field].GetValue()).ToArray();
			}
		}

		[Fact]
		public void CreatingStagingCopiesTheTenantsRecordsAndDisablesItsUsersThere()
		{
			string sessionId = Guid.NewGuid().ToString("N");
			// The session row is inserted into the tenant database because the staging code looks
			// the session up there.
			ODB.AttachDatabase("localhost", sessionId, Db("tenant"), false);
			var info = new SessionInfo("localhost", sessionId, "Admin", new SecondaryKeyInfo { Role = "Admin", Expiration = DateTime.UtcNow.AddHours(1) });
			info.Insert(Db("tenant"));
			string subject = "Staged copy " + sessionId;
			using (var connection = new Connection(Db("tenant")))
			using (var insert = new Insert("Incident") { Connection = connection })
			{
				// The session id doubles as the RecId, upper-cased, and appears in the subject, so
				// Contains finds this run's row in the copy.
				insert.SetValue("RecId", sessionId.ToUpperInvariant());
				insert.SetValue("Subject", subject);
				insert.Execute();
			}

			try
			{
				Assert.Equal("Complete", new StagingWebServices().CreateNewTenantStagingInstance(new SessionContext(info), "127.0.0.1"));

				Assert.Contains(subject, Column("tenant_staging", "Incident", "Subject"));
				// Every staging profile must be disabled, while the tenant must still have at
				// least one enabled profile.
				Assert.All(Column("tenant_staging", "Profile", "Disabled"), d => Assert.Equal(true, d));
				Assert.Contains(false, Column("tenant", "Profile", "Disabled"));
			}
			finally
			{
				// the other staging tests sign in to the staging instance as Admin
				using (var connection = new Connection(Db("tenant_staging")))
				using (var update = new Update("Profile") { Connection = connection })
				{
					// With no condition, every staging profile is enabled again.
					update.SetValue("Disabled", false);
					update.Execute();
				}
			}
		}

		[Fact]
		public void TheStagingCopyTakesTheTenantDatabasesPasswordAsWritten()
		{
			string sessionId = Guid.NewGuid().ToString("N");
			// Replace adds a space after each separator, and the appended Password value holds an
			// '='. The parser must keep everything after the first '=' as the value.
			ODB.AttachDatabase("localhost", sessionId, new ConnectionParams(SqlServerStandIn.StandInProviderFactory.ProviderName, Db("tenant").ConnectionString.Replace(";", "; ") + "; Password=Stag1ng=Pass", false, "localhost"), false);
			var info = new SessionInfo("localhost", sessionId, "Admin", new SecondaryKeyInfo { Role = "Admin", Expiration = DateTime.UtcNow.AddHours(1) });

			var staging = StagingWebServices.CreateStagingInstance(new SessionContext(info), null, "127.0.0.1");
			// GetServerInfo fills SourceServer and TargetServer from the attached connection. The
			// assertions need the database name and the full password on both sides.
			staging.GetServerInfo();

			Assert.Equal("tenant", staging.SourceServer.DatabaseName);
			Assert.Equal("Stag1ng=Pass", staging.SourceServer.Password);
			Assert.Equal("Stag1ng=Pass", staging.TargetServer.Password);
		}
	}
}

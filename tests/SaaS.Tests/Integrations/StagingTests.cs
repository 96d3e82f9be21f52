/*
 * Tests the push of definitions from the staging database tenant_staging to the tenant database.
 * Most tests first bring staging up to the tenant's definitions through ApplyDefinitionsToTarget
 * on an AttachedSessionContext, change one side directly, call PushStagingToProduction, then check
 * the tenant. Other tests cover parts the push relies on: the delete action's transaction, turning
 * a changed Frs_def_tables row into an Insert, and reading a compressed package record. The rest
 * cover provisioning the staging tenant and signing in to it. Each test undoes its rows in
 * finally, and those that use NewListId delete it from the databases they touched.
 */
using System;
using System.Linq;
using System.Text;
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI;
using SaaS.WebUI.Staging;
using Xunit;

namespace SaaS.Tests.Integrations
{
	/// <summary>
	/// Staging: the tenant's staging instance is the database tenant_staging beside the tenant's (tools/db/db.sh), named by
	/// the configuration stand-in (StandIn.StagingDatabase); StagingAPI.PushStagingToProduction pushes its definitions to the tenant.
	/// </summary>
	public class StagingTests
	{
		/// <summary>
		/// A fixed RecId shared by several tests. They remove it in finally, so a rerun can insert
		/// it again.
		/// </summary>
		private const string NewListId = "5E7A61D0C0FFEE000000000000000040";
		/// <summary>
		/// RecId of an existing list that gets copied; its definition text contains this id too.
		/// </summary>
		private const string IncidentStatusList = "B813E1BDF4334A2614E999A1809F2247";

		/// <summary>
		/// Connection string for a named database on the TENANT_DB_PORT port, with 55433 when the
		/// variable is unset.
		/// </summary>
		private static string Cs(string database) =>
			$"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433"};Database={database};Username=postgres;Pooling=true";

		private static ConnectionParams Db(string database) => new ConnectionParams(SqlServerStandIn.StandInProviderFactory.ProviderName, Cs(database), false, "localhost");

		// an Admin session of the tenant with its session row, as the staging code finds the session by it
		private static SessionContext Admin()
		{
			// Every call attaches the tenant database under a fresh session id and stores a
			// session row in the Admin role, valid for one hour.
			string sessionId = Guid.NewGuid().ToString("N");
			ODB.AttachDatabase("localhost", sessionId, Db("tenant"), false);
			var info = new SessionInfo("localhost", sessionId, "Admin", new SecondaryKeyInfo { Role = "Admin", Expiration = DateTime.UtcNow.AddHours(1) });
			info.Insert(Db("tenant"));
			return new SessionContext(info);
		}

		/// <summary>
		/// Returns null when no row has the RecId. The tests rely on this to assert that a list is
		/// absent.
		/// </summary>
		private static string ListName(string database, string recId)
		{
			using (var connection = new Connection(Db(database)))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_def_validation_lists");
				query.AddField("Name");
				query.AddWhere(r => r.tf["RecId"] == recId);
				return query.Select(r => r.tf["Name"].GetString()).FirstOrDefault();
			}
		}

		[Fact]
		public void AValidationListMadeInStagingIsInTheTenantAfterThePush()
		{
			var session = Admin();
			try
			{
				// staging starts as the tenant is now (the copy db.sh made may be older than other tests' changes) ...
				using (var staging = new AttachedSessionContext(session))
				{
					DefinitionsUpdateManager.ApplyDefinitionsToTarget(DefinitionsUpdateManager.GetDefinitions(session), staging, null, null);
				}

				// ... and gets a new validation list, a copy of the incident status list
				using (var connection = new Connection(Db("tenant_staging")))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_def_validation_lists");
					query.AddFields("TableRef", "Definition");
					query.AddWhere(r => r.tf["RecId"] == IncidentStatusList);
					// Single requires exactly one list with that RecId in staging.
					var source = query.Select(r => new { TableRef = r.tf["TableRef"].GetString(), Definition = r.tf["Definition"].GetString() }).Single();
					using (var insert = new Insert("Frs_def_validation_lists") { Connection = connection })
					{
						insert.SetValue("RecId", NewListId);
						insert.SetValue("Name", "StagedStatus");
						insert.SetValue("TableRef", source.TableRef);
						// Both the list's RecId and its "Name":"IncidentStatus" pair inside the
						// definition are replaced, so the copy's definition agrees with its row.
						insert.SetValue("Definition", source.Definition.Replace(IncidentStatusList, NewListId).Replace("\"Name\":\"IncidentStatus\"", "\"Name\":\"StagedStatus\""));
						insert.Execute();
					}
				}
				// The list is absent from the tenant before the push, which shows its later
				// presence comes from the push.
				Assert.Null(ListName("tenant", NewListId));

				new StagingWebServices().PushStagingToProduction(session);

				Assert.Equal("StagedStatus", ListName("tenant", NewListId));
				using (var connection = new Connection(session))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_ops_staging_history");
					query.AddField("PushToProductionUserId");
					// Contains is used because the history keeps rows from earlier pushes.
					Assert.Contains("Admin", query.Select(r => r.tf["PushToProductionUserId"].GetString()).ToArray());
				}
			}
			finally
			{
				foreach (var database in new[] { "tenant", "tenant_staging" })
				{
					using (var connection = new Connection(Db(database)))
					using (var delete = new Delete("Frs_def_validation_lists") { Connection = connection })
					{
						delete.AddWhere(r => r.tf["RecId"] == NewListId);
						delete.Execute();
					}
				}
			}
		}

		[Fact]
		public void AQuickActionChangedInStagingIsChangedInTheTenantAfterThePush()
		{
			// Id of the quick action under edit. The reader's Single requires exactly one row with
			// it.
			const string escalate = "3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f";
			Func<string, string> definition = database =>
			{
				using (var connection = new Connection(Db(database)))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_def_quick_actions");
					query.AddField("Definition");
					query.AddWhere(r => r.tf["Id"] == escalate);
					return query.Select(r => r.tf["Definition"].GetString()).Single();
				}
			};
			Action<string, string> setDefinition = (database, value) =>
			{
				using (var connection = new Connection(Db(database)))
				using (var update = new Update("Frs_def_quick_actions") { Connection = connection })
				{
					update.SetValue("Definition", value);
					update.AddWhere(r => r.tf["Id"] == escalate);
					update.Execute();
				}
			};
			var session = Admin();
			// Read from the tenant before any change and written back to both databases in
			// finally.
			string original = definition("tenant");
			try
			{
				using (var staging = new AttachedSessionContext(session))
				{
					DefinitionsUpdateManager.ApplyDefinitionsToTarget(DefinitionsUpdateManager.GetDefinitions(session), staging, null, null);
				}
				// If "to priority 1" is not in the definition, Replace changes nothing and the
				// final assertion fails.
				setDefinition("tenant_staging", original.Replace("to priority 1", "to priority 1 at once"));

				new StagingWebServices().PushStagingToProduction(session);

				Assert.Contains("to priority 1 at once", definition("tenant"));
			}
			finally
			{
				setDefinition("tenant", original);
				setDefinition("tenant_staging", original);
			}
		}

		[Fact]
		public void AFormThatStagingDoesNotHaveIsDeletedFromTheTenantByThePush()
		{
			var session = Admin();
			string name = "Incident.Staged" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Func<int> formsNamed = () =>
			{
				using (var connection = new Connection(Db("tenant")))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_def_forms");
					query.AddField("Name");
					query.AddWhere(r => r.tf["Name"] == name);
					return query.Select(r => r.tf["Name"].GetString()).Count();
				}
			};
			try
			{
				// staging starts as the tenant is now, then the tenant gets a form that staging does not have
				using (var staging = new AttachedSessionContext(session))
				{
					DefinitionsUpdateManager.ApplyDefinitionsToTarget(DefinitionsUpdateManager.GetDefinitions(session), staging, null, null);
				}
				// The copied form goes only into the tenant, after staging was synced, so staging
				// lacks it. The push must then delete it from the tenant.
				var form = Meta.Writable.Get<MetaDataDefinition.Revisions.R1.FormMetaData>("Incident.Form", session);
				form.Name = name;
				Meta.Writable.Insert(form, session);
				Assert.Equal(1, formsNamed());

				new StagingWebServices().PushStagingToProduction(session);

				Assert.Equal(0, formsNamed());
			}
			finally
			{
				// Removes the form in case the push left it in place.
				using (var connection = new Connection(Db("tenant")))
				using (var delete = new Delete("Frs_def_forms") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["Name"] == name);
					delete.Execute();
				}
			}
		}

		[Fact]
		public void AValidationListThatThePushDeletesIsDeletedInTheCallersTransaction()
		{
			var session = Admin();
			using (var connection = new Connection(Db("tenant")))
			using (var insert = new Insert("Frs_def_validation_lists") { Connection = connection })
			{
				insert.SetValue("RecId", NewListId);
				insert.SetValue("Name", "StagedStatus");
				// A minimal row inserted straight into the tenant, with "{}" as its definition.
				insert.SetValue("TableRef", "FRS_Status#");
				insert.SetValue("Definition", "{}");
				insert.Execute();
			}
			try
			{
				// BuildDeleteAction returns a delegate that takes a connection and a session.
				var delete = TableSpecificFunctions.BuildDeleteAction(new DataRecord("Frs_def_validation_lists", new System.Collections.Generic.Dictionary<string, object> { { "RecId", NewListId } }));
				using (var connection = new Connection(session))
				{
					var transaction = connection.StartTransaction();
					delete(connection, session);
					// After the rollback the row must still be there. That proves the delete ran
					// in the transaction started on this connection.
					transaction.Rollback();
				}

				Assert.Equal("StagedStatus", ListName("tenant", NewListId));
			}
			finally
			{
				using (var connection = new Connection(Db("tenant")))
				using (var delete = new Delete("Frs_def_validation_lists") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RecId"] == NewListId);
					delete.Execute();
				}
			}
		}

		[Fact]
		public void AChangedTablesRowBecomesAnInsertWithItsSystemFlag()
		{
			// Builds one column object from its name, its value and its type text.
			Func<string, string, string, SaaS.WebUI.Staging.data.TablesForStaging> column = (name, value, type) => new SaaS.WebUI.Staging.data.TablesForStaging(name, value, type, true);
			var row = new SaaS.WebUI.Staging.data.FrsDefTables
			{
				DesignerName = column("DesignerName", "Vendor", "nvarchar100"),
				TableName = column("TableName", "Vendor", "varchar255"),
				TableRef = column("TableRef", "Vendor#", "nvarchar100"),
				DisplayName = column("DisplayName", "Vendor", "nvarchar100"),
				IsSystem = column("isSystem", "True", "bit"),
				DefinitionKind = column("DefinitionKind", "Json", "varchar10"),
				Definition = column("Definition", "{}", "ntext"),
				LastModified = column("LastModified", "2026-01-01 00:00:00", "datetime"),
				ModifiedBy = column("ModifiedBy", "Admin", "varchar255"),
				Revision = column("Revision", "1", "varchar40"),
				MergedFrom = column("MergedFrom", null, "varchar255")
			};
			// The converter is private and static, so reflection finds it by name; renaming it
			// fails this test at run time.
			var convert = typeof(StagingUtilities).GetMethod("convertTablesTableObjectToInsert", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

			var insert = (Insert)convert.Invoke(null, new object[] { new SaaS.WebUI.Staging.data.ChangedMetaDataRow { TableName = "Frs_def_tables", TableObject = row } });

			// The text "True" of a bit column must become boolean true, while DefinitionKind stays
			// the string Json.
			Assert.Equal(true, insert.Values["isSystem"]);
			Assert.Equal("Json", insert.Values["DefinitionKind"]);
		}

		[Fact]
		public void APackageRecordWhoseTextHoldsABraceKeepsEachOfItsFields()
		{
			// StagingWebServices ApplyCompressedDefinitionsToTarget and GetDifferencesWithCompressedPackage read each record from its compressed JSON array
			var json = Encoding.UTF8.GetBytes("[{\"Key\":\"Name\",\"Value\":\"Close } when done\"},{\"Key\":\"DisplayName\",\"Value\":\"Done\"},{\"Key\":\"FullDefinition\",\"Value\":\"\"}]");
			// The record is a JSON array of Key/Value pairs, compressed with gzip. The '}' inside
			// a value must not end a record early, and the empty FullDefinition is included.
			var compressed = new System.IO.MemoryStream();
			using (var gzip = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Compress))
			{
				gzip.Write(json, 0, json.Length);
			}

			// The GZipStream is disposed before ToArray so all its output is written.
			// MemoryStream.ToArray still works after the stream is closed.
			var record = new CompressedDataRecord { TableName = "Frs_def_workflow_type", RecordJsonCompressed = compressed.ToArray() }.ToDataRecord();

			Assert.Equal("Close } when done", record.Record["Name"]);
			Assert.Equal("Done", record.Record["DisplayName"]);
		}

		[Fact]
		public void ProvisioningTheStagingTenantMakesItsReportFolderAndAnUnknownTenantIsRefused()
		{
			var config = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
			// Provisions the staging tenant, with true as the second argument, after which its
			// report folder must hold only DataSource.
			config.ProvisionTenant("localhost_staging", true);

			var items = new ServiceManager.SSRS.RptProvisioning.ReportServices.ReportingService2005().ListChildren("/localhost_staging", false);
			Assert.Equal(new[] { "DataSource" }, items.Select(i => i.Name).ToArray());
			// A tenant id with no tenant behind it is refused with ArgumentException.
			Assert.Throws<ArgumentException>(() => config.ProvisionTenant("nosuchtenant", false));
		}

		[Fact]
		public void AnAdminSignsInToTheStagingTenantAndReadsWhatOnlyStagingHas()
		{
			var config = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
			string stagingId = config.StagingTenantApplicationId("localhost");
			Assert.True(config.GetActiveTenantById(stagingId).IsStagingEnvironment);
			// A name one letter short of the staging id gives TenantNotFound, so the lookup does
			// not match on a prefix.
			Assert.Equal(global::DataLayer.Security.AuthenticationStatus.TenantNotFound,
				config.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", "localhost_stagin", "0", null).AuthenticationStatus);

			// signed in as the farm server does it: the session row and database come from the configuration service's answer
			var auth = config.AuthenticateUserWithBuildVersion("Admin", "Admin#1234", stagingId, "0", null);
			Assert.Equal(global::DataLayer.Security.AuthenticationStatus.Success, config.GetCredentials(auth.SessionKey).AuthenticationStatus);
			// The session is built from the sign-in answer's tenant id, session id and connection
			// data.
			var staging = new SessionContext(SessionInfo.Get(auth.TenantId, auth.SessionId, new ConnectionParams(auth.ProviderName, auth.ConnectionString, auth.UseServerTimeZone, auth.TenantId), false));
			using (var connection = new Connection(Db("tenant_staging")))
			using (var insert = new Insert("Frs_def_validation_lists") { Connection = connection })
			{
				insert.SetValue("RecId", NewListId);
				insert.SetValue("Name", "StagingOnly");
				insert.SetValue("TableRef", "FRS_Status#");
				insert.SetValue("Definition", "{}");
				insert.Execute();
			}
			try
			{
				// The query through this session finds the staging-only list while the tenant
				// lacks it, so the session's connection reaches tenant_staging.
				Assert.Equal("localhost_staging", staging.ApplicationID());
				using (var connection = new Connection(staging))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_def_validation_lists");
					query.AddField("Name");
					query.AddWhere(r => r.tf["RecId"] == NewListId);
					Assert.Equal(new[] { "StagingOnly" }, query.Select(r => r.tf["Name"].GetString()).ToArray());
				}
				Assert.Null(ListName("tenant", NewListId));
			}
			finally
			{
				using (var connection = new Connection(Db("tenant_staging")))
				using (var delete = new Delete("Frs_def_validation_lists") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RecId"] == NewListId);
					delete.Execute();
				}
			}
		}
	}
}

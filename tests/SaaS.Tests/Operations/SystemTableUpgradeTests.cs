/*
 * Runs the system-table upgrade on the tenant database after setting its stored revision directly.
 * From 722 the upgrade must apply the metatype patch numbered 723 and end at the expected
 * revision; at 724, above the program's 723, it is refused and nothing changes. The tests share
 * the SystemTables collection, so xUnit does not run them in parallel with other tests in that
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using DataLayer;
using SaaS.Tests.Session;
using SystemTableUpgrade;
using Xunit;

namespace SaaS.Tests.Operations
{
	// the system-table upgrade (MaintenceService UpgradeDB, MetaDataUpgradeService) on the tenant database
	[Collection("SystemTables")]
	public class SystemTableUpgradeTests
	{
		[Fact]
		public void UpgradeWritesTheMetadataTypesAndRaisesTheRevision()
		{
			string patched = null;
			string[] errors = null;
			using (var connection = new Connection(TenantData.Tenant()))
			{
				SetRevision(connection, "722");
				var log = new StringWriter();

				// The callback keeps the last package, patch and index reported, joined with
				// slashes, and that patch's errors.
				var ok = Upgrade.UpgradeDB("localhost", connection, log, false, null,
					(tenant, login, package, patch, index, w, e, start, end) => { patched = package + "/" + patch + "/" + index; errors = e; });

				Assert.True(ok, log.ToString());
				Assert.Equal(MetaDBMaintain.ExpectedDBRevision(), MetaDBMaintain.GetDBRevision(connection));
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Frs_def_metatypes");
					query.AddField("TypeName");
					Assert.Contains("MetaDataDefinition.Revisions.R1.TableMetaData", query.Select(r => r.tf["TypeName"].GetString()).ToList());
				}
			}
			Assert.Equal("SystemTableUpgrade/Frs_def_metatypes/723", patched);
			Assert.Empty(errors);
		}

		[Fact]
		public void DatabaseNewerThanTheProgramIsRefusedAndFailsTheMaintenanceTask()
		{
			using (var connection = new Connection(TenantData.Tenant()))
			{
				SetRevision(connection, "724");
				try
				{
					var log = new StringWriter();
					// With false the refusal is written to the log and the call returns false;
					// with true it throws InvalidOperationException, and neither call changes the
					// stored revision.
					Assert.False(Upgrade.UpgradeDB("localhost", connection, log, false, (PatchLogHandler)null));
					Assert.Contains("newer than the application's 723", log.ToString());
					Assert.Throws<InvalidOperationException>(() => Upgrade.UpgradeDB("localhost", connection, TextWriter.Null, true, (PatchLogHandler)null));
					Assert.Equal(724, MetaDBMaintain.GetDBRevision(connection));
				}
				finally
				{
					// The revision is put back to 723 in finally so later tests start from the
					// current revision.
					SetRevision(connection, "723");
				}
			}
		}

		/// <summary>
		/// The update has no filter, so DBRevision is set on every row of the revision table.
		/// </summary>
		private static void SetRevision(IConnection connection, string revision)
		{
			using (var update = new Update("Frs_def_metarevision") { Connection = connection })
			{
				update.SetValue("DBRevision", revision);
				update.Execute();
			}
		}
	}
}

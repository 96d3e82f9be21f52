/*
 * Runs command-patch statements against the tenant metadata and checks what they change. Apply
 * wraps the statement text in a Command element holding Statements; several statements go on
 * separate lines and run in order, and the result carries error and warning lists. Each test sets
 * up metadata or change-log rows, applies a statement, then reads the stored state back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.Tests.Records;
using Xunit;

namespace SaaS.Tests.Operations
{
	// one-off fix-ups of a command patch (MetadataPatch.ApplyCommandPatch) on the tenant's metadata
	public class MetadataFixTests
	{
		[Fact]
		public void WorkspaceIsAppendedToTheRoleOnceAndRemovedAgain()
		{
			var session = RecordSession.Admin();

			// AppendWorkspace runs twice with the same role and title; only the first config
			// survives, as the single-tab assertion shows.
			var appended = Apply(session, "AppendWorkspace \"Admin\" \"Ops Board\" \"dashboard\" \"{\\\"tags\\\":\\\"ops\\\"}\"\nAppendWorkspace \"Admin\" \"Ops Board\" \"dashboard\" \"{}\"");
			var tabs = Meta.Writable.Get<RoleWindowOptions>("Admin", session).Workspaces.Where(w => w.tabTitle == "Ops Board").ToList();
			// An AppendWorkspace with only the role is reported as an error, while the
			// RemoveWorkspace before it still takes effect.
			var removed = Apply(session, "RemoveWorkspace \"Admin\" \"Ops Board\"\nAppendWorkspace \"Admin\"");

			Assert.Empty(appended.Errors);
			Assert.Equal("{\"tags\":\"ops\"}", Assert.Single(tabs).jsonConfig);
			Assert.Equal(new[] { "Invalid arguments - unable to append workspace" }, removed.Errors.ToArray());
			Assert.DoesNotContain(Meta.Writable.Get<RoleWindowOptions>("Admin", session).Workspaces, w => w.tabTitle == "Ops Board");
		}

		[Fact]
		public void IndexKeysAreNumberedFromOneAndIncludedFieldsHaveNoOrdinal()
		{
			var session = RecordSession.Admin();
			var table = Meta.Writable.Get<TableMetaData>("Incident#", session);
			table.Indexes = table.Indexes ?? new Dictionary<string, IndexMetaData>();
			// The key fields start with ordinals 7 and 3, and the included field with 2.
			table.Indexes["IX_OpsStatusOwner"] = new IndexMetaData
			{
				IndexName = "IX_OpsStatusOwner",
				Fields = new List<IndexField>
				{
					new IndexField { FieldRef = "Owner", KeyOrdinal = 7 },
					new IndexField { FieldRef = "Subject", KeyOrdinal = 2, Included = true },
					new IndexField { FieldRef = "Status", KeyOrdinal = 3 },
				},
			};
			Meta.Writable.Update(table, session);

			var result = Apply(session, "CorrectIndexKeyOrdinal");

			var fields = Meta.Writable.Get<TableMetaData>("Incident#", session).Indexes["IX_OpsStatusOwner"].Fields.ToDictionary(f => f.FieldRef, f => f.KeyOrdinal);
			Assert.Empty(result.Errors);
			Assert.Contains("Index IX_OpsStatusOwner of Incident# corrected.", result.Warnings);
			// Key fields are renumbered from one in the order of their old ordinals, Status 3 to 1
			// and Owner 7 to 2, and the included Subject gets 0.
			Assert.Equal(new Dictionary<string, int> { { "Owner", 2 }, { "Subject", 0 }, { "Status", 1 } }, fields);
		}

		[Fact]
		public void ThePermissionSyncTakesShowInAdministrationFromTheVendorOwnedCatalogObjects()
		{
			var session = RecordSession.Admin();

			var result = Apply(session, "SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag");

			Assert.Empty(result.Errors);
			// After the sync the vendor-owned object keeps every operation except
			// ShowInAdministration.
			Assert.Equal(Permissions.AllOps & ~Permissions.ShowInAdministration, Meta.Readonly.Get<PermissionMetaData>("FRS_LM_SKU#", session).Permissions);
		}

		[Fact]
		public void RecomputingTheChangeLogUpdatesTheDiffOfEachGivenChange()
		{
			var session = RecordSession.Admin();
			string name = "Recompute" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			List<string> changeIds;
			using (var connection = new Connection(session))
			{
				// Two change-log updates share the old value 1 and carry the new values 2 and 3,
				// each with an empty Diff to recompute.
				foreach (string value in new[] { "2", "3" })
				{
					using (var insert = new Insert("Bradalin_ops_change_log") { Connection = connection })
					{
						insert.SetValue("OperationType", "U");
						insert.SetValue("EntityName", name);
						insert.SetValue("OldDefinition", "<StoredValue><Value>1</Value></StoredValue>");
						insert.SetValue("NewDefinition", "<StoredValue><Value>" + value + "</Value></StoredValue>");
						insert.SetValue("Diff", "");
						insert.Execute();
					}
				}
				changeIds = Diffs(connection, name).Keys.ToList();
			}

			// Both change RecIds go to the statement as separate quoted arguments.
			var result = Apply(session, "ReComputeChangeLog \"" + changeIds[0] + "\" \"" + changeIds[1] + "\"");

			Assert.Empty(result.Warnings);
			using (var connection = new Connection(session))
			{
				var diffs = Diffs(connection, name);
				// Each recomputed Diff now holds its own new value, 2 for the first change and 3
				// for the second.
				Assert.Contains(">2<", diffs[changeIds[0]]);
				Assert.Contains(">3<", diffs[changeIds[1]]);
			}
		}

		/// <summary>
		/// Maps RecId to Diff for the rows of one entity name; the GUID-suffixed name keeps rows
		/// from other runs out.
		/// </summary>
		private static Dictionary<string, string> Diffs(Connection connection, string entityName)
		{
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Bradalin_ops_change_log");
				query.AddFields("RecId", "Diff");
				query.AddWhere(r => r.tf["EntityName"] == entityName);
				return query.Select(r => new KeyValuePair<string, string>(r.tf["RecId"].GetValue().ToString(), r.tf["Diff"].FetchString())).ToList().ToDictionary(p => p.Key, p => p.Value);
			}
		}

		private static PatchResult Apply(ISessionContext session, string statements)
		{
			return MetadataPatch.ApplyCommandPatch(new XElement("Command", new XElement("Statements", statements)), session, true, out _);
		}
	}
}

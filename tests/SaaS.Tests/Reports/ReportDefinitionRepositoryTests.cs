/*
 * Reads report definitions for the Incident grid: the toolbar's Reports menu, the repository's
 * per-user and per-language lookups, and the role default. A last test covers a metadata patch
 * that deletes a workflow type. That test inserts its own workflow definition by SQL and applies a
 * patch deleting a workflow type with the same id. It then checks that nothing is found under the
 * id and that a second delete reports the definition could not be deleted.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using HEAT.Reporting.Data.Contract.Enums;
using HEAT.Reporting.Data.Entity.Repositories;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.StandardizedMetadata;
using SaaS.Tests.Workspace;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.WorkflowMetadataServices;
using SaaS.WebUI.ObjectWorkspace;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class ReportDefinitionRepositoryTests
	{
		[Fact]
		public void TheGridsReportMenuListsTheRolesDefaultTheUsersOwnAndOthersGlobalReports()
		{
			var session = WorkspaceSession.Admin();
			var layout = Meta.Readonly.Get<ILayoutMetaData>("Incident.ReportLayout", session);

			// The toolbar is built for the layout's default list view and its table.
			var toolbar = WorkspaceDef.GetGridToolbarDefinition(WorkspaceDef.FindDefaultListView(layout), layout.TableRef, session);

			// Entries without Parameter1 are dropped, leaving the report entries, each written as
			// text=id.
			var menu = toolbar.Items.Single(i => i.Text == "Reports").Submenu.Where(i => i.Parameter1 != null).Select(i => i.Text + "=" + i.Parameter1).ToList();
			Assert.Equal(new[] { "Default Template=49000000000000000000000000000001", "My open incidents=49000000000000000000000000000002",
				"Incidents by team=49000000000000000000000000000003" }, menu);
		}

		[Fact]
		public void AUserSeesTheirPrivateReportsOnlyInTheirLanguageAndARoleWithoutDefaultHasNone()
		{
			var session = WorkspaceSession.Admin();
			using (var repository = new ReportDefinitionRepository(ODB.GetConnectionParams(session).ConnectionString))
			{
				// User1 in en-US gets the team report and their own private report, in the order
				// asserted.
				var names = repository.GetByUserIdAndLanguageId("User1", "Incident.Grid", "", DataSourceType.TableBase, "en-US").Select(r => r.Name).ToList();
				Assert.Equal(new[] { "Incidents by team", "Private of User1" }, names);
				// The de-DE lookup yields exactly one report, so the language selects which
				// definitions are returned.
				Assert.Equal("Incidents in German", repository.GetByUserIdAndLanguageId("Admin", "Incident.Grid", "", DataSourceType.TableBase, "de-DE").Single().Name);
				// The same grid queried as the Collectiion data source type has no reports.
				Assert.Empty(repository.GetByUserIdAndLanguageId("Admin", "Incident.Grid", "", DataSourceType.Collectiion, "en-US"));
				// A role without a default gets null rather than an exception.
				Assert.Null(repository.GetDefault("Incident.Grid", "", DataSourceType.TableBase, "en-US", "SelfService"));
			}
		}
		[Fact]
		public void APackageDeletingAWorkflowTypeDeletesItsDefinitionAndAMissingOneIsReported()
		{
			var session = WorkspaceSession.Admin();
			string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var connection = new Connection(session))
			using (var command = connection.CreateCommand())
			{
				// The id is bound as a parameter. The row links to a fixed workflow type record.
				command.CommandText = "INSERT INTO Frs_def_workflow_definition (RecId, Name, WorkflowTypeLink_RecID, WorkflowTypeLink_Category) VALUES (@id, 'Old', '49000000000000000000000000000101', 'Frs_def_workflow_type')";
				var parameter = command.CreateParameter();
				parameter.ParameterName = "@id";
				parameter.Value = id;
				command.Parameters.Add(parameter);
				command.ExecuteNonQuery();
			}
			// The patch deletes a workflow type whose Id equals the new definition's RecId.
			var package = XElement.Parse("<Metadata><Differences><Updates><Workflows><Deletes><WorkflowType Id=\"" + id + "\" /></Deletes></Workflows></Updates></Differences></Metadata>");

			var result = MetadataPatch.ApplyPatch(package, MetadataProviderFactory.GetMetadataProvider(session), session);

			Assert.Empty(result.Errors);
			Assert.False(new WorkflowMetadataAccess(session).Get(MetadataType.WorkflowType, id).HasValue);
			// Deleting again yields exactly one result, whose message says the definition could
			// not be deleted.
			Assert.Contains("Could not delete workflow definition", new WorkflowMetadataUpdate(session).Delete(MetadataType.WorkflowType, id).Single().Message);
		}
	}
}

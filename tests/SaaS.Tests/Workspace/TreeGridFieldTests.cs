using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class TreeGridFieldTests
	{
		private static TreeGridConfig Config() => new TreeGridConfig { CurrentBranchLabel = "Installed", SelectionBranch = "FRS_def_dsm_software#", SelectionBranchLabel = "Available" };

		[Fact]
		public void TheTreeGridShowsTheSoftwareOfTheRequestAndTheSoftwareStillToSelectWithTheirParameters()
		{
			var rows = TreeGridFieldController.GetTreeGridFieldData("ServiceReq#", "70469DE5946A4945176598BBF209179A", Config(), WorkspaceSession.Admin());

			var editor = rows.Single(r => r["Name"] == "Text Editor");
			Assert.Equal("currentTree", editor["ParentRecId"]);
			Assert.Contains(rows, r => r["ParentRecId"] == editor["RecId"] && r["Name"] == "InstallDir" && r["Value"] == @"D:\Tools\Editor");
			var vpn = rows.Single(r => r["Name"] == "VPN Client");
			Assert.Equal("selectionTree", vpn["ParentRecId"]);
			Assert.Equal("DSM-102", vpn["DSMId"]);
			Assert.Equal(new[] { "Gateway", "Profile" }, rows.Where(r => r["ParentRecId"] == vpn["RecId"]).Select(r => r["Name"]));
			Assert.Contains(rows, r => r["Name"] == "Office Set" && r["ParentRecId"] == "selectionTree");
		}

		[Fact]
		public void ARecordTypeWithoutSoftwareIsRefused()
		{
			Assert.Throws<ObjectQueryRelatedFieldException>(() =>
				TreeGridFieldController.GetTreeGridFieldData("Change#", "70469DE5946A4945176598BBF209179A", Config(), WorkspaceSession.Admin()));
		}

		[Fact]
		public void ATreeQueryTakesItsIdAndParentIdFromTheSelfRelationship()
		{
			var q = new ObjectQuery(WorkspaceSession.Admin());
			q.AddTable("FRS_def_dsm_software#");

			TreeQuery tree = q.BuildTreeQuery("SoftwareSet");

			Assert.Equal("RecId", tree.IdField.Field.FieldName);
			Assert.Equal("SoftwareSetLink_RecID", tree.ParentIdField.Field.FieldName);
		}

		[Fact]
		public void ATreeQueryOverATableWithoutSelfRelationshipIsRefused()
		{
			var q = new ObjectQuery(WorkspaceSession.Admin());
			q.AddTable("Incident#");

			Assert.Throws<ObjectQueryRelatedFieldException>(() => q.BuildTreeQuery("Parent"));
		}
	}
}

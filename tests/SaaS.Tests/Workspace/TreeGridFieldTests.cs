/*
 * Reads tree data for the software of records. TreeGridFieldController answers a request's
 * software as flat rows whose ParentRecId places them under "currentTree" or "selectionTree", or
 * under another row. ObjectQuery.BuildTreeQuery derives id and parent id fields from a
 * self-relationship. TreeDataProvider expands tree containers after they have passed through JSON,
 * as the client sends them: first the root, then one chosen node with the container that produced
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI;
using SaaS.WebUI.ClientData;
using SaaS.WebUI.MVC.DirectControllers;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class TreeGridFieldTests
	{
		/// <summary>
		/// The current branch holds the record's software; the selection branch lists
		/// FRS_def_dsm_software# entries still to choose.
		/// </summary>
		private static TreeGridConfig Config() => new TreeGridConfig { CurrentBranchLabel = "Installed", SelectionBranch = "FRS_def_dsm_software#", SelectionBranchLabel = "Available" };

		[Fact]
		public void TheTreeGridShowsTheSoftwareOfTheRequestAndTheSoftwareStillToSelectWithTheirParameters()
		{
			var rows = TreeGridFieldController.GetTreeGridFieldData("ServiceReq#", "70469DE5946A4945176598BBF209179A", Config(), WorkspaceSession.Admin());

			var editor = rows.Single(r => r["Name"] == "Text Editor");
			// Top-level rows point at a fixed branch name instead of a RecId.
			Assert.Equal("currentTree", editor["ParentRecId"]);
			// Parameter rows hang under their software row and carry the parameter value in Value.
			Assert.Contains(rows, r => r["ParentRecId"] == editor["RecId"] && r["Name"] == "InstallDir" && r["Value"] == @"D:\Tools\Editor");
			var vpn = rows.Single(r => r["Name"] == "VPN Client");
			Assert.Equal("selectionTree", vpn["ParentRecId"]);
			Assert.Equal("DSM-102", vpn["DSMId"]);
			// No sort is applied, so this also checks that the parameters come back in this order.
			Assert.Equal(new[] { "Gateway", "Profile" }, rows.Where(r => r["ParentRecId"] == vpn["RecId"]).Select(r => r["Name"]));
			Assert.Contains(rows, r => r["Name"] == "Office Set" && r["ParentRecId"] == "selectionTree");
		}

		[Fact]
		public void ARecordTypeWithoutSoftwareIsRefused()
		{
			// Change# has no software relationship, so building the data throws
			// ObjectQueryRelatedFieldException.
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
			// The parent id is the link field of the "SoftwareSet" self-relationship.
			Assert.Equal("SoftwareSetLink_RecID", tree.ParentIdField.Field.FieldName);
		}

		[Fact]
		public void ATreeQueryOverATableWithoutSelfRelationshipIsRefused()
		{
			var q = new ObjectQuery(WorkspaceSession.Admin());
			q.AddTable("Incident#");

			Assert.Throws<ObjectQueryRelatedFieldException>(() => q.BuildTreeQuery("Parent"));
		}

		[Fact]
		public void ATreeContainerAsTheClientSendsItListsTheSelectedRecordsAndThenTheirRelatedRecords()
		{
			var session = WorkspaceSession.Admin();
			// The filter keeps two software entries; each child lists an entry's installation
			// parameters as "Name=TextValue".
			var software = new TreeSelectBOContainer
			{
				TableRef = "FRS_def_dsm_software#",
				DisplayName = TreeSampleController.ParseExpression("$(Name)", session),
				FilterExpression = TreeSampleController.ParseExpression("$(DSMId == 'DSM-101' || DSMId == 'DSM-102')", session),
				Children = new List<MetaDataDefinition.Revisions.R1.TreeNode> { new TreeRelationshipContainer { TableRef = "FRS_def_dsm_software#", RelationshipKey = "FRS_def_dsm_inst_params#.",
					DisplayName = TreeSampleController.ParseExpression("$(Name + '=' + TextValue)", session) } }
			};
			var root = TreeQueryUtils.AsContainer(new TreeMetaData { Roots = new List<MetaDataDefinition.Revisions.R1.TreeNode> { software } });

			// An empty TreeNode asks for the root level; the container is serialized and read back
			// as a TreeContainer, as the client sends it.
			var nodes = TreeDataProvider.Default.GetChildNodes(new HEAT.WebUI.ClientObjectQuery.TreeNode(), (ITreeContainer)JsonObject.JsonToObject(typeof(TreeContainer), root.ObjectToJson()), session).Nodes;
			var vpn = nodes.Single(n => n.Text == "VPN Client");
			// Expanding a node passes the node together with the container that produced it.
			var parameters = TreeDataProvider.Default.GetChildNodes(vpn, (ITreeContainer)JsonObject.JsonToObject(typeof(TreeContainer), software.ObjectToJson()), session).Nodes;

			Assert.Equal(new[] { "Text Editor", "VPN Client" }, nodes.Select(n => n.Text).OrderBy(t => t));
			Assert.Equal("47000000000000000000000000000003", vpn.Id);
			Assert.Equal(new[] { "Gateway=vpn.example.test", "Profile=Staff" }, parameters.Select(n => n.Text).OrderBy(t => t));
			// Parameter nodes have no children, so each is a leaf.
			Assert.All(parameters, p => Assert.True(p.Leaf));
		}

		[Fact]
		public void ASelfRelationshipContainerListsTopLevelRecordsThenTheRecordsUnderOneAndAGroupByContainerItsDistinctValues()
		{
			var session = WorkspaceSession.Admin();
			var name = TreeSampleController.ParseExpression("$(Name)", session);
			var sets = new TreeSelfRelationshipContainer { TableRef = "FRS_def_dsm_software#", TreeRelationshipTag = "SoftwareSet", DisplayName = name };
			var kinds = new TreeGroupByContainer { TableRef = "FRS_def_dsm_software#", GroupByField = "DSMSoftwareType", DisplayName = TreeSampleController.ParseExpression("$(DSMSoftwareType)", session),
				Children = new List<MetaDataDefinition.Revisions.R1.TreeNode> { new TreeSelectBOContainer { TableRef = "FRS_def_dsm_software#", DisplayName = name,
					FilterExpression = TreeSampleController.ParseExpression("$(DSMSoftwareType == [OtherObject]Id)", session) } } };
			System.Func<object, ITreeContainer> sent = c => (ITreeContainer)JsonObject.JsonToObject(typeof(TreeContainer), c.ObjectToJson());

			var top = TreeDataProvider.Default.GetChildNodes(new HEAT.WebUI.ClientObjectQuery.TreeNode(),
				sent(TreeQueryUtils.AsContainer(new TreeMetaData { Roots = new List<MetaDataDefinition.Revisions.R1.TreeNode> { sets, kinds } })), session).Nodes;
			// The self-relationship container lists only records without a parent at the top;
			// expanding "Office Set" lists the records under it.
			var inOfficeSet = TreeDataProvider.Default.GetChildNodes(top.Single(n => n.Text == "Office Set"), sent(sets), session).Nodes;
			var ofKindSet = TreeDataProvider.Default.GetChildNodes(top.Single(n => n.Id == "SoftwareSet"), sent(kinds), session).Nodes;

			Assert.DoesNotContain(top, n => n.Text == "Text Editor");
			Assert.Equal(new[] { "Text Editor" }, inOfficeSet.Select(n => n.Text));
			// Text Editor is not marked a leaf, because a self-relationship node may have children
			// of its own.
			Assert.False(inOfficeSet[0].Leaf);
			// The group-by container yields one node for each distinct type value.
			Assert.Equal(1, top.Count(n => n.Text == "SoftwarePackage"));
			Assert.Equal(new[] { "Office Set" }, ofKindSet.Select(n => n.Text));
		}
	}
}

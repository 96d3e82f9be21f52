/*
 * Saves software chosen for a service request the way the save service does, and reads it back as
 * the request's current branch in the tree grid. Each chosen definition is fetched with
 * getDsmSoftwareAndParameters and inserted under a placeholder id, and a parameter row names one
 * of those placeholders as its master. SaveBatch resolves all of them within one batch.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared;
using SaaS.WebUI;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class TreeGridSaveTests
	{
		private const string Request = "38A0000000000000000000000000A001"; // the service request "Laptop and dock"

		[Fact]
		public void TwoSelectedSoftwareItemsSavedOnARequestAreItsCurrentBranchWithTheParameterValue()
		{
			var session = WorkspaceSession.Admin();
			// A unique gateway value identifies this run's parameter row.
			string gateway = "vpn-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test";
			var data = new SerializableDictionary<string, SaveDataItem>();
			// what FormService.GetDsmSoftwareAndParameters answers for each ticked item, saved as Save.SaveDataExecuteAction saves it
			foreach (string id in new[] { "47000000000000000000000000000003", "47000000000000000000000000000001" })
			{
				var soft = BradalinDsmSoftwareProfile.getDsmSoftwareAndParameters(id, session);
				// The placeholder is both the dictionary key and the objectId, and the request is
				// the master record.
				data["(new" + id + ")"] = new SaveDataItem
				{
					op = "insert", objectId = "(new" + id + ")", objectType = "BRADALIN_data_dsm_software#", masterObjectType = "ServiceReq#", masterObjectId = Request,
					values = new SerializableDictionary<string, object> { ["Name"] = soft.Name, ["DSMSoftwareType"] = soft.DSMSoftwareType, ["DSMId"] = soft.DSMId, ["Bradalin_def_dsm_software_RecID"] = soft.RecId }
				};
			}
			data["(param)"] = new SaveDataItem
			{
				op = "insert", objectId = "(param)", objectType = "FRS_data_dsm_inst_params#", masterObjectType = "BRADALIN_data_dsm_software#", masterObjectId = "(new47000000000000000000000000000003)",
				values = new SerializableDictionary<string, object> { ["Name"] = "Gateway", ["ParameterType"] = "Text", ["TextValue"] = gateway }
			};

			var response = SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());

			Assert.True(response.status == "OK", response.errors?.GetMessageText());
			var rows = TreeGridFieldController.GetTreeGridFieldData("ServiceReq#", Request, new TreeGridConfig { CurrentBranchLabel = "Installed" }, session);
			// newObjectIds turns a placeholder into the RecId the batch assigned.
			string vpn = response.newObjectIds["(new47000000000000000000000000000003)"];
			Assert.Contains(rows, r => r["RecId"] == vpn && r["Name"] == "VPN Client" && r["ParentRecId"] == "currentTree");
			Assert.Contains(rows, r => r["RecId"] == response.newObjectIds["(new47000000000000000000000000000001)"] && r["Name"] == "Office Set" && r["ParentRecId"] == "currentTree");
			Assert.Contains(rows, r => r["ParentRecId"] == vpn && r["Name"] == "Gateway" && r["Value"] == gateway);
		}

		[Fact]
		public void SelectingSoftwareThatIsNotDefinedIsRefused()
		{
			// Assert.Throws needs this exact type, so an unknown id fails with a plain Exception
			// carrying this message.
			var e = Assert.Throws<Exception>(() => BradalinDsmSoftwareProfile.getDsmSoftwareAndParameters("47000000000000000000000000000099", WorkspaceSession.Admin()));
			Assert.Equal("No DSM Software found.", e.Message);
		}
	}
}

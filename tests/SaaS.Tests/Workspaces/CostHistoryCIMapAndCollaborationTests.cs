/*
 * Tests exercise the cost-history roll-up, the CI map, announcement saving, the IPCM configuration
 * and Social IT groups against an Admin session from RecordSession. xUnit creates a new instance
 * for each test, so each test gets its own _run suffix, and the ids and names built from it do not
 * clash across runs. Each test removes its rows in finally, through Delete or the controllers.
 * AddServiceWithPC inserts two CI rows and a link between them, and RemoveServiceWithPC deletes
 * that link and both rows, so the two are called as a pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.Tests.Records;
using SaaS.WebUI.IPCM;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.SocialIT;
using Xunit;

namespace SaaS.Tests.Workspace
{
	/// <summary>The CI map's blocks (CIMap.asmx GetCIMap), a child CI's cost history rolled up into its parent (CostController.asmx RunCostHistory),
	/// a new self-service announcement saved as the web client saves it, Social IT groups and workspace data,
	/// the tenant's IPCM configuration; 93-collab.sql.</summary>
	public class CostHistoryCIMapAndCollaborationTests
	{
		/// <summary>
		/// Eight upper-case hex characters from a new Guid.
		/// </summary>
		private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

		/// <summary>
		/// Pads with '0' up to 32 characters. For example, with _run = 1A2B3C4D, Id("SVC") is
		/// "SVC1A2B3C4D" followed by 21 zeros. A longer result is not cut.
		/// </summary>
		private string Id(string name) => (name + _run).PadRight(32, '0');

		/// <summary>
		/// Opens its own connection and deletes every row of the table whose field equals the
		/// value.
		/// </summary>
		private static void Delete(ISessionContext session, string table, string field, string value)
		{
			using (var connection = new Connection(session))
			using (var delete = new Delete(table) { Connection = connection })
			{
				delete.AddWhere(r => r.tf[field] == (DataValue)value);
				delete.Execute();
			}
		}

		[Fact]
		public void TheCostHistoryRollsAChildsCostItemsUpIntoItsParentByItsPercent()
		{
			var session = RecordSession.Admin();
			string cost = null;
			try
			{
				AddServiceWithPC(session);
				// a quarter of the PC's cost is the service's
				cost = CostController.AddCostItem(Id("PC"), "CI#", session);
				CostController.UpdateCostItem(cost, "Name", "Lease", session);
				CostController.UpdateCostItem(cost, "Cost", "80", session);
				// Sends 25 percent of the PC's cost to the service: 80 × 25% = 20, which is the
				// amount the service's history expects.
				CostController.UpdateRollUpPercent("CI#", Id("PC"), Id("SVC"), "25", session);

				// CostService.RunCostHistory("CI", true)
				CostController.CreateCostLineItems("CI#", null, "CINamedRelChild", session);

				// Joins columns 1 to 4 with ':'. The PC's 80 sits in the first amount column as
				// Direct, and the service's 20 sits in the second amount column as RolledUp.
				Assert.Equal(new[] { "Lease:80.0000:0.0000:Direct" }, CostController.GetCostHistoryItems("CI#", Id("PC"), session).Select(h => h[1] + ":" + h[2] + ":" + h[3] + ":" + h[4]));
				Assert.Equal(new[] { "Lease:0.0000:20.0000:RolledUp" }, CostController.GetCostHistoryItems("CI#", Id("SVC"), session).Select(h => h[1] + ":" + h[2] + ":" + h[3] + ":" + h[4]));
				// the service's own history again keeps what its child rolled up into it
				CostController.CreateCostLineItems("CI#", Id("SVC"), "CINamedRelChild", session);
				Assert.Equal(new[] { "Lease:0.0000:20.0000:RolledUp" }, CostController.GetCostHistoryItems("CI#", Id("SVC"), session).Select(h => h[1] + ":" + h[2] + ":" + h[3] + ":" + h[4]));
			}
			finally
			{
				// cost is still null if AddCostItem did not return, so there is no item to delete.
				if (cost != null)
				{
					CostController.DeleteCostItem(cost, session);
				}
				// Removes the expense lines of the cost item, and passes an empty string when
				// there was no item.
				Delete(session, "Bradalin_data_expense_line", "CostItemRecId", cost ?? "");
				RemoveServiceWithPC(session);
			}
		}

		[Fact]
		public void TheCostHistoryRollsAGrandchildsCostItemsUpOverEveryLevel()
		{
			var session = RecordSession.Admin();
			string cost = null;
			try
			{
				AddServiceWithPC(session);
				// a disk the PC depends on: half the disk's cost is the PC's, all the PC's the service's
				using (var connection = new Connection(session))
				using (var insert = new Insert("CI") { Connection = connection })
				{
					insert.SetValue("RecId", Id("DISK"));
					insert.SetValue("Name", "DISK" + _run);
					insert.SetValue("CIType", "Computer");
					insert.Execute();
				}
				// The disk becomes the PC's child under the same relationship id that links the PC
				// to the service.
				ServiceMapService.SaveNamedRelationshipSimple(session, Id("DISK"), Id("PC"), "45000000000000000000000000000001");
				cost = CostController.AddCostItem(Id("DISK"), "CI#", session);
				CostController.UpdateCostItem(cost, "Name", "Disk", session);
				CostController.UpdateCostItem(cost, "Cost", "900", session);
				CostController.UpdateRollUpPercent("CI#", Id("DISK"), Id("PC"), "50", session);
				// Traced: 900 × 50% = 450 goes to the PC, then 450 × 100% = 450 goes to the
				// service.
				CostController.UpdateRollUpPercent("CI#", Id("PC"), Id("SVC"), "100", session);

				// Runs the history for the disk alone, yet the service receives the disk's 450 as
				// RolledUp, so one run covers every level.
				CostController.CreateCostLineItems("CI#", Id("DISK"), "CINamedRelChild", session);
				Assert.Equal(new[] { "Disk:0.0000:450.0000:RolledUp" }, CostController.GetCostHistoryItems("CI#", Id("SVC"), session).Select(h => h[1] + ":" + h[2] + ":" + h[3] + ":" + h[4]));
			}
			finally
			{
				if (cost != null)
				{
					CostController.DeleteCostItem(cost, session);
				}
				Delete(session, "Bradalin_data_expense_line", "CostItemRecId", cost ?? "");
				// The disk's link is stored with the PC as its SourceID, so it is removed here
				// before the disk row.
				Delete(session, "CINamedRelLink", "SourceID", Id("PC"));
				Delete(session, "CI", "RecId", Id("DISK"));
				RemoveServiceWithPC(session);
			}
		}

		// the PC depends on the service: the service's child (CINamedRelChild)
		private void AddServiceWithPC(ISessionContext session)
		{
			// Each tuple gives an Id suffix and a CIType. Each insert uses its own connection.
			foreach (var ci in new[] { ("SVC", "Service"), ("PC", "Computer") })
			{
				using (var connection = new Connection(session))
				using (var insert = new Insert("CI") { Connection = connection })
				{
					insert.SetValue("RecId", Id(ci.Item1));
					insert.SetValue("Name", ci.Item1 + _run);
					insert.SetValue("CIType", ci.Item2);
					insert.Execute();
				}
			}
			// Links the PC to the service with the relationship id that the cost tests also use
			// for the disk.
			ServiceMapService.SaveNamedRelationshipSimple(session, Id("PC"), Id("SVC"), "45000000000000000000000000000001");
		}

		private void RemoveServiceWithPC(ISessionContext session)
		{
			// Removes the link first, then both CI rows.
			Delete(session, "CINamedRelLink", "SourceID", Id("SVC"));
			Delete(session, "CI", "RecId", Id("SVC"));
			Delete(session, "CI", "RecId", Id("PC"));
		}

		[Fact]
		public void TheCIMapReadsARelatedCIsDisplayNameAfterItsFields()
		{
			var session = RecordSession.Admin();
			try
			{
				AddServiceWithPC(session);
				// CIMap.asmx GetCIMap (CIEditor.buildMapLevel): type, name, description, subtype, then the display name
				var child = ServiceMapService.GetRelatedItemsSimple(Id("SVC"), session).Single();
				// The two nulls are the description and the subtype, which the insert leaves
				// unset.
				Assert.Equal(new object[] { "Computer", "PC" + _run, null, null, "PC" + _run }, child.AdditionalFields);
			}
			finally
			{
				RemoveServiceWithPC(session);
			}
		}

		[Fact]
		public void ANewAnnouncementIsSaved()
		{
			var session = RecordSession.Admin();
			// "(new1)" is a temporary id. The save maps it to the new RecId in newObjectIds.
			var data = new SerializableDictionary<string, SaveDataItem>
			{
				["(new1)"] = new SaveDataItem
				{
					op = "insert", objectId = "(new1)", objectType = "Announcement#",
					values = new SerializableDictionary<string, object> { ["Subject"] = "Badge readers " + _run, ["Body"] = "New badges from Monday.", ["ExpirationDate"] = "2020-01-31T00:00:00" }
				}
			};
			SaveAndActionResponse response = SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());
			// If the save reports errors, their message text becomes the assertion's message.
			Assert.True(response.errors == null || !response.errors.HasErrors(), response.errors?.GetMessageText());
			string recId = response.newObjectIds["(new1)"];
			try
			{
				using (var connection = new Connection(session))
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Announcement");
					query.AddField("Subject");
					query.AddWhere(r => r.tf["RecId"] == recId);
					// The subject is read back from the Announcement table by the new RecId.
					Assert.Equal("Badge readers " + _run, query.Select(r => r.tf["Subject"].FetchString()).Single());
				}
			}
			finally
			{
				Delete(session, "Announcement", "RecId", recId);
			}
		}

		[Fact]
		public void TheSavedIpcmConfigurationIsReadBackWithoutItsPasswords()
		{
			var session = RecordSession.Admin();
			// The current configuration is kept, so the finally block can save it back unchanged.
			IPCMConfiguration before = IPCMController.GetIPCMConfiguration(session);
			try
			{
				// as AdminAPI.asmx SaveIPCMConfiguration, then IPCMIntegration.asmx GetIPCMConfigurationWithoutPassword
				IPCMController.SaveIPCMConfiguration(session, new IPCMConfiguration { AdministratorName = "Tel " + _run, SIPConnect2IP = true, Port = 5060,
					Password = "S3cret!", ResetPwdPassword = "pw2", ServerHost = "ipcm.example.test", ServerPort = 8443 });
				IPCMConfiguration read = IPCMController.GetIPCMConfigurationWithoutPassword(session);
				// Every saved field comes back as it was, except both passwords, which come back
				// as empty strings.
				Assert.Equal(("Tel " + _run, true, 5060, "ipcm.example.test", 8443, "", ""),
					(read.AdministratorName, read.SIPConnect2IP, read.Port, read.ServerHost, read.ServerPort, read.Password, read.ResetPwdPassword));
				// The full read still returns the stored password.
				Assert.Equal("S3cret!", IPCMController.GetIPCMConfiguration(session).Password);
			}
			finally
			{
				IPCMController.SaveIPCMConfiguration(session, before);
			}
		}

		[Fact]
		public void ASocialGroupListsItsMembersAsTheyJoinAndLeave()
		{
			const string admin = "9E0E23752DDDD4A29C087F402AB51E48", user1 = "6079D45FF0700CEDB2729BB1B3CD26D9";
			var session = RecordSession.Admin();
			// as FeedsService.asmx CreateGroup, JoinGroup, GetGroups, GetGroupMemberships and LeaveGroup call it
			Group group = GroupController.InsertGroup(session, "Network team " + _run, "Switch and wifi", admin, false);
			try
			{
				// JoinGroup answers with the membership, which has to show the user as a member.
				Assert.True(GroupController.JoinGroup(session, group.RecId, user1).IsMember);
				// FeedsService.asmx GetWorkspaceData: the tenant's settings and every group
				Assert.Contains((IEnumerable<Group>)FeedController.GetWorkspaceData(session)["allGroups"], g => g.RecId == group.RecId);
				// Filtering by the run suffix, by the member and by "only mine" leaves exactly
				// this group.
				Assert.Equal(group.RecId, GroupController.GetGroups(session, new GroupFilter { ByName = _run, ByMemberId = user1, OnlyMine = true }).Single().RecId);
				// The creator is a member from the start, listed before the user who joined.
				Assert.Equal(new[] { "Admin", "User One" }, GroupController.GetMemberships(session, group.RecId).Select(p => p.DisplayName));
				// After the user leaves, only the creator's id is left.
				Assert.Equal(new[] { admin }, GroupController.LeaveGroup(session, group.RecId, user1).MemberIds);
				// A name made only of whitespace is refused with ArgumentException.
				Assert.Throws<ArgumentException>(() => GroupController.InsertGroup(session, " ", "no name", admin, false));
			}
			finally
			{
				// Member rows are removed before the group row.
				Delete(session, "SocialGroupMembers", "GroupId", group.RecId);
				Delete(session, "SocialGroups", "RecId", group.RecId);
			}
		}
	}
}

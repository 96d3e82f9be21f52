/*
 * Calls the helpers behind the REST and OData endpoints directly on the seeded data.
 * RetrieveDataHelper reads records by key, SaveBusinessObjectHelper creates them, and
 * ArchiveBusinessObjectHelper deletes them. MobileDeviceController clears a user's notifications,
 * RunAction runs a quick action, and UpdateBusinessObjectHelper links records and reads FusionLink
 * rows from either side of a relationship. Most tests create their own records first, so they
 * don't depend on each other's changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using DataLayer;
using SaaS.Tests.Records;
using SaaS.WebUI.RestAPI.Controllers;
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.RestApi
{
	public class BusinessObjectApiTests
	{
		/// <summary>
		/// The RecId of a seeded incident that the first test expects to carry IncidentNumber
		/// 10002.
		/// </summary>
		private const string SeededIncident = "F235FE5CEEBA04C80C3FEE09CF89C53C";
		/// <summary>
		/// The employee RecIds to which the notification test attaches its notifications.
		/// </summary>
		private const string User1 = "6079D45FF0700CEDB2729BB1B3CD26D9";
		private const string AdminEmployee = "9E0E23752DDDD4A29C087F402AB51E48";

		[Fact]
		public void GetByKeyAnswersTheIncidentOfThatRecId()
		{
			var session = RecordSession.Admin();

			// what the OData GET incidents('RecId') asks for: a rule RecId = key without a condition type
			var incident = new RetrieveDataHelper().GetBusinessObjectInstance(session, "Incident", SeededIncident, null);

			// RecId comes back as a string value of the field list.
			Assert.Equal(SeededIncident, (string)incident.FieldValues.Single(f => f.Name == "RecId").Value);
			// The value is compared as text, so the test does not depend on the numeric type the
			// field arrives in.
			Assert.Equal("10002", incident.FieldValues.Single(f => f.Name == "IncidentNumber").Value?.ToString());
		}

		[Fact]
		public void TheContractCIAnswersByItsKeyAsAContract()
		{
			var session = RecordSession.Admin();

			// GET cis('<the contract of 48-ipcm2.sql>'): the group's record names its member by its CIType
			var contract = new RetrieveDataHelper().GetBusinessObjectInstance(session, "CI", "480000000000000000000000000000D1", null);

			// Asked for a "CI", the record answers with the table of its member type.
			Assert.Equal("CI#Contract", contract.TableRef);
			Assert.Equal("Office suite agreement", contract.FieldValues.Single(f => f.Name == "Name").Value);
		}

		[Fact]
		public void DeleteRemovesTheIncident()
		{
			var session = RecordSession.Admin();
			var created = new SaveBusinessObjectHelper().CreateObject(session, new ObjectCommandData
			{
				ObjectType = "Incident#",
				Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Subject", Value = "Delete me" } }
			});
			// The new incident's RecId is read from the returned field list, and the rest of the
			// test uses it as its key.
			string recId = (string)created.obj.FieldValues.Single(f => f.Name == "RecId").Value;

			// A FarmServer instance is found by name in the ManagementInstance assembly and
			// created even if its constructor is not public. It is installed before the delete and
			// remains in place for later code in this process.
			SaaS.WebUI.Management.ManagementInstance.SetImpl((SaaS.WebUI.Management.IManagement)System.Activator.CreateInstance(typeof(SaaS.WebUI.Management.ManagementInstance).Assembly.GetType("SaaS.WebUI.Management.FarmServer"), true));
			var deleted = new ArchiveBusinessObjectHelper().DeleteObject(session, "Incident", recId);

			// exceptionReason becomes the failure text when the delete does not report "Success".
			Assert.True(deleted.status == "Success", deleted.exceptionReason);
			// A deleted record reads back as null.
			Assert.Null(new RetrieveDataHelper().GetBusinessObjectInstance(session, "Incident", recId, null));
		}

		[Fact]
		public void DeleteUserNotificationsClearsTheSignedInUsersNotificationsOnly()
		{
			var admin = RecordSession.Admin();
			// Creates a notification linked to the given employee through dallelix_EmpLink and
			// returns its RecId.
			string NewNotification(string employeeRecId) => (string)new SaveBusinessObjectHelper().CreateObject(admin, new ObjectCommandData
			{
				ObjectType = "dallelix_PushNotificationCorner#",
				Fields = new List<ObjectCommandDataFieldValue>
				{
					new ObjectCommandDataFieldValue { Name = "dallelix_Message", Value = "Incident 10002 was resolved" },
					new ObjectCommandDataFieldValue { Name = "dallelix_EmpLink", Value = employeeRecId }
				}
			}).obj.FieldValues.Single(f => f.Name == "RecId").Value;
			string[] user1s = { NewNotification(User1), NewNotification(User1) };
			string admins = NewNotification(AdminEmployee);
			// A self-service session for User1 on the admin's session id, so the controller acts
			// as User1.
			var user1 = new SaaS.WebUI.SessionContext(new SessionInfo("localhost", admin.SessionId(), "User1", new MetaDataDefinition.SecondaryKeyInfo { Role = "SelfService" }));

			// DELETE api/odata/mobiledevice/dallelix_PushNotificationCorners/DeleteNotification as User1
			var controller = new MobileDeviceController { Request = new HttpRequestMessage(HttpMethod.Delete, "http://localhost/api/odata/mobiledevice/dallelix_PushNotificationCorners/DeleteNotification"), Configuration = new HttpConfiguration() };
			// The request properties carry the data source and the session, which the controller
			// reads instead of a routed request.
			controller.Request.Properties["ODataDataSource"] = "dallelix_PushNotificationCorner";
			controller.Request.Properties[SaaS.WebUI.ContextConst.SessionContext] = user1;
			// ExecuteAsync is waited on synchronously through Result.
			var response = controller.DeleteUserNotifications().ExecuteAsync(CancellationToken.None).Result;

			Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
			// Both of User1's notifications are gone, but the admin's remains, so only the
			// caller's own notifications are deleted.
			Assert.All(user1s, recId => Assert.Null(new RetrieveDataHelper().GetBusinessObjectInstance(admin, "dallelix_PushNotificationCorner", recId, null)));
			Assert.NotNull(new RetrieveDataHelper().GetBusinessObjectInstance(admin, "dallelix_PushNotificationCorner", admins, null));
		}

		[Fact]
		public void ExecuteQuickactionRunsTheEscalateActionOnTheIncident()
		{
			var session = RecordSession.Admin();
			var created = new SaveBusinessObjectHelper().CreateObject(session, new ObjectCommandData
			{
				ObjectType = "Incident#",
				Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Subject", Value = "Escalate me" } }
			});
			string recId = (string)created.obj.FieldValues.Single(f => f.Name == "RecId").Value;

			// what api/rest/ExecuteQuickaction/{recId}/{quickactionId} runs: the seeded UpdateObject action "Escalate incident"
			var response = RunAction.Run("3f2b7c1d-8e4a-4b6c-9d0e-1a2b3c4d5e6f", recId, session, new ExecuteAction(), null);

			// If errors or errorMessages is null, the lifted comparison null > 0 is false, so the
			// assertion passes when nothing reports an error and fails only when there is at least
			// one message.
			Assert.False(response.errors?.errorMessages?.Count > 0);
			var incident = new RetrieveDataHelper().GetBusinessObjectInstance(session, "Incident", recId, null);
			// The action is expected to set the incident's Priority to 1.
			Assert.Equal("1", incident.FieldValues.Single(f => f.Name == "Priority").Value?.ToString());
		}

		[Fact]
		public void NavigatingALinkTableRelationshipReadsItsFusionLinksFromEitherSide()
		{
			var session = RecordSession.Admin();
			// what GET changes('<id>')/CIAssociatedChange and cis('<id>')/CIAssociatedChange decide (BusinessObjectController.GetNavigation):
			// no foreign key for the link-table relationship, so its FusionLink rows, read from the side it is asked from
			Assert.Empty(UpdateBusinessObjectHelper.GetLinkFeildNameByRelationId("CIAssociatedChange", "Change", session));
			// Read from the CI side, the relationship is expected to count as reversed, as the
			// later assertion requires.
			bool fromCi = UpdateBusinessObjectHelper.isRelationShipReverse("CIAssociatedChange", "CI", session);

			// From the change side, the reverse flag is computed for "Change" itself before the
			// query.
			var cis = UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(session, "CIAssociatedChange", "Change", "C34BE4CFA15C5B7C3A350B791A9F86DF",
				UpdateBusinessObjectHelper.isRelationShipReverse("CIAssociatedChange", "Change", session));
			var changes = UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(session, "CIAssociatedChange", "CI", "8486F85660BC26FD26E1F6DDC07BDF70", fromCi);

			Assert.True(fromCi);
			// Read from the change side, exactly one CI comes back.
			Assert.Equal(new[] { "8486F85660BC26FD26E1F6DDC07BDF70" }, cis); // change 30001 -> SRV-MAIL (34-cm.sql)
			// Contains is used because other changes may also link to this CI.
			Assert.Contains("C34BE4CFA15C5B7C3A350B791A9F86DF", changes);
		}

		[Fact]
		public void NavigatingANamedRelationshipReadsItsOwnLinkTableFromBothEnds()
		{
			var session = RecordSession.Admin();
			string NewComputer(string name) => (string)new SaveBusinessObjectHelper().CreateObject(session, new ObjectCommandData
			{
				ObjectType = "CI#Computer",
				Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Name", Value = name } }
			}).obj.FieldValues.Single(f => f.Name == "RecId").Value;
			// Two new computers, so the link below is between records no other test touches.
			string hub = NewComputer("Navigation hub"), printer = NewComputer("Navigation printer");

			// what POST cis('<hub>')/CINamedRel('<printer>')/$ref writes (a row of CINamedRelLink), then GET cis('<id>')/CINamedRel reads from either end
			var linked = new UpdateBusinessObjectHelper().UpdateBusinessObject(session, session.SessionKey(), session.ApplicationID(), new ObjectCommandData
			{
				ObjectId = hub,
				ObjectType = "CI#",
				LinkToExistent = new List<LinkEntry> { new LinkEntry { Action = "link", RelationshipName = "CINamedRel", RelatedObjectId = printer } }
			}, "link");
			// Both ends are CIs, so one reverse flag serves the queries from either end.
			bool isReverse = UpdateBusinessObjectHelper.isRelationShipReverse("CINamedRel", "CI", session);

			Assert.Equal("Success", linked.status);
			// From the hub the printer is found, and from the printer the hub, each as the only
			// entry.
			Assert.Equal(new[] { printer }, UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(session, "CINamedRel", "CI", hub, isReverse));
			Assert.Equal(new[] { hub }, UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(session, "CINamedRel", "CI", printer, isReverse));
		}

		[Fact]
		public void LinkingAnOfferingToACategoryWritesTheMappedLinkTableAndUnlinkingRemovesIt()
		{
			var session = RecordSession.Admin();
			// The RecId of a seeded offering that the category is linked to and unlinked from.
			const string newLaptop = "5E000000000000000000000000000001";
			// A fresh category with a unique name, so the link and unlink act on a record of this
			// run only.
			var category = (string)new SaveBusinessObjectHelper().CreateObject(session, new ObjectCommandData
			{
				ObjectType = "ServiceReqCategory#",
				Fields = new List<ObjectCommandDataFieldValue> { new ObjectCommandDataFieldValue { Name = "Name", Value = "Link test category " + ODB.NewGuid() } }
			}).obj.FieldValues.Single(f => f.Name == "RecId").Value;
			// what POST and DELETE servicereqtemplates('<offering>')/ServiceReqTemplateCategory('<category>')/$ref hand the helper
			ObjectCommandData Link(string action) => new ObjectCommandData
			{
				ObjectId = newLaptop,
				ObjectType = "ServiceReqTemplate#",
				LinkToExistent = new List<LinkEntry> { new LinkEntry { Action = action, RelationshipName = "ServiceReqTemplateCategory", RelatedObjectId = category } }
			};

			var linked = new UpdateBusinessObjectHelper().UpdateBusinessObject(session, session.SessionKey(), session.ApplicationID(), Link("link"), "link");
			var categories = UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(session, "ServiceReqTemplateCategory", "ServiceReqTemplate", newLaptop, false);
			// The same helper unlinks when the entry's action is "unlink", even though the last
			// argument stays "link".
			new UpdateBusinessObjectHelper().UpdateBusinessObject(session, session.SessionKey(), session.ApplicationID(), Link("unlink"), "link");

			Assert.Equal("Success", linked.status);
			Assert.Contains(category, categories);
			// Read again after the unlink, the category no longer appears among the offering's
			// categories.
			Assert.DoesNotContain(category, UpdateBusinessObjectHelper.GetFusionLinkObjectQuery(session, "ServiceReqTemplateCategory", "ServiceReqTemplate", newLaptop, false));
		}
	}
}

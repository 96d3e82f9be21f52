/*
 * Tests call the quick-action, shelf, component-state, workspace-search and currency code directly
 * with Admin sessions on the seeded tenant. They compare the results with seeded rows or with rows
 * the test itself creates. Names created by a test carry eight hex characters from a new Guid, so
 * runs against the same database do not match each other's rows. Items flattens ActionGroup
 * entries, so a test can look for an action whether it is listed on its own or inside a category
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Financial;
using DataLayer.Mapping;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Action;
using SaaS.WebUI.MyShelf;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Workspace
{
	public class WorkspaceJobTests
	{
		/// <summary>
		/// RecId of the seeded incident whose Subject the template test expects.
		/// </summary>
		private const string SeededIncident = "50B079B08A39BD7FF7F964E9E32FAFF3";

		/// <summary>
		/// Flattens one level only: each group is replaced by its Items, and other entries stay as
		/// they are. Groups nested inside a group are not opened.
		/// </summary>
		private static List<ActionListItem> Items(List<ActionListItem> list) =>
			list.SelectMany(a => a is ActionGroup g ? g.Items : new List<ActionListItem> { a }).ToList();

		[Fact]
		public void IncidentQuickActionsAreListedUnderTheirCategory()
		{
			var session = WorkspaceSession.Admin();

			// what the workspace's toolbar (ObjectToolbarDef.ReadObjectActions) asks for
			var list = QuickActionsController.GetQuickActionsList("Incident#", "exceptTemplates", true, "Admin", false, false, session);

			// Single fails unless there is exactly one entry named Integration, and the cast
			// requires it to be a group.
			var group = (ActionGroup)list.Single(a => a.Name == "Integration");
			Assert.Contains(group.Items, a => a.Name == "Notify incident listener" && a.ObjectId == "Incident#");
			Assert.Contains(group.Items, a => a.Name == "Forward to incident listener");
		}

		[Fact]
		public void QuickActionsFoundByKeywordsAreOnlyOfTheTypeAskedFor()
		{
			var session = WorkspaceSession.Admin();

			// what api/rest/GetQuickActionsByKeywords/Incident/incident/UpdateObject asks for
			var found = Items(QuickActionsController.GetQuickActionsByKeywords("Incident#", null, "Admin", true, true, "incident", session, QuickActionType.UpdateObject));

			Assert.Contains(found, a => a.Name == "Escalate incident");
			// Every result's ActionType has to equal the enum's name, UpdateObject.
			Assert.All(found, a => Assert.Equal(QuickActionType.UpdateObject.ToString(), a.ActionType));
		}

		[Fact]
		public void AnActionPublishedToAnotherRoleIsHiddenUnlessHiddenOnesAreAsked()
		{
			var session = WorkspaceSession.Admin();
			string name = "Self-service only " + Guid.NewGuid().ToString("N").Substring(0, 8);
			QuickActionsController.CreateQuickAction(new UpdateObjectActionMetaData
			{
				Name = name, TableRef = "Incident#", ActionType = QuickActionType.UpdateObject.ToString(),
				RoleScopes = new List<string> { "SelfService" }, FieldValues = new List<FieldValue>()
			}, null, session);

			// The two lists differ only in the fifth argument. True also returns actions that are
			// scoped to roles other than Admin.
			var shown = Items(QuickActionsController.GetQuickActionsList("Incident#", "", true, "Admin", false, false, session));
			var all = Items(QuickActionsController.GetQuickActionsList("Incident#", "", true, "Admin", true, false, session));

			Assert.DoesNotContain(shown, a => a.Name == name);
			Assert.Contains(all, a => a.Name == name);
		}

		[Fact]
		public void QuickActionsByTypeAreListedWithWhoMadeAndChangedThemAndWhen()
		{
			// IPCMService / QuickActionsService GetAllQuickActionsByType
			var session = WorkspaceSession.Admin();
			string name = "Reopen " + Guid.NewGuid().ToString("N").Substring(0, 8);
			// CreateQuickAction returns the new action's id, which the finally block uses to
			// delete it.
			string id = QuickActionsController.CreateQuickAction(new UpdateObjectActionMetaData
			{
				Name = name, TableRef = "Problem#", ActionType = QuickActionType.UpdateObject.ToString(), FieldValues = new List<FieldValue>()
			}, null, session);
			try
			{
				var made = QuickActionsController.GetActionDefinition(id, session);
				var listed = WorkflowController.GetAllQuickActionsByType("Problem#", QuickActionType.UpdateObject.ToString(), session).Single(a => a.Name == name);
				// Compares creator, creation time and modifier together in one assertion, with the
				// listed creation time equal to the stored one.
				Assert.Equal(new object[] { "Admin", made.CreatedDateTime, "Admin" }, new object[] { listed.CreatedBy, listed.CreatedDateTime, listed.ModifiedBy });
				// The modified time may be at most one second earlier than the creation time.
				Assert.True(listed.ModifiedDateTime >= made.CreatedDateTime.Value.AddSeconds(-1));
				// Asking for the SendEmail type does not list this UpdateObject action.
				Assert.DoesNotContain(WorkflowController.GetAllQuickActionsByType("Problem#", QuickActionType.SendEmail.ToString(), session), a => a.Name == name);
			}
			finally
			{
				QuickActionsController.DeleteAction(id, session);
			}
		}

		[Fact]
		public void ATemplateMadeFromAnIncidentCarriesItsSubject()
		{
			var session = WorkspaceSession.Admin();

			// Creates a template from the seeded incident, owned by Admin, and returns its id.
			string id = QuickActionsController.CreateTemplateActionFromObject("Incident#", SeededIncident, "Admin", session);

			var template = (TemplateItemActionMetaData)QuickActionsController.GetActionDefinition(id, session);
			Assert.Equal("Admin", template.OwnerId);
			// The field value is kept as an expression whose text is the subject wrapped in double
			// quotes.
			Assert.Contains(template.FieldValues, v => v.FieldName == "Subject" && v.ExpressionText == "\"Printer on floor 2 does not print\"");
			// In the templates-only show mode, the new template is found by its ActionId, parsed
			// back into a Guid.
			Assert.Contains(Items(QuickActionsController.GetQuickActionsList("Incident#", QuickActionsController.ShowModeOnlyTemplates, true, "Admin", false, false, session)),
				a => a.ActionId == Guid.Parse(id));
		}

		[Fact]
		public void ATemplateOfAMissingRecordIsRefused()
		{
			var session = WorkspaceSession.Admin();

			Assert.Throws<ArgumentException>(() => QuickActionsController.CreateTemplateActionFromObject("Incident#", "00000000000000000000000000000000", "Admin", session));
		}

		[Fact]
		public void AComponentStateSavedIsLoadedBack()
		{
			var session = WorkspaceSession.Admin();
			// A name that is unique per run, so the state read back cannot come from an earlier
			// run.
			string name = "Incident#:gridToolbar:" + Guid.NewGuid().ToString("N");

			StateManager.SaveComponentState(session, name, "{\"order\":[2,1]}");

			// GetComponentState returns a dictionary keyed by component name. The JSON text comes
			// back unchanged.
			Assert.Equal("{\"order\":[2,1]}", StateManager.GetComponentState(session, name)[name]);
		}
	
		[Fact]
		public void AnIncidentPutOnTheShelfIsListedOnceAndCanBeRemoved()
		{
			var session = WorkspaceSession.Admin();
			const string incident = "F46F4DCACD45565A33E247E71CA7C932";

			// The first add returns the ids it actually added. The second add returns none,
			// because the incident is already on the shelf.
			var added = MyShelfController.AddObjectsToShelf(session, "Incident#", new List<string> { incident }, ShelfObjectType.Recent);
			var again = MyShelfController.AddObjectsToShelf(session, "Incident#", new List<string> { incident }, ShelfObjectType.Recent);
			var item = MyShelfController.GetMyShelfItems(session, new PagingInfo { PageSize = 50 }, ShelfObjectType.Recent).data
				.Single(i => i.ShelfObjectId == incident);

			Assert.Equal(new[] { incident }, added);
			Assert.Empty(again);
			Assert.Equal("Incident", item.ShelfObjectCategory);
			// The shelf item is deleted by its own RecId, not by the incident's id.
			Assert.True(MyShelfController.DeleteMyShelfItem(session, item.RecId).Success);
			Assert.DoesNotContain(MyShelfController.GetMyShelfItems(session, new PagingInfo { PageSize = 50 }, ShelfObjectType.Recent).data, i => i.ShelfObjectId == incident);
		}

		[Fact]
		public void TheServiceRequestWorkspaceListsItsPriceAsACurrencyField()
		{
			var session = WorkspaceSession.Admin();

			// the search data of Workspace.GetWorkspaceData: its field tree takes the request's Price, a Money field
			var search = WorkspaceDef.GetWorkspaceSearchData("ServiceReq#", "ServiceReq.Grid", session);

			// The search data's field tree is built for the ServiceReq# table.
			Assert.Equal("ServiceReq#", search.fieldsTreeData.TableDef.TableRef);
			// The Price field is reported with the Currency data type.
			Assert.Equal("Currency", search.fieldsTreeData.TableDef.Fields.Single(f => f.MetaData.FieldName == "Price").DataType);
		}

		[Fact]
		public void ACostItemsCostIsSetApartFromItsPrice()
		{
			var session = WorkspaceSession.Admin();
			// The cost starts empty, and the price is 5 EUR.
			var item = new TransactionRecord { Cost = new CurrencyField(), Price = new CurrencyField(5m, "EUR", session) };

			// Only the cost changes. The asserts below check that the price keeps both its value
			// and its currency.
			item.SetCost(12.5m, "USD", session);

			Assert.Equal(12.5m, item.Cost.Value);
			Assert.Equal("USD", item.Cost.Currency.CurrencyCode);
			Assert.Equal(5m, item.Price.Value);
			Assert.Equal("EUR", item.Price.Currency.CurrencyCode);
		}
	}
}

/*
 * Exercises the catalog controllers on seeded records: category and offering listings, submission
 * with parameters keyed by name or by parameter RecId, refusal of bad input and retired offerings,
 * approval, cancellation, drafts submitted as a bundle, workflow fulfilment and the per-user
 * request grid. Most tests go through the private Submit helper, which files each request for the
 * fixed requester as the admin, on a connection it opens and disposes around the one call. Several
 * checks use Contains or filter on known RecIds, so rows saved by the other tests cannot change
 * the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Controllers;
using WorkflowEngineStandIn;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// The catalog's jobs through its controllers on the records of 05-catalog.sql: browse, submit, save a draft, cancel and
	/// approve a request, and the rules they rest on.
	/// </summary>
	public class ServiceCatalogTests
	{
		/// <summary>
		/// Seeded offering RecIds used as subscription ids; as the tests below assert, the laptop
		/// offering needs approval, the software one does not, and the retired one can no longer be
		/// requested.
		/// </summary>
		private const string LaptopSubscription = "5B000000000000000000000000000001";
		private const string SoftwareSubscription = "5B000000000000000000000000000002";
		private const string RetiredSubscription = "5B000000000000000000000000000004";
		/// <summary>
		/// Requester for whom Submit files each request; the admin session does the submitting.
		/// </summary>
		private const string Requester = "E_TEST_REQUESTER";

		/// <summary>
		/// xUnit makes a new instance of the class for every test, so each test gets its own admin
		/// session object.
		/// </summary>
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		[Fact]
		public void BrowseListsPublishedOfferingsByCategoryAndPopularity()
		{
			var categories = ServiceReqCategoryController.GetCategoriesFlat(_admin, null, true).Select(c => c.strName).ToList();
			Assert.Contains("Laptops", categories);
			Assert.DoesNotContain("Telephony", categories);

			// _Top_ in place of a category id gives the popularity ranking; its first three
			// entries must come in exactly this order, and Desk Phone must not appear even with
			// ten places asked for.
			var top = ServiceReqTemplateController.GetSubscriptionsList("_Top_", "", 10, _admin).Select(t => t.strName).ToList();
			Assert.Equal(new[] { "Software Installation", "New Laptop", "Network Access" }, top.Take(3));
			Assert.DoesNotContain("Desk Phone", top);

			// Searching the hardware category for lap: every hit must contain lap in its name in
			// any letter case, and the seeded laptop offering must be among the hits.
			var hardware = ServiceReqTemplateController.GetSubscriptionsList("CA000000000000000000000000000001", "lap", 10, _admin);
			Assert.Contains(LaptopSubscription, hardware.Select(t => t.strSubscriptionId));   // with the copies other tests save as
			Assert.All(hardware, t => Assert.Contains("lap", t.strName, StringComparison.OrdinalIgnoreCase));
		}

		[Fact]
		public void SubmittedRequestStandsWithItsParametersAndStartsFulfilment()
		{
			// Version is not given here, so the check on it below expects the parameter's default,
			// latest, to be stored.
			var result = Submit(SoftwareSubscription, new Dictionary<string, object> { { "SoftwareName", "Editor 7" } });

			Assert.True(result.IsSuccess, result.ErrorText);
			// The request is read back on a new connection, so the checks see what was stored
			// rather than the returned object.
			using (var connection = new Connection(_admin))
			{
				var request = ServiceReqController.GetServiceRequest(result.strRequestRecId, connection, _admin);
				// The software offering has no approval step, so the request is Active at once,
				// with fulfilment plan type None.
				Assert.Equal(ServiceReqController.StatusActive, request.strStatus);
				Assert.Equal("None", request.strFulfillmentPlanType);
				Assert.Equal("Editor 7", request.lstParameters.Single(p => p.strName == "SoftwareName").strValue);
				Assert.Equal("latest", request.lstParameters.Single(p => p.strName == "Version").strValue);
			}

			// a form (OBTATECIntegration.SubmitRequest) names each parameter par-<its RecId>, a validated one's value record par-<RecId>-recId
			var byRecId = Submit(SoftwareSubscription, new Dictionary<string, object> { { "par-9A000000000000000000000000000004", "Editor 8" },
				{ "par-9A000000000000000000000000000004-recId", "" }, { "par-9A000000000000000000000000000005", "8.1" } });
			Assert.True(byRecId.IsSuccess, byRecId.ErrorText);
			// Keys in the par-RecId form must be stored under the parameters' names, the same as
			// when the names are given directly.
			var stored = byRecId.ServiceRequests[0].lstParameters;
			Assert.Equal("Editor 8", stored.Single(p => p.strName == "SoftwareName").strValue);
			Assert.Equal("8.1", stored.Single(p => p.strName == "Version").strValue);
		}

		[Fact]
		public void EmptyRequiredParameterOrRetiredOfferingIsRefused()
		{
			// A value of a single space counts as empty for the required parameter, and the error
			// names it by its label.
			var empty = Submit(SoftwareSubscription, new Dictionary<string, object> { { "SoftwareName", " " } });
			Assert.False(empty.IsSuccess);
			Assert.Contains("Software name", empty.ErrorText);

			// The retired offering is refused even with no parameters at all.
			Assert.False(Submit(RetiredSubscription, new Dictionary<string, object>()).IsSuccess);
			// An unknown parameter, Colour, fails the submission although the required one is set.
			Assert.False(Submit(SoftwareSubscription, new Dictionary<string, object> { { "SoftwareName", "x" }, { "Colour", "red" } }).IsSuccess);
		}

		[Fact]
		public void RequestNeedingApprovalWaitsThenIsApprovedOnce()
		{
			var result = Submit(LaptopSubscription, new Dictionary<string, object> { { "Justification", "old one broke" } });
			// The laptop offering needs approval, so submission stops at WaitingForApproval
			// instead of Active.
			Assert.Equal(ServiceReqController.StatusWaitingForApproval, result.ServiceRequests[0].strStatus);

			var approved = ServiceReqController.ApproveRequest(result.strRequestRecId, true, "ok", _admin, () => null);

			Assert.Equal(ServiceReqController.StatusActive, approved.strStatus);
			// A second decision, even a rejection, throws InvalidOperationException, so a request
			// is decided only once.
			Assert.Throws<InvalidOperationException>(() => ServiceReqController.ApproveRequest(result.strRequestRecId, false, "late", _admin, () => null));
		}

		// OBTATECIntegration.SubmitRequest submits with a delayed fulfilment, then fulfils the request at once
		[Fact]
		public void FulfillingARequestThatWaitsForApprovalLeavesItToItsApproval()
		{
			HEAT.ServiceCatalog.Models.ServiceReq.ServiceRequestResult result;
			// Unlike Submit, this passes true in the eleventh argument, the delayed fulfilment the
			// comment above the test names, and then calls Fulfill itself.
			using (var connection = new Connection(_admin))
				result = ServiceReqController.SubmitRequestForUser(LaptopSubscription, null, new Dictionary<string, object> { { "Justification", "via SOAP" } }, null, null,
					Requester, null, null, null, null, true, false, connection, _admin, () => null, null, null, null);

			FulfillmentController.Fulfill(result.strRequestRecId, _admin, () => null, null, null, false);

			// Fulfill must not move a request that waits for approval: the status read back is
			// unchanged, and the approval afterwards still makes it Active.
			using (var connection = new Connection(_admin))
				Assert.Equal(ServiceReqController.StatusWaitingForApproval, ServiceReqController.GetServiceRequest(result.strRequestRecId, connection, _admin).strStatus);
			Assert.Equal(ServiceReqController.StatusActive, ServiceReqController.ApproveRequest(result.strRequestRecId, true, "ok", _admin, () => null).strStatus);
		}

		[Fact]
		public void RequestIsCancelledOnlyWhileOpen()
		{
			var result = Submit(LaptopSubscription, new Dictionary<string, object> { { "Justification", "new hire" } });

			// A fresh laptop request waits for approval and is still open, so the first cancel
			// returns true; the second returns false because the request is no longer open.
			Assert.True(ServiceReqController.CancelRequestByQuickAction(result.strRequestRecId, _admin, () => null));
			Assert.False(ServiceReqController.CancelRequestByQuickAction(result.strRequestRecId, _admin, () => null));
		}

		[Fact]
		public void SavedDraftIsListedForItsUserAndSubmittedWithTheBundle()
		{
			// A self-service user, so its drafts can be checked against the admin's list.
			var user = new CatalogSession("User1", "SelfService");
			// A null request id makes SaveRequest create a new draft, whose RecId comes back in
			// strRequestRecId.
			var draft = ServiceReqController.SaveRequest(null, SoftwareSubscription, new Dictionary<string, object> { { "SoftwareName", "Viewer" } }, null, null, true, user,
				null, () => null);

			Assert.Contains(draft.strRequestRecId, DraftController.GetServiceRequestDrafts(user, true).Select(d => d.strRecId));
			// The admin's list must not show the other user's draft, despite the admin role.
			Assert.DoesNotContain(draft.strRequestRecId, DraftController.GetServiceRequestDrafts(_admin).Select(d => d.strRecId));

			// Submitting a bundle of the one draft gives exactly one request, Active, and removes
			// it from the user's drafts.
			var bundle = ServiceReqController.SubmitBundleRequest(new List<string> { draft.strRequestRecId }, user, () => null, null, null, null);
			Assert.Equal(ServiceReqController.StatusActive, Assert.Single(bundle.ServiceRequests).strStatus);
			Assert.DoesNotContain(draft.strRequestRecId, DraftController.GetServiceRequestDrafts(user).Select(d => d.strRecId));
		}

		[Fact]
		public void WorkflowFulfilmentRunsTheOfferingsWorkflowOnTheRequest()
		{
			// This offering is fulfilled by a workflow; ProcessEvents must report at least one
			// event processed before the instance can be checked.
			var result = Submit("5B000000000000000000000000000003", new Dictionary<string, object> { { "System", "CRM" } });
			Assert.True(WorkflowEngine.ProcessEvents(_admin) >= 1);

			using (var query = new Query { Connection = new Connection(_admin) })
			{
				query.AddFields("WorkflowDefinitionLink_RecID", "Status");
				query.AddTable(SaaS.WebUI.BPE.WorkflowController.WorkflowInstanceTable);
				query.AddWhere(r => r.tf["ReferenceLink_RecID"] == result.strRequestRecId);
				// Status and definition are joined as id|status so that one comparison checks that
				// exactly one instance exists, of the expected definition, and that it completed.
				Assert.Equal("WF000000000000000000000000000001|Completed", query.Select(r => r.tf["WorkflowDefinitionLink_RecID"].FetchString() + "|" + r.tf["Status"].FetchString()).Single());
			}
		}

		[Fact]
		public void MyRequestsListsOnlyTheSignedInUsersRequests()
		{
			var user = new CatalogSession("User1", "SelfService");
			Func<ISessionContext, string> submit = s => ServiceReqController.SubmitRequest(SoftwareSubscription, null, new Dictionary<string, object> { { "SoftwareName", "Mine" } },
				null, null, s, () => null, null, null, null).strRequestRecId;
			// Both the user and the admin submit the same offering, so each has a request the
			// other's list can be checked against.
			string mine = submit(user), admins = submit(_admin);
			// as GetMyRequests lists them: the grid MyServiceRequests, whose condition is ProfileLink_RecID = $(CurrentUserRecId())
			Func<ISessionContext, List<string>> myRequests = s => Newtonsoft.Json.Linq.JObject.Parse(new SaaS.WebUI.Handlers.GridData2(
				new SaaS.WebUI.Handlers.GridParams { GridDefName = "MyServiceRequests", PageSize = 500 }, s).GetRows())["rows"].Select(r => (string)r["f4"]).ToList();

			Assert.Contains(mine, myRequests(user));
			Assert.DoesNotContain(admins, myRequests(user));
			// Filtered to the two RecIds, the admin's list must hold only the admin's own request,
			// because the grid filters on the signed-in user whatever the role.
			Assert.Equal(new[] { admins }, myRequests(_admin).Where(id => id == admins || id == mine));
		}

		/// <summary>
		/// Passes false where the approval-delay test passes true, so fulfilment follows the
		/// offering's own rules at submission.
		/// </summary>
		private HEAT.ServiceCatalog.Models.ServiceReq.ServiceRequestResult Submit(string subscriptionId, Dictionary<string, object> parameters)
		{
			using (var connection = new Connection(_admin))
			{
				return ServiceReqController.SubmitRequestForUser(subscriptionId, null, parameters, null, null, Requester, null, null, null, null, false, false,
					connection, _admin, () => null, null, null, null);
			}
		}
	}
}

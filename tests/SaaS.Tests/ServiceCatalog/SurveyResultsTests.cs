/*
 * Reads survey results for a record given by its object type and RecId. The first test checks a
 * seeded request with two answers in question order, a request with none, and that an empty object
 * type throws ArgumentException. The second inserts a survey session with one result, shows that
 * it is not listed for an incident until a link from the session to the incident is committed in
 * an internal services session, and then finds it. The third submits a workflow-fulfilled request,
 * runs the queued workflow events and reads the request's workflow definitions with their
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Controllers;
using SaaS.WebUI.src;
using WorkflowEngineStandIn;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// Surveys: the questions and answers of the survey responses sent for a request (16-catalog2.sql), in question order.
	/// </summary>
	public class SurveyResultsTests
	{
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		[Fact]
		public void ResultsOfARequestAreListedInQuestionOrder()
		{
			// Object types are passed with a trailing #, as ServiceReq#; each result is joined as
			// question|answer to compare the order and the contents together.
			var results = SurveyController.GetSurveyResults("ServiceReq#", "27A8D39B5B9401AFC0FC7A9A87B5254E", _admin);

			Assert.Equal(new[] { "How satisfied are you with the access you got?|4 of 5", "Would you use the catalog again?|Yes" },
				results.Select(r => r.Question + "|" + r.Answer));
			Assert.Empty(SurveyController.GetSurveyResults("ServiceReq#", "70469DE5946A4945176598BBF209179A", _admin));
			Assert.Throws<ArgumentException>(() => SurveyController.GetSurveyResults("", "70469DE5946A4945176598BBF209179A", _admin));
		}

		[Fact]
		public void AResponseAttachedToAnIncidentIsListedForIt()
		{
			// the survey tool's response, then Survey.asmx AttachResponseTo's link in the internal services session (administrator role)
			var responseId = ODB.NewGuid();
			var incidentId = "F235FE5CEEBA04C80C3FEE09CF89C53C";
			using (var connection = new Connection(_admin))
			{
				var session = new Insert("FRS_SurveySession") { Connection = connection };
				session.SetValue("RecId", responseId);
				session.SetValue("SurveyName", "Incident satisfaction");
				session.SetValue("CreatedDateTime", DateTime.UtcNow);
				session.Execute();
				var result = new Insert("FRS_SurveyResults") { Connection = connection };
				result.SetValue("RecId", ODB.NewGuid());
				result.SetValue("SurveySessionLink_RecID", responseId);
				// SequenceNum orders the questions within one response.
				result.SetValue("SequenceNum", 1);
				result.SetValue("Question", "Resolved quickly?");
				result.SetValue("Answer", "Yes");
				result.Execute();
			}
			// Until it is linked, the response must not be listed for the incident.
			Assert.DoesNotContain("Resolved quickly?", SurveyController.GetSurveyResults("Incident#", incidentId, _admin).Select(r => r.Question));

			using (var transaction = new ObjectTransaction(new CatalogSession("InternalServices", "Admin")))
			{
				// Execute gathers any errors in the response object; Commit makes the link visible
				// to the read that follows.
				transaction.AddLink(true, "FRS_SurveySession#", responseId, "Incident#", incidentId, "");
				var response = new SaveAndActionResponse();
				transaction.Execute(response.errors, new ExecuteAction(), response);
				transaction.Commit();
			}

			Assert.Contains("Resolved quickly?|Yes", SurveyController.GetSurveyResults("Incident#", incidentId, _admin).Select(r => r.Question + "|" + r.Answer));
		}

		[Fact]
		public void TheWorkflowsOfARequestListItsFulfilmentRun()
		{
			string requestId;
			using (var connection = new Connection(_admin))
			{
				requestId = ServiceReqController.SubmitRequestForUser("5B000000000000000000000000000003", null, new Dictionary<string, object> { { "System", "Payroll" } },
					null, null, "E_TEST_REQUESTER", null, null, null, null, false, false, connection, _admin, () => null, null, null, null).strRequestRecId;
			}
			// The workflow fulfilment runs only when the queued events are processed, so the
			// definitions are read after this call.
			WorkflowEngine.ProcessEvents(_admin);

			// Exactly one definition ran for the request, the expected one, with a single
			// Completed instance.
			var run = Assert.Single(SaaS.WebUI.BPE.WorkflowController.GetDefInstances("ServiceReq#", requestId, null, _admin));
			Assert.Equal("WF000000000000000000000000000001", run.RecId);
			Assert.Equal("Completed", Assert.Single(run.Instances).Status);
		}
	}
}

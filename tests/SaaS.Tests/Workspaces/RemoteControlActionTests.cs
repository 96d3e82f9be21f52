/*
 * Tests run the RemoteControl quick action against a local HttpListener that answers as the
 * remote-control gateway, and they read the change calendar's filter lists through its agent. The
 * first test makes the AppSettings collection writable through reflection and points the three
 * RemoteControl settings at the listener. It then runs the action twice, first with the password
 * the listener accepts and then with a wrong one, and in finally removes the settings, locks the
 * collection again and stops the listener. The listener serves two requests and answers each with
 * a URL carrying the request's computerId, which the action stores on its Journal row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json.Linq;
using SaaS.Tests.Admin;
using SaaS.WebUI;
using SaaS.WebUI.handlers;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.RemoteControl.models;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Workspace
{
	/// <summary>The RemoteControl quick action starts a remote-control session from a record; the change calendar's filter lists (96-rcaction.sql).</summary>
	public class RemoteControlActionTests
	{
		[Fact]
		public void TheRemoteControlActionStartsAGatewaySessionJournaledOnTheRecordOrAnswersTheGatewaysRefusal()
		{
			var session = AdminSession.Admin();
			var listener = new HttpListener();
			// A free local port, so that the listener does not collide with one already in use.
			string prefix = "http://127.0.0.1:" + Workflow.RestWebServiceActionTests.FreePort() + "/ntr/";
			listener.Prefixes.Add(prefix);
			// Basic authentication, so each request's identity carries the password that the
			// action sent.
			listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
			listener.Start();
			var gateway = Task.Run(() =>
			{
				// Serves two requests, one for each run of the action below.
				for (int i = 0; i < 2; i++)
				{
					var context = listener.GetContext();
					var identity = (HttpListenerBasicIdentity)context.User.Identity;
					// Answers 200 only for the configured password, and 401 otherwise. The body is
					// written in both cases.
					context.Response.StatusCode = identity.Password == "Ntr#1234" ? 200 : 401;
					byte[] answer = System.Text.Encoding.UTF8.GetBytes(prefix + "operator?computer=" + context.Request.QueryString["computerId"]);
					context.Response.OutputStream.Write(answer, 0, answer.Length);
					context.Response.Close();
				}
			});
			SystemWebContext.Create("http://localhost/", "", new StringWriter());
			var settings = System.Configuration.ConfigurationManager.AppSettings;
			// IsReadOnly is non-public. Setting it to false lets Set and Remove change the loaded
			// AppSettings.
			var readOnly = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			readOnly.SetValue(settings, false);
			settings.Set("RemoteControl.WebServiceUrl", prefix);
			settings.Set("RemoteControl.AdminUsername", "ntradmin");
			settings.Set("RemoteControl.AdminPassword", "Ntr#1234");
			string action = QuickActionsController.CreateQuickAction(new QuickActionMetaData { Name = "Remote control " + Guid.NewGuid().ToString("N").Substring(0, 6), TableRef = "Incident#", ActionType = QuickActionType.RemoteControl.ToString() }, null, session);
			// Runs the action on the seeded incident with no field data to save.
			Func<SaveAndActionResponse> run = () => SaveBatch.SaveDataExecuteAction(session, false, new Dictionary<string, SaveDataItem>(),
				new ActionParams { FormParams = new FormActionParams { actionId = action, objectId = "50B079B08A39BD7FF7F964E9E32FAFF3", actualObjectType = "Incident#" } },
				new ExecuteAction(), null, new List<PromptData>());
			try
			{
				var response = run();
				// The post action whose first element is "RemoteControl" carries the session
				// result as its second element.
				var started = (RemoteControlSessionResult)response.PostActions.Single(a => (string)a[0] == "RemoteControl")[1];
				Assert.True(started.SessionCreated);
				// The session's object RecId is the Journal row that the action inserted.
				Assert.Equal(started.SessionObjectRecId, response.insertedId);
				using (var connection = new Connection(session))
				{
					Assert.Equal(response.insertedId, SaaS.WebUI.RemoteControl.Helpers.RemoteControlHelper.GetSessionDetails(started.SessionId, session, connection).SessionObjectRecId);
					var query = new Query { Connection = connection };
					query.AddTable("Journal");
					query.AddFields("SessionState", "SessionPassword", "ParentLink_RecID", "ParentLink_Category");
					query.AddWhere(r => r.tf["RecId"] == response.insertedId);
					// The stored SessionPassword is the listener's answer, so it shows the
					// computerId that the action sent, together with the parent incident's RecId
					// and category.
					Assert.Equal("Pending|" + prefix + "operator?computer=129864|50B079B08A39BD7FF7F964E9E32FAFF3|Incident", query.Select(r => r.tf["SessionState"].FetchString() + "|" + r.tf["SessionPassword"].FetchString()
						+ "|" + r.tf["ParentLink_RecID"].FetchString() + "|" + r.tf["ParentLink_Category"].FetchString()).Single());
					// Removes the Journal row before the second run.
					var delete = new Delete("Journal") { Connection = connection };
					delete.AddWhere(r => r.tf["RecId"] == response.insertedId);
					delete.Execute();
				}

				// With a wrong password the listener answers 401, and the action reports it as an
				// error instead of throwing.
				settings.Set("RemoteControl.AdminPassword", "wrong");
				var refused = run();
				Assert.Contains("The remote control session could not be started", refused.errors.GetMessageText());
				Assert.Contains("401", refused.errors.GetMessageText());
				// The gateway task has to finish within five seconds, which shows that both
				// requests arrived.
				Assert.True(gateway.Wait(5000));
			}
			finally
			{
				settings.Remove("RemoteControl.WebServiceUrl");
				settings.Remove("RemoteControl.AdminUsername");
				settings.Remove("RemoteControl.AdminPassword");
				// Locks the collection again only after the three keys are removed.
				readOnly.SetValue(settings, true);
				listener.Stop();
			}
		}

		[Fact]
		public void UpdatingAJournaledSessionsStateAnswersTrue()
		{
			var session = AdminSession.Admin();
			string sessionId = "rc" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (var connection = new Connection(session))
			{
				// Inserts a Pending session journaled on the seeded incident, through the caller's
				// connection.
				string recId = SaaS.WebUI.RemoteControl.Helpers.RemoteControlHelper.InsertSession(new global::RemoteControl.NtrSession { SessionId = sessionId, State = global::RemoteControl.NtrSessionState.Pending },
					"Incident", "50B079B08A39BD7FF7F964E9E32FAFF3", "", "", false, session, connection, null);
				try
				{
					Assert.True(SaaS.WebUI.RemoteControl.services.RemoteControlController.UpdateSessionState(sessionId, "Active", session));
					// An unknown session id gives false.
					Assert.False(SaaS.WebUI.RemoteControl.services.RemoteControlController.UpdateSessionState(sessionId + "x", "Active", session));
				}
				finally
				{
					var delete = new Delete("Journal") { Connection = connection };
					delete.AddWhere(r => r.tf["RecId"] == recId);
					delete.Execute();
				}
			}
		}

		[Fact]
		public void TheChangeCalendarFiltersListTheNextStatusesWithTheirStepsAndTheCategoriesAndTypesInOrder()
		{
			var output = new StringWriter();
			var context = SystemWebContext.Create("http://localhost/Handlers/ChangeCalendarHandler/ChangeCalendarHandler.ashx", "action=getFilters", output);
			context.Items[ContextConst.SessionContext] = AdminSession.Admin();
			// GetFilters returns JSON text, which is parsed here to read the three lists.
			var filters = JObject.Parse(CalendarAgent.GetFilters(context));
			// "All" comes first, followed by the statuses in alphabetical order.
			Assert.Equal(new[] { "All", "Cancelled", "Closed", "Implemented", "Requested", "Scheduled" }, filters["ChangeStatusList"].Select(s => (string)s["Status"]));
			// Index 1 is Cancelled, and its RecIdList holds two RecIds in this order.
			Assert.Equal(new[] { "96000000000000000000000000000003", "96000000000000000000000000000005" }, filters["ChangeStatusList"][1]["RecIdList"].Values<string>());
			// Categories come after "All" in the order shown, which is not alphabetical.
			Assert.Equal(new[] { "All", "Computer", "Service", "Contract" }, filters["ChangeCategoryList"].Select(c => (string)c["Category"]));
			Assert.Equal(new[] { "All", "Minor", "Normal", "Major", "Emergency" }, filters["ChangeTypeList"].Select(c => (string)c["TypeOfChange"]));
		}
	}
}

/*
 * Drives webhook execution as the web layer does. The constructor attaches a new session to the
 * seeded database and builds a web SessionContext from it; Execute opens a connection, builds the
 * webhook factory and runs its "quickaction" helper with a fixed JSON body for one endpoint
 * extension. The tests register a webhook under a random extension, listen on loopback port 8099
 * for the call its quick action makes, and compare path and body; an unknown extension must be
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using DataLayer;
using JalleVan.WebUI.Webhooks.Factories;
using MetaDataDefinition.Revisions.R1;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.LogHelper;
using SaaS.WebUI.Webhooks.Models;
using SqlServerStandIn;
using Xunit;

namespace SaaS.Tests.Workflow
{
	// the work of POST api/rest/Webhooks/Execute?extension=...: the webhook's quick action ("Forward to incident listener", seeded) calls the listener
	public class WebhookTests
	{
		private readonly SaaS.WebUI.SessionContext _context;

		public WebhookTests()
		{
			var seed = new SeedSession("Admin", "Admin");
			var sessionId = Guid.NewGuid().ToString("N");
			// Attaching the database under a new session id lets the SessionContext built next use
			// the seeded application's connection.
			ODB.AttachDatabase(seed.ApplicationID(), sessionId, ODB.GetConnectionParams(seed), false);
			_context = new SaaS.WebUI.SessionContext(new SessionInfo(seed.ApplicationID(), sessionId, "Admin", new MetaDataDefinition.SecondaryKeyInfo()));
		}

		private void Execute(string extension)
		{
			using (var connection = new Connection(_context))
			{
				// The body is always {"note":"printer down"}; the composite test expects it to
				// reach the REST step.
				new WebhooksFactory(connection, _context, Meta.Readonly, Meta.Writable, new LogAccessWrapper())
					.GetWebhookHelper("quickaction").Execute(extension, new ExecuteRequestBody { Body = "{\"note\":\"printer down\"}" });
			}
		}

		[Fact]
		public void WebhookRunsItsQuickActionWhichCallsTheListener()
		{
			// Eight random hex characters keep extensions distinct, since webhook rows stay in the
			// database between tests.
			var extension = "hook" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (var connection = new Connection(_context))
			{
				// Links the webhook to a seeded quick action by its id.
				Meta.Writable.Insert(new WebhookMetaData { Name = "Listener hook", EndpointExtension = extension, QuickAction_Valid = "7d1e4b2a-9c3f-4e5d-8b6a-0c1d2e3f4a5b" }, _context, connection);
			}
			using (var listener = new HttpListener())
			{
				// The port is fixed because the quick actions' URLs name it.
				listener.Prefixes.Add("http://127.0.0.1:8099/webhooks/");
				listener.Start();
				var received = Task.Run(() =>
				{
					var call = listener.GetContext();
					string body;
					using (var reader = new StreamReader(call.Request.InputStream))
						body = reader.ReadToEnd();
					call.Response.Close();
					return call.Request.Url.AbsolutePath + " " + body;
				});

				// The listener already waits, so the quick action's call can be answered while
				// Execute runs.
				Execute(extension);

				Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
				// Only the seeded action's own parameter arrives, not the webhook's body.
				Assert.Equal("/webhooks/received {\"Source\":\"webhook\"}", received.Result);
			}
		}

		[Fact]
		public void UnknownExtensionIsRefused()
		{
			var ex = Assert.Throws<JalleVan.WebUI.Webhooks.Exceptions.ExecuteWebhookException>(() => Execute("nosuchhook"));
			// The exception's message must say the webhook doesn't exist.
			Assert.Contains("doesn't exist", ex.Message);
		}

		[Fact]
		public void WebhookOnACompositeActionPassesItsBodyThroughTheVariableToTheRestStep()
		{
			// The composite's Variables step stores WebhookBody as the text none and Amount as a
			// number; its REST step sends both variables as text parameters.
			var extension = "hook" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// saved as the designer saves it: the variable's expression as text only
			var quickActionId = SaaS.WebUI.QuickActions.QuickActionsController.CreateQuickAction(new CompositeActionMetaData
			{
				Name = "Composite " + extension, TableRef = "Incident#", GroupName = "Integration", ActionType = "Composite", OwnerId = "Admin",
				Permissions = Permissions.AllOps, RoleScopes = new List<string>(),
				actions = new List<QuickActionMetaData>
				{
					new VariablesActionMetaData { Name = "Body " + extension, TableRef = "Incident#", ActionType = "Variables",
						ParameterValues = new List<VariablesParameterValue>
						{
							new VariablesParameterValue { Name = "WebhookBody", DataType = "Text", Type = VariableType.StoredValue, ExpressionText = "none" },
							new VariablesParameterValue { Name = "Amount", DataType = "Number", Type = VariableType.StoredValue, ExpressionText = "123456789.25" }
						} },
					new RestWebServiceActionMetaData { Name = "Forward " + extension, TableRef = "Incident#", ActionType = "RestWebService", Url = "http://127.0.0.1:8099/webhooks/composite", Method = "POST",
						StandardParameters = new List<RWSParameterValue>
						{
							new RWSParameterValue { Name = "Got", DataType = "Text", ExpressionText = "$(Variable(\"WebhookBody\"))" },
							new RWSParameterValue { Name = "Amount", DataType = "Text", ExpressionText = "$(Variable(\"Amount\"))" }
						} }
				}
			}, null, _context);
			using (var connection = new Connection(_context))
			{
				// The webhook names the composite by the id that CreateQuickAction returned.
				Meta.Writable.Insert(new WebhookMetaData { Name = "Composite hook", EndpointExtension = extension, QuickAction_Valid = quickActionId }, _context, connection);
			}
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:8099/webhooks/");
				listener.Start();
				var received = Task.Run(() =>
				{
					var call = listener.GetContext();
					string body;
					using (var reader = new StreamReader(call.Request.InputStream))
						body = reader.ReadToEnd();
					call.Response.Close();
					return call.Request.Url.AbsolutePath + " " + body;
				});

				Execute(extension);

				Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
				// Got holds the webhook body, escaped as a JSON string, instead of its stored
				// none, and Amount arrives as 123456789.25 exactly, with no rounding, exponent or
				// grouping.
				Assert.Equal("/webhooks/composite {\"Got\":\"{\\\"note\\\":\\\"printer down\\\"}\",\"Amount\":\"123456789.25\"}", received.Result);
			}
		}
	}
}

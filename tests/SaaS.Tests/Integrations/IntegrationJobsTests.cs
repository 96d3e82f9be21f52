/*
 * Tests integration entry points with the admin session. The SAP service operations run inside an
 * OperationContextScope that SapCall builds. Field data conversion is reached by reflection into
 * an internal controller and polled until it ends. Script quick actions and script jobs run
 * through SaveBatch and ScriptHost. The trusted agent and Neurons workflow helpers are called
 * against modules started in process with Start(). Results are checked by querying Incident,
 * Profile, Journal and Manufacturer records directly.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using DataLayer;
using SaaS.SAPShared;
using SaaS.Tests.Records;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.ServiceAPI.SAP;
using Xunit;
using Record = DataLayer.Record;

namespace SaaS.Tests.Integrations
{
	public class IntegrationJobsTests
	{
		[Fact]
		public void SapRequestsAreReadUnderTheirPropertyNames()
		{
			// as the SOAP endpoint of SAPIntegrationService.svc reads a request of SAP Solution Manager
			const string xml = "<ReplicateIncidentRequest xmlns=\"http://schemas.datacontract.org/2004/07/SaaS.SAPShared\"><IctHead><IncidentGuid>GUID-7</IncidentGuid>"
				+ "<Priority>2</Priority></IctHead><IctId>8107</IctId><RequesterPersonId>BP-7</RequesterPersonId></ReplicateIncidentRequest>";
			// DataContractSerializer matches elements by the data contract namespace and the
			// property names, so the XML element names must equal the C# property names.
			var request = (ReplicateIncidentRequest)new System.Runtime.Serialization.DataContractSerializer(typeof(ReplicateIncidentRequest))
				.ReadObject(System.Xml.XmlReader.Create(new System.IO.StringReader(xml)));

			Assert.Equal("GUID-7", request.IctHead.IncidentGuid);
			// Priority is read as the string "2", not as a number.
			Assert.Equal("2", request.IctHead.Priority);
			Assert.Equal("8107", request.IctId);
			Assert.Equal("BP-7", request.RequesterPersonId);
		}

		[Fact]
		public void ASapIncidentIsReplicatedWithItsRequesterAsANewEmployee()
		{
			var session = RecordSession.Admin();
			// The partner id is "BP-" plus eight hex digits; Substring(3, 4) takes the first four
			// digits, so "BP-1a2b3c4d" gives the IctId "80001a2b".
			string partner = "BP-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Disposing the scope at the end of the using restores the previous
			// OperationContext.Current.
			using (SapCall(session, "ReplicateIncident"))
			{
				var request = new ReplicateIncidentRequest
				{
					IctId = "8000" + partner.Substring(3, 4),
					IctHead = new IctIncidentHead { IncidentGuid = "GUID-" + partner, Priority = "3", ShortDescription = "Monitor flickers in room 4" },
					IctPersons = new[] { new IctIncidentPerson { PersonId = partner, PersonIdExt = "EXT-1", FirstName = "Ana", LastName = "Lopez", Email = partner + "@example.test" } },
					RequesterPersonId = partner
				};

				var answer = new SAPIntegrationService().ReplicateIncident(request).ReplicateIncidentResponse;

				Assert.Empty(answer.Errors);
				using (var connection = RecordSession.Open(session))
				{
					var q = new Query { Connection = connection };
					q.AddTable(new QuerySyntax.Table("Incident", "i"));
					// An inner join links each incident to its requester's Profile through
					// ProfileLink_RecID.
					q.AddJoin("i", new QuerySyntax.Table("Profile", "p"), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["p.RecId"] == r.tf["i.ProfileLink_RecID"]);
					q.AddFields("i.IncidentNumber", "i.Subject", "i.Symptom", "p.LastName");
					// Only a Profile created for this new business partner carries this
					// sapBusinessPartnerId, so any row proves the requester was added as an
					// employee.
					q.AddWhere(r => r.tf["p.sapBusinessPartnerId"] == (DataValue)partner);
					// The first row ends the test through return; when the query yields no row,
					// execution falls through to the failing assertion.
					foreach (Record r in q)
					{
						// IncidentNumber is converted to decimal and then to a string so that it
						// can be compared with the PrdIctId text of the answer.
						Assert.Equal(answer.PrdIctId, System.Convert.ToDecimal(r.tf["i.IncidentNumber"].GetValue()).ToString());
						Assert.Equal("Monitor flickers in room 4", r.tf["i.Subject"].GetString());
						Assert.Equal("Monitor flickers in room 4", r.tf["i.Symptom"].GetString()); // a request without statements: the short description
						Assert.Equal("Lopez", r.tf["p.LastName"].GetString());
						return;
					}
				}
				Assert.True(false, "no incident of the new employee");
			}
		}

		[Fact]
		public void ASapIncidentOfAKnownEmployeeSentWithoutEmailOrExternalIdIsReplicated()
		{
			var session = RecordSession.Admin();
			string partner = "BP-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (SapCall(session, "ReplicateIncident"))
			{
				var service = new SAPIntegrationService();
				// The first request creates the employee with an email address and the external id
				// EXT-3.
				Assert.Empty(service.ReplicateIncident(new ReplicateIncidentRequest
				{
					IctId = "8200" + partner.Substring(3, 4),
					IctHead = new IctIncidentHead { IncidentGuid = "GUID-1-" + partner, Priority = "3", ShortDescription = "Docking station not charging" },
					IctPersons = new[] { new IctIncidentPerson { PersonId = partner, PersonIdExt = "EXT-3", FirstName = "Mia", LastName = "Novak", Email = partner + "@example.test" } },
					RequesterPersonId = partner
				}).ReplicateIncidentResponse.Errors);

				// the same business partner again, this time sent with its names only
				var answer = service.ReplicateIncident(new ReplicateIncidentRequest
				{
					IctId = "8201" + partner.Substring(3, 4),
					IctHead = new IctIncidentHead { IncidentGuid = "GUID-2-" + partner, Priority = "3", ShortDescription = "Docking station fan loud" },
					IctPersons = new[] { new IctIncidentPerson { PersonId = partner, FirstName = "Mia", LastName = "Novak" } },
					RequesterPersonId = partner
				}).ReplicateIncidentResponse;

				// The second request carries only names for the same PersonId and must still
				// succeed.
				Assert.Empty(answer.Errors);
				using (var connection = RecordSession.Open(session))
				{
					var q = new Query { Connection = connection };
					q.AddTable(new QuerySyntax.Table("Incident", "i"));
					q.AddJoin("i", new QuerySyntax.Table("Profile", "p"), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["p.RecId"] == r.tf["i.ProfileLink_RecID"]);
					q.AddFields("i.Subject", "p.PrimaryEmail", "p.sapPersonIdExt");
					q.AddWhere(r => r.tf["p.sapBusinessPartnerId"] == (DataValue)partner);
					var rows = q.Cast<Record>().Select(r => r.tf["i.Subject"].GetString() + "|" + r.tf["p.PrimaryEmail"].GetString() + "|" + r.tf["p.sapPersonIdExt"].GetString()).OrderBy(r => r).ToArray();
					// Both incidents must link to a profile that still has the email and EXT-3
					// from the first request, so the second request reused the existing employee
					// rather than creating one without them.
					Assert.Equal(new[] { "Docking station fan loud|" + partner + "@example.test|EXT-3", "Docking station not charging|" + partner + "@example.test|EXT-3" }, rows);
				}
			}
		}

		[Fact]
		public void AddInfoWithAChangedShortDescriptionAndPriorityUpdatesTheIncidentAndJournalsBoth()
		{
			var session = RecordSession.Admin();
			string partner = "BP-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			using (SapCall(session, "AddInfo"))
			{
				var service = new SAPIntegrationService();
				// The incident is created first with priority 3, so that AddInfo has a record to
				// change.
				Assert.Empty(service.ReplicateIncident(new ReplicateIncidentRequest
				{
					IctId = "8100" + partner.Substring(3, 4),
					IctHead = new IctIncidentHead { IncidentGuid = "GUID-" + partner, Priority = "3", ShortDescription = "Scanner jams on A3" },
					IctPersons = new[] { new IctIncidentPerson { PersonId = partner, PersonIdExt = "EXT-2", FirstName = "Ines", LastName = "Varga", Email = partner + "@example.test" } },
					RequesterPersonId = partner
				}).ReplicateIncidentResponse.Errors);

				// SAP's AddInfo carrying the incident head with a new short description and priority
				var answer = service.AddInfo(new AddInfoRequest { AddInfo = new AddInfo { IctHead = new IctIncidentHead { IncidentGuid = "GUID-" + partner, Priority = "1", ShortDescription = "Scanner jams on A3 and A4" } } }).AddInfoResponse;

				Assert.Empty(answer.Errors);
				using (var connection = RecordSession.Open(session))
				{
					var q = new Query { Connection = connection };
					q.AddTable(new QuerySyntax.Table("Incident", "i"));
					// Joining Journal through ParentLink_RecID gives one row per journal entry of
					// the incident.
					q.AddJoin("i", new QuerySyntax.Table("Journal", "j"), MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["j.ParentLink_RecID"] == r.tf["i.RecId"]);
					q.AddFields("i.Subject", "i.sapPriority", "j.Subject");
					q.AddWhere(r => r.tf["i.sapIncidentGuid"] == (DataValue)("GUID-" + partner));
					var rows = q.Cast<Record>().Select(r => r.tf["i.Subject"].GetString() + "|" + r.tf["i.sapPriority"].GetString() + "|" + r.tf["j.Subject"].GetString()).OrderBy(r => r).ToArray();
					// Two journal entries, one per changed field, and each row shows the new
					// subject and the sapPriority of 1.
					Assert.Equal(new[] { "Scanner jams on A3 and A4|1|Priority (Changed from SAP)", "Scanner jams on A3 and A4|1|Short Description (Changed from SAP)" }, rows);
				}
			}
		}

		// the operation context that SAPAuthenticationMessageInspector fills for a signed-in SAP call
		private static OperationContextScope SapCall(SaaS.WebUI.SessionContext session, string action)
		{
			// The channel is never called; it only gives the OperationContext constructor a
			// channel to be built on.
			var channel = (IContextChannel)new ChannelFactory<ISAPIntegrationService>(new BasicHttpBinding(), "http://127.0.0.1:1/sap.svc").CreateChannel();
			var context = new OperationContext(channel);
			// No public setter exists for the incoming message, so reflection writes the private
			// incoming_message field with a SOAP 1.1 message carrying the given action; if the
			// runtime has no such field, GetField returns null and the call throws.
			typeof(OperationContext).GetField("incoming_message", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
				.SetValue(context, System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.Soap11, action));
			var scope = new OperationContextScope(context);
			// OperationContext.Current is the new context only inside the scope, so the properties
			// are set after the scope is created.
			OperationContext.Current.IncomingMessageProperties["SessionContext"] = session;
			OperationContext.Current.IncomingMessageProperties["SAPConfig"] = new SAPConfiguration { DefaultEmployeeTeam = "Service Desk" };
			// The caller owns the scope and must dispose it, which the tests do with using.
			return scope;
		}

		[Fact]
		public void FieldDataConversionDecodesEncodedValuesAndRefusesAnUnknownMethod()
		{
			var session = RecordSession.Admin();
			string recId = null;
			using (var connection = RecordSession.Open(session))
			{
				var q = new Query { Connection = connection };
				q.AddTable(new QuerySyntax.Table("Incident", "i"));
				q.AddFields("i.RecId");
				// Any one incident's RecId is enough; recId stays null when there are no
				// incidents.
				foreach (Record r in q) { recId = r.tf["i.RecId"].GetString(); break; }
			}
			SetSymptom(session, recId, "Plain &lt;b&gt;encoded&lt;/b&gt;");

			// Convert returns the id of the started conversion, which WaitFor polls until it
			// reports Finished or Failed.
			var done = WaitFor(Convert("HtmlDecode", session), session);
			Thread.Sleep(1000); // the finished conversion leaves the list of running ones just after it reports Finished
			// "7" names no conversion method, so this run must end Failed.
			var failed = WaitFor(Convert("7", session), session);

			// On failure, the message lists the conversion's errors, or nothing when Errors is
			// null.
			Assert.True(DataConversionState.Finished == done.State, string.Join("; ", done.Errors ?? new System.Collections.Generic.List<string>()));
			Assert.Equal("Plain <b>encoded</b>", GetSymptom(session, recId));
			Assert.Equal(DataConversionState.Failed, failed.State);
			// The expected text is matched exactly as the code spells it.
			Assert.Contains("Unexpected convertion method.", failed.Errors);
		}

		[Fact]
		public void AScriptQuickActionSetsTheValuesItsScriptChanges()
		{
			var session = RecordSession.Admin();
			string recId = FirstIncident(session);
			// ExecutionIsAllowed is set so the action runs; its script sets Symptom from the
			// record's Subject.
			var action = new SaaS.WebUI.Action.ScriptActionDef
			{
				ExecutionIsAllowed = true,
				ActionDef = new MetaDataDefinition.Revisions.R1.ScriptActionMetaData { TableRef = "Incident#", ExecScript = "record.Symptom = 'Seen: ' + record.Subject;" }
			};

			var response = SaveBatch.ExecuteSingleQuickAction(session, new ExecuteAction(), action, recId);

			Assert.Equal("OK", response.status);
			// Only the prefix is checked, because the subject of the first incident varies.
			Assert.StartsWith("Seen: ", GetSymptom(session, recId));
		}

		[Fact]
		public void AScriptJobReadsRecordsAndSynchronizesThemIntoItsBusinessObject()
		{
			var session = RecordSession.Admin();
			string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
			// The script splits args.Names at commas, trims each name and appends "-" plus
			// heatContext.LoginId, so "Acme t, Globex t" with the admin login gives "Acme t-Admin"
			// and "Globex t-Admin". When Names is missing, ''.split(',') yields one empty name and
			// so a single "-Admin" row.
			string script = "(args.Names || '').split(',').map(function (n) { return { Manufacturer: n.trim() + '-' + heatContext.LoginId }; })";
			string connectionId = SaaS.WebUI.Services.IntegrationController.createConnection("Vendors " + tag, "BrideRa.Integration.Adapter.Connection.ExternalBOWebAdapterConnectionDef", "", "", "", "", false, "{}", 1, "", session);
			string scriptId = SaaS.WebUI.Services.IntegrationController.createIntegration(connectionId,
				Newtonsoft.Json.JsonConvert.SerializeObject(new { Script = script, TargetObject = "Manufacturer#" }), "100", "0", "{}", "Manufacturer", 1, session);
			var args = new System.Collections.Generic.Dictionary<string, object> { { "Names", "Acme " + tag + ", Globex " + tag } };

			// GetExternalData returns the script's rows as a DataTable, checked first below;
			// SynchronizeData writes the same rows into Manufacturer, which the count below
			// checks.
			var table = ScriptHost.GetExternalData(session, "en-US", scriptId, "Incident", null, args);
			ScriptHost.SynchronizeData(session, scriptId, args);

			Assert.Equal(new[] { "Acme " + tag + "-Admin", "Globex " + tag + "-Admin" }, table.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["Manufacturer"]));
			using (var connection = RecordSession.Open(session))
			{
				var q = new Query { Connection = connection };
				q.AddTable(new QuerySyntax.Table("Manufacturer", "m"));
				q.AddFields("m.Manufacturer");
				// Both synced names contain the tag, so exactly two Manufacturer records of this
				// run must exist.
				Assert.Equal(2, q.Cast<Record>().Count(r => r.tf["m.Manufacturer"].GetString().Contains(tag)));
			}
			// The error for an unknown script id arrives wrapped, so the message is read from
			// InnerException.
			var missing = Assert.ThrowsAny<Exception>(() => ScriptHost.SynchronizeData(session, "NoSuchScript", args));
			Assert.Contains("script not found", missing.InnerException.Message);
		}

		[Fact]
		public void TheTrustedAgentHubConnectionTogglesAndAnLdapPolicyIsPushedButNotAnEmptyOne()
		{
			var session = RecordSession.Admin();
			TrustedAgentServiceStandIn.TrustedAgentServiceModule.Start();
			var auth = new SaaS.WebUI.RestAPI.Helpers.TAAuthHelper(TrustedAgentServiceStandIn.TrustedAgentServiceModule.Prefix);
			var policies = new SaaS.WebUI.RestAPI.Helpers.AgentPolicyIntegrationHelper(TrustedAgentServiceStandIn.TrustedAgentServiceModule.Prefix);

			// Turning the hub connection on must answer OK with a polling count of 5; its RefId is
			// then used for the status query.
			var toggled = auth.ToggleEngineHubConnection(session, true, 0, 0);
			// The status URL is built from the module's Prefix and the RefId returned by the
			// toggle.
			var state = auth.LoadAuthResponse(session, TrustedAgentServiceStandIn.TrustedAgentServiceModule.Prefix + "api/TrustedAgentHub/GetEngineAuthConnectionStatus?refId=" + toggled.RefId).Result;
			var ldap = new SaaS.WebUI.RestAPI.Model.LdapSettingsDto();
			ldap.Settings["Server"] = "ldap.example.test";
			var pushed = policies.CreateAgentPolicy(session, ldap);
			// Settings with no entries at all are refused with BadRequest.
			var empty = policies.CreateAgentPolicy(session, new SaaS.WebUI.RestAPI.Model.LdapSettingsDto());

			Assert.Equal(System.Net.HttpStatusCode.OK, toggled.Status);
			Assert.Equal(5, toggled.HttpPollingCount);
			Assert.Contains("\"Status\":\"Connected\"", state.content);
			Assert.Equal(System.Net.HttpStatusCode.OK, pushed.status);
			Assert.Contains("ldap.example.test", pushed.content);
			Assert.Equal(System.Net.HttpStatusCode.BadRequest, empty.status);
		}

		// api/rest/agentpolicy/update: the agent's answer to settings naming a policy is kept as that policy's configuration data
		[Fact]
		public void AnUpdateNamingAPolicyChangesItAndItsConfigurationButAnUnknownPolicyIsNotFound()
		{
			var session = RecordSession.Admin();
			TrustedAgentServiceStandIn.TrustedAgentServiceModule.Start();
			var policies = new SaaS.WebUI.RestAPI.Helpers.AgentPolicyIntegrationHelper(TrustedAgentServiceStandIn.TrustedAgentServiceModule.Prefix);
			var ldap = new SaaS.WebUI.RestAPI.Model.LdapSettingsDto();
			ldap.Settings["filters"] = "(objectClass=person)";
			// The new policy's id is read from the PolicyId property of the agent's JSON answer.
			string policyId = (string)Newtonsoft.Json.Linq.JObject.Parse(policies.CreateAgentPolicy(session, ldap).content)["PolicyId"];
			using (var connection = new Connection(session))
				SaaS.WebUI.Services.LdapService.InsertWizardData(connection, policyId, "Agent " + policyId, "Trusted Agent Config", "{\"filters\":\"(objectClass=person)\"}", false);
			// A PolicyId in the settings names the policy to update; without the wizard row
			// inserted above, there would be no stored configuration for the update to change.
			ldap.Settings["PolicyId"] = policyId;
			ldap.Settings["filters"] = "(sn=Doe)";

			var updated = policies.UpdateAgentPolicy(session, ldap);
			// The agent's answer is handed to UpdateLdapConfigurationData, which is why
			// LoadWizardJson later returns the new filter.
			SaaS.WebUI.Services.LdapService.UpdateLdapConfigurationData(updated.content, session);
			ldap.Settings["PolicyId"] = "NOSUCHPOLICY";
			var unknown = policies.UpdateAgentPolicy(session, ldap);

			Assert.Contains("\"PolicyId\":\"" + policyId + "\"", updated.content);
			Assert.Contains("(sn=Doe)", policies.GetPolicyById(session, policyId).content);
			Assert.Contains("(sn=Doe)", SaaS.WebUI.src.LDAP.LDAPPasswordHelper.LoadWizardJson(policyId, session));
			Assert.Equal(System.Net.HttpStatusCode.NotFound, unknown.status);
		}

		[Fact]
		public void ANeuronsWorkflowEventIsTakenAndItsRecordsStatusAnswersItButAnEventWithoutRecordIsRefused()
		{
			var session = RecordSession.Admin();
			NeuronsStandIn.NeuronsWorkflowServiceModule.Start();
			var neurons = new HEAT.WebUI.NeuronWorkflowHelpers.NeuronWorkflowIntegration(NeuronsStandIn.NeuronsWorkflowServiceModule.Prefix);
			string recId = Guid.NewGuid().ToString("N");

			var created = neurons.CreateNeuronIntegrationEvent(session, new HEAT.WebUI.Models.NeuronIntegraionEventModel { WorkflowId = "WF-Triage", BusinessObjectName = "Incident", RecId = recId, TenantId = "localhost" });
			// This event has neither RecId nor TenantId and must be refused with BadRequest.
			var refused = neurons.CreateNeuronIntegrationEvent(session, new HEAT.WebUI.Models.NeuronIntegraionEventModel { WorkflowId = "WF-Triage", BusinessObjectName = "Incident" });
			var state = neurons.GetNeuronWorkflowStatus(session, "Incident", recId);

			Assert.Equal(System.Net.HttpStatusCode.OK, created.status);
			// The create answer is a JSON string; with its quotes trimmed, it must appear in the
			// status reply for the record.
			Assert.Contains(created.content.Trim('"'), state.content);
			Assert.Contains("\"Status\":\"Completed\"", state.content);
			Assert.Equal(System.Net.HttpStatusCode.BadRequest, refused.status);
		}

		/// <summary>
		/// Returns the RecId of the first incident the query yields, or null when there are none.
		/// </summary>
		private static string FirstIncident(ISessionContext session)
		{
			using (var connection = new Connection(session))
			{
				var q = new Query { Connection = connection };
				q.AddTable(new QuerySyntax.Table("Incident", "i"));
				q.AddFields("i.RecId");
				foreach (Record r in q) { return r.tf["i.RecId"].GetString(); }
				return null;
			}
		}

		// the controller is internal to the web application: its two entry points, as BusinessObjectAPI calls them
		private static readonly Type Controller = typeof(DataConversionConfig).Assembly.GetType("SaaS.WebUI.Controllers.DataConversionController");

		/// <summary>
		/// Invokes the static ConvertFieldData on the Symptom field of Incident# through
		/// reflection, with null as the target, and returns the conversion id.
		/// </summary>
		private static string Convert(string method, ISessionContext session)
		{
			return (string)Controller.GetMethod("ConvertFieldData").Invoke(null, new object[] { "Incident#", "Symptom", method, session });
		}

		/// <summary>
		/// Invokes the static CheckFieldDataConversion and returns the conversion's current state
		/// and errors.
		/// </summary>
		private static DataConversionConfig Check(string conversionId, ISessionContext session)
		{
			return (DataConversionConfig)Controller.GetMethod("CheckFieldDataConversion").Invoke(null, new object[] { conversionId, session });
		}

		/// <summary>
		/// Polls up to 100 times, 100 ms apart, so about ten seconds, stopping early at Finished or
		/// Failed; after that it returns one last Check whatever its state.
		/// </summary>
		private static DataConversionConfig WaitFor(string conversionId, ISessionContext session)
		{
			for (int i = 0; i < 100; i++)
			{
				var config = Check(conversionId, session);
				if (config.State == DataConversionState.Finished || config.State == DataConversionState.Failed)
				{
					return config;
				}
				Thread.Sleep(100);
			}
			return Check(conversionId, session);
		}

		/// <summary>
		/// Updates Symptom through an object transaction; the error assertion throws before Commit,
		/// so a failed update is never committed.
		/// </summary>
		private static void SetSymptom(ISessionContext session, string recId, string value)
		{
			using (var connection = new Connection(session))
			using (var transaction = new ObjectTransaction(session, connection))
			{
				var response = new SaveAndActionResponse();
				transaction.AddUpdate("Incident#", recId, new System.Collections.Generic.Dictionary<string, object> { { "Symptom", value } }, response.errors);
				transaction.Execute(response.errors, new ExecuteAction(), response);
				Assert.False(response.errors.HasErrors(), response.errors.GetMessageText());
				transaction.Commit();
			}
		}

		/// <summary>
		/// Returns the Symptom of the given incident, or null when no incident has that RecId.
		/// </summary>
		private static string GetSymptom(ISessionContext session, string recId)
		{
			using (var connection = new Connection(session))
			{
				var q = new Query { Connection = connection };
				q.AddTable(new QuerySyntax.Table("Incident", "i"));
				q.AddFields("i.Symptom");
				q.AddWhere(r => r.tf["i.RecId"] == (DataValue)recId);
				foreach (Record r in q) { return r.tf["i.Symptom"].GetString(); }
				return null;
			}
		}
	}
}

/*
 * Checks four admin behaviours against the test tenant. An event subscription must notify only
 * when an update touches its filter field. The request logging module must write the exception
 * log. Access items are saved through a transaction followed by the change-log step. CSS variables
 * are built from a branding definition with and without a name mapping. Incidents are saved
 * through Save, which wraps one item in a batch and fails the test unless the batch answers OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLayer;
using HEAT.BrandingSettings.Controllers;
using HEAT.BrandingSettings.Enums;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.WebUI.ChangeLogger;
using MetaDataDefinition.Revisions.R1.Draft;
using SaaS.Shared;
using SaaS.WebUI;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.Security;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Admin
{
	// a subscription's filter, the exception log that EventLogService reads, the change log after a saved access item,
	// the login branding CSS from a branding definition
	public class MetadataFixesTests
	{
		[Fact]
		public void AnUpdateNotifiesTheSubscriberOnlyWhenItChangesAFilterField()
		{
			var session = AdminSession.Admin();
			string subscription = "flt-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// An insert's new id comes back in newObjectIds under the placeholder id it was saved
			// with.
			var created = Save(session, "insert", "(new1)", new SerializableDictionary<string, object> { ["Subject"] = "Filtered", ["Status"] = "Logged" });
			string recId = created.newObjectIds["(new1)"];
			// The two updates below expect only a change to Status to notify. The same 93 is
			// passed again when the notifications are read.
			Assert.Equal(SubscriptionResponseCodes.Success,
				EventSubscriptionController.Subscribe(session, "Incident#", 4, "Status", "Subject,Status", subscription, 93, null, null).ResultCode);

			// Changing only Subject must leave no notification.
			Save(session, "update", recId, new SerializableDictionary<string, object> { ["Subject"] = "Filtered, reworded" });
			var afterSubject = EventSubscriptionController.GetNotifications(session, 93, subscription, 10).Notifications;
			Save(session, "update", recId, new SerializableDictionary<string, object> { ["Status"] = "Active" });
			var afterStatus = EventSubscriptionController.GetNotifications(session, 93, subscription, 10).Notifications;
			EventSubscriptionController.UnSubscribe(session, subscription);

			Assert.Empty(afterSubject);
			// The Status update gives exactly one notification for this record, of the subscribed
			// event type 4.
			Assert.Equal(4, Assert.Single(afterStatus, n => n.BORecId == recId).EventType);
		}

		[Fact]
		public void AnUnhandledErrorOfATenantsRequestIsLoggedForTheEventLog()
		{
			var session = AdminSession.Admin();
			string message = "Broken " + Guid.NewGuid().ToString("N");
			var context = SystemWebContext.Create("http://127.0.0.1/Services/Save.asmx/SaveDataExecuteAction", "", TextWriter.Null);
			context.AddError(new InvalidOperationException(message));
			// This first call has no tenant or user in the context items. The single-row assertion
			// below expects only the second call, made after both are set, to leave a row with
			// this message.
			RequestLoggingModule.LogException(context);
			context.Items[ContextConst.ApplicationId] = AdminSession.TenantId;
			context.Items[ContextConst.SessionUser] = "Admin";
			RequestLoggingModule.LogException(context);

			using (var connection = new Connection(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_ops_exceptions");
				query.AddFields("UserId", "RequestType", "ResourceName", "MethodName", "ExceptionType");
				query.AddWhere(r => r.tf["MessageText"] == message);
				var rows = query.Cast<global::DataLayer.Record>().Select(r => string.Join("|", r.tf["UserId"].FetchString(), r.tf["RequestType"].GetValue(),
					r.tf["ResourceName"].FetchString(), r.tf["MethodName"].FetchString(), r.tf["ExceptionType"].FetchString())).ToList();
				// The request type is logged as 1, and the resource as the lower-cased path
				// without its .asmx extension, with the method in its own column.
				Assert.Equal(new[] { "Admin|1|services/save|SaveDataExecuteAction|System.InvalidOperationException" }, rows);
			}
		}

		[Fact]
		public void SavedAccessItemsPassTheChangeLogStep()
		{
			var session = AdminSession.Admin();
			var item = new AccessItem { ServiceReqTemplateLink = "5E000000000000000000000000000003", CanView = true, CanSubscribe = true };
			using (var transaction = new HEAT.SelfService.Models.scObjects.scObjectTransaction(session))
			{
				var helper = new ChangeLogHelper(session, null);
				AccessController.InsertAccessItems(session, new List<AccessItem> { item }, transaction, helper, new List<ChangeLoggerRecord>());
				var response = new SaveAndActionResponse();
				// Executes the transaction, replaces temporary ids with real ones and commits;
				// only then is the change log saved from the helper.
				transaction.Execute(response.errors, new ExecuteAction(), response);
				transaction.AssignRealIds();
				transaction.Commit();
				ChangeLogHelper.SaveChangeLogData(transaction, transaction.GetConnection(), helper, new List<ChangeLoggerRecord>());
				Assert.False(response.errors.HasErrors(), response.errors.GetMessageText());
			}

			using (var connection = new Connection(session))
			{
				var stored = AccessController.GetAccessItems(session, connection, "5E000000000000000000000000000003");
				// The access item reads back with both flags set.
				Assert.Contains(stored, i => i.CanView && i.CanSubscribe);
			}
		}

		[Fact]
		public void BrandingCssCarriesTheDefinitionsValuesUnderTheMappedNames()
		{
			var definition = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(
				"{\"primaryColor\":\"#0B5CAB\",\"logoHeight\":48,\"title\":\"Welcome\",\"panel\":{\"a\":1}}");
			// The mapping file is a temporary JSON object from definition keys to CSS variable
			// names.
			string mapping = Path.GetTempFileName();
			File.WriteAllText(mapping, "{\"primaryColor\":\"login-primary-color\",\"logoHeight\":\"login-logo-height\"}");

			// With a mapping path that does not exist, each scalar key becomes a variable under
			// its own name, and the nested panel object is left out.
			string unmapped = BrandingCssGeneratorController.GetCssFromDefinition(new ApplicationTypeDefinition(ApplicationType.Login, "/no/such/mapping.json", null), definition);
			string mapped = BrandingCssGeneratorController.GetCssFromDefinition(new ApplicationTypeDefinition(ApplicationType.Login, mapping, null), definition);
			File.Delete(mapping);

			Assert.Equal(":root {\n  --primaryColor: #0B5CAB;\n  --logoHeight: 48;\n  --title: Welcome;\n}\n", unmapped);
			// With the mapping, only mapped keys are written, under their mapped names, so title
			// and panel are dropped.
			Assert.Equal(":root {\n  --login-primary-color: #0B5CAB;\n  --login-logo-height: 48;\n}\n", mapped);
		}

		private static SaveAndActionResponse Save(ISessionContext session, string op, string id, SerializableDictionary<string, object> values)
		{
			var data = new SerializableDictionary<string, SaveDataItem>
			{
				[id] = new SaveDataItem { op = op, objectId = id, objectType = "Incident#", values = values, originalValues = new SerializableDictionary<string, object>() }
			};
			// Runs the batch save; its status must be OK, and the error text is shown when it is
			// not.
			var response = SaveBatch.SaveDataExecuteAction(session, true, data, null, new ExecuteAction(), null, new List<PromptData>());
			Assert.True(response.status == "OK", response.errors?.GetMessageText());
			return response;
		}
	}
}

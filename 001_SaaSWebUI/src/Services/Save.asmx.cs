/*
 * Provides the script-callable web methods the admin UI's JavaScript uses to save edited business
 * objects, run actions, delete objects, apply object-matching field updates and link attachments.
 * Saves and deletes first work out per item whether a change log is needed and, if any is, put a
 * transaction id into the session context before handing the batch to SaveBatch. After a
 * successful save, the response is extended by several follow-up steps, each caught and logged so
 * that its failure does not fail the save. Deletes collect cache keys before the batch delete and
 * clear those cache entries afterwards. Every web method runs with ASP.NET session state disabled.
 */
namespace SaaS.WebUI.Services
{
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Data;
	using System.Linq;
	using System.Text;
	using System.Web;
	using System.Web.Script.Serialization;
	using System.Web.Services;
	using System.Xml;
	using System.Collections.Concurrent;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using CentralConfig.Contract;
	using DataLayer;
	using static DataLayer.ChangeLog;
	using DataLayer.Conversions;
	using DataLayer.Exceptions;
	using DataLayer.Filter;
	using DataLayer.Form;
	using MetaDataDefinition.Revisions.R1;
	using MetaDataDefinition.Revisions.R1.ReadOnly;
	using ServiceManager.ActionService.Client;
	using ServiceManager.ActionService.Contract;
	using ServiceManager.DataLayer;
	using HEAT.Cache;
	using ServiceManager.Data.DataTypes;
	using ServiceManager.Logging;
	using ServiceManager.Logging.Central;
	using ServiceManager.Platform.Shared;
	using SaaS.Shared;
	using ServiceManager.ServiceHelpers;
	using SaaS.WebUI.Action;
	using SaaS.WebUI.AdminUI.Controllers;
	using SaaS.WebUI.ConfigSections;
	using SaaS.WebUI.Context;
	using SaaS.WebUI.MetadataServices;
	using SaaS.WebUI.ObjectWorkspace;
	using ServiceManager.HttpContextCore.NetFramework;
	using ServiceManager.Service.Common;
	using SaaS.WebUI.Extensions;
	using SaaS.WebUI.Report;
	using HEAT.Form;
	using HEAT.ObjectMatching.Controllers;
	using HEAT.ObjectMatching.Models;

	/// <summary>
	/// Web service used by the JavaScript components of the admin ui.
	/// In this page it is better to avoid use any session state (e.g. Session[key]).
	/// (Minimum EnableSession, best would be to use no session state.)
	/// Use HTTP session variables to store any state needed for each HTTP request (e.g. LoginId, TenantId, or even new object being edited).
	/// </summary>
	[WebService]
	[System.Web.Script.Services.ScriptService]
	[System.Web.Script.Services.GenerateScriptType(typeof(Currency))]
	public partial class Save : AdminUiWebService
	{
		/// <summary>
		/// Static, so one logger is shared by all service instances and by the static helpers
		/// below.
		/// </summary>
		private static readonly LogAccess _logger = new LogAccess();

		public Save()
		{
		}

		/// <summary>
		/// Builds the service around an ASP.NET Core HttpContext, which is handed to the base
		/// class; the parameterless constructor above is the one the ASMX runtime needs.
		/// </summary>
		public Save(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
		}

		/// <summary>
		/// Saves the objects in data when shouldSave is true and runs the action described by
		/// actionParams, returning one combined response. The steps run in a fixed order: fill
		/// CreatedBy from its default rule, decide on change logging, run the batch, apply
		/// post-save updates only when the status is "OK", then write the optional performance log.
		/// data may be null, in which case the CreatedBy and data-based change-log steps are
		/// skipped.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse SaveDataExecuteAction(bool shouldSave, SerializableDictionary<string, SaveDataItem> data, ActionParams actionParams,
			List<PromptData> promptParams)
		{
			SessionAssert(500);
			DateTime startDateTime;
			// startDateTime is filled by this check and used at the end as the start of the timed
			// span logged for this call.
			bool performanceLog = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out startDateTime);
			// Read once up front so that the batch save receives one attachment configuration for
			// the whole call.
			AttachmentsConfiguration attachmentsConfig = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(SessionContext.ApplicationID());
			if (data != null)
			{
				foreach (var keypair in data)
				{
					// Items without current object data are skipped, because there is nothing to
					// stamp CreatedBy on.
					if (keypair.Value.currentData != null && keypair.Value.currentData.Objects != null && keypair.Value.currentData.Objects.Any())
					{
						string createdBy = null;
						var busObType = keypair.Value.objectType;

						var readOnlyResult = Meta.Readonly.Get<IRuleMetaData>(busObType, SessionContext);
						// The field name is compared in lower case, so a rule for "CreatedBy" or
						// "createdby" matches; only the first matching rule is used.
						var fiedRuleCreatedBy = readOnlyResult.DefaultValues.Where(x => x.FieldName.ToLower() == "createdby");
						if (fiedRuleCreatedBy.Any())
						{
							IExpressionMetaData expCreatedBy = fiedRuleCreatedBy.First().Expression;
							try
							{
								using (var connection = new Connection(SessionContext))
								{
									// The resolver sees the whole save batch keyed by item key, so
									// the CreatedBy expression can read values from any item being
									// saved, with busObType as the current type.
									var resolver = new DictionaryFieldResolver(data.ToDictionary(k => k.Key, k => (object)k.Value), busObType);

									// Any failure in evaluation is caught below and leaves
									// createdBy null, so the save goes on with the CreatedBy value
									// the client sent.
									createdBy = ExpressionEvalContext.GetValueOrPrompt(expCreatedBy, resolver, null, SessionContext, connection).ToString();
								}


							}
							catch (Exception e)
							{
								string msg = S._S("Error evaluating the BO CreatedBy Rule: {0}.", e.Message);
								_logger.LogError(SubSystemID.WEB_SERVICES, LoggingContext.FromSessionContext(SessionContext), e, msg, HttpContext.Current.Request.UserHostAddress);
							}
						}

						// Only the item's own object (the one whose key equals objectId) is
						// changed, and only if it already has a "CreatedBy" entry; this key lookup
						// is exact, unlike the rule search above.
						if (!string.IsNullOrEmpty(createdBy))
						{
							foreach (var val in keypair.Value.currentData.Objects)
							{
								if (val.Key == keypair.Value.objectId && val.Value.Values.ContainsKey("CreatedBy"))
								{
									val.Value.Values["CreatedBy"] = createdBy;
								}
							}
						}
					}
				}
			}
			

			// Filled by whichever IsChangeLogRequired check runs below and then passed to the
			// batch save.
			Dictionary<string, ChangeLogState> changeLog = null;

			// The sources are tried in order: saved data, then grid records, then form parameters.
			// The first that reports logging is needed sets the transaction id and the later
			// checks are not evaluated. Setting it before SaveBatch runs lets every logged change
			// made in this call carry that id.
			if (data != null && ChangeLogHelper.IsChangeLogRequired(SessionContext, data, ref changeLog))
			{
				ChangeLogger.SetTxIdInSessionContext(SessionContext);
			}
			else if ((actionParams?.GridParams?.recordIds != null) &&
				ChangeLogHelper.IsChangeLogRequired(this.SessionContext, actionParams.GridParams, ref changeLog))
			{
				ChangeLogger.SetTxIdInSessionContext(SessionContext);
			}
			else if ((actionParams?.FormParams != null) &&
				ChangeLogHelper.IsChangeLogRequired(SessionContext, actionParams.FormParams, ref changeLog))
			{
				ChangeLogger.SetTxIdInSessionContext(SessionContext);
			}

			// A new ExecuteAction is passed in as the action runner; everything below works on the
			// returned response.
			SaveAndActionResponse response = SaveBatch.SaveDataExecuteAction(SessionContext, shouldSave, data, actionParams, new ExecuteAction(), attachmentsConfig, promptParams, changeLog);

			// Only the first prompt's label is localized, and only when it has a label.
			if (response.promptParams.Count > 0 && response.promptParams[0].Label != null)
			{
				response.promptParams[0].Label = S._S(response.promptParams[0].Label);
			}

			// Each follow-up step below has its own try/catch, so a failure in one is logged, the
			// remaining steps still run and the successful response is still returned.
			if (response.status == "OK")
			{
				try
				{
					// Adds the saved objects to the user's recent-items shelf and stores what was
					// added on the response.
					response.recentlyItemsAdded = MyShelf.MyShelfController.AddRecentObjectsToShelf(this.SessionContext, response);
				}
				catch (Exception e)
				{
					string msg = S._S("MyShelfItem update failed: {0}.", e.Message);
					_logger.LogError(SubSystemID.WEB_SERVICES, LoggingContext.FromSessionContext(SessionContext), e, msg, HttpContext.Current.Request.UserHostAddress);
				}

				try
				{
					UpdateTenantConfigCacheIfNeeded(data, actionParams, SessionContext);
				}
				catch (Exception e)
				{
					string msg = S._S("Tenant settings update failed: {0}.",  e.Message);
					_logger.LogError(SubSystemID.WEB_SERVICES, LoggingContext.FromSessionContext(SessionContext), e, msg, HttpContext.Current.Request.UserHostAddress);
				}

				// The form-specific conversion runs only when the client named its form in
				// userParams under the key "formName".
				if ((actionParams?.FormParams?.userParams != null) && actionParams.FormParams.userParams.ContainsKey("formName"))
				{
					var formName = actionParams.FormParams.userParams["formName"].ToString();
					try
					{
						UpdateResponseAccourdingToFormName(response, formName);
					}
					catch (Exception e)
					{
						string msg = S._S("Unable to update response to using in form {0}", formName);
						_logger.LogError(SubSystemID.WEB_SERVICES, LoggingContext.FromSessionContext(SessionContext), e, msg, HttpContext.Current.Request.UserHostAddress);
					}
				}
				if (actionParams?.GridParams != null)
				{
					try
					{
						// For each grid record of type "Frs_ops_project#": if it is the user's
						// active metadata project and is now closed, the active project is
						// switched to the default project id.
						foreach (TypedGroupObjectReference record in actionParams.GridParams.recordIds.Where(record => record.ObjectType == "Frs_ops_project#"))
						{
							Microsoft.AspNetCore.Http.HttpContext contextConverted = ContextConverter.Convert(HttpContext.Current);
							MetadataProjectInfo activeMetadataProjectInfo = MetadataProjectController.GetUserActiveMetadataProject(contextConverted, SessionContext);
							if (activeMetadataProjectInfo != null && activeMetadataProjectInfo.Id == record.RecordId && !activeMetadataProjectInfo.IsOpen)
							{
								//Select the default project if the selected project record has been closed
								MetadataProjectController.SetActiveProject(ChangeLogger.DefaultProjId, MetadataProjectController.CookieActiveProjectProvider, contextConverted, this.SessionContext);
							}
						}
					}
					catch (Exception e)
					{
						string msg = S._S("Unable to select default project after closing selected project.");
						_logger.LogError(SubSystemID.WEB_SERVICES, LoggingContext.FromSessionContext(SessionContext), e, msg, HttpContext.Current.Request.UserHostAddress);
					}
				}
			}

			if (performanceLog && data != null)
			{
				// Only the data argument is serialized; actionParams and promptParams appear as
				// "..." in the logged text.
				var builder = new StringBuilder();
				var writer = XmlWriter.Create(builder);
				try
				{
					// writes the data object to a string for logging
					data.WriteXml(writer);
					writer.Flush();
				}
				catch (Exception e)
				{
					// A serialization failure is written into the logged text instead of being
					// thrown, so performance logging never fails the call.
					builder.Append("Failed to serialize parameter data into XML "+e.Message);
				}
				string serializedData =string.Format("shouldSave = {0}, data = {1}, actionParams = ..., promptParams = ...", shouldSave, builder);
				// record the call to the performance log if enabled
				ServiceManager.HttpContextCore.IHttpSessionCore httpSessionCore = ContextConverter.Convert(SessionContext);
				Logger.Instance.LogPerformance(httpSessionCore, HttpContext.Current.Request.UserHostAddress, startDateTime,
					"Save.SaveDataExecuteAction", SubSystemID.WEB_SERVICES.ToString(), serializedData);
			}

			return response;
		}

		/// <summary>
		/// Runs an action through the action service. With contextId null it starts a quick action;
		/// otherwise it resumes the execution that contextId identifies. The action id comes from
		/// FormParams when present, else from GridParams.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public SaveActionAndContextResponse ExecuteAction(ActionParams actionParams, List<PromptData> promptParams, SerializableDictionary<string, SaveDataItem> data, string contextId)
		{
			string actionId = actionParams.FormParams?.actionId ?? actionParams?.GridParams?.actionId;
			IActionServiceClient actionService = new ActionServiceClient(this.SessionContext);
			var request = new ExecuteActionRequest()
			{
				SessionKey = SessionContext.SessionKey(),
				TenantId = SessionContext.ApplicationID(),
				BusObId = actionParams.FormParams?.objectId,
				ActionId = actionId,
				ContextId = contextId,
				PromptData = promptParams,
				ActionParams = actionParams,
				Data = data
			};
			SaveActionAndContextResponse response;
			if (contextId != null)
			{
				response = actionService.ResumeExecution(request);
			}
			else
			{
				response = actionService.ExecuteQuickAction(request);
			}

			// Each post-action is an array whose element 0 is its name and element 1 its
			// parameter. Parameters arrive as JSON arrays (JArray), so two known kinds are
			// converted to typed objects that the script client can serialize.
			for (int i = 0; i < (response.PostActions?.Count ?? 0); i++)
			{
				object[] postActionData = response.PostActions[i];
				//convert JSON formats into compatible object types to run the postAction
				if (postActionData != null && postActionData.Length > 1 && Equals("feedbackOpenRptViewer", postActionData[0]))
				{
					//outParam is Array of RptParamValues
					var arrayOutParam = postActionData[1] as JArray;
					if (arrayOutParam != null)
					{
						// For "feedbackOpenRptViewer" the parameter becomes an RptParamValues
						// array.
						postActionData[1] = arrayOutParam.ToObject<RptParamValues[]>();
					}
				}
				if (postActionData != null && postActionData.Length > 1 && Equals("feedbackObjectsFindAndReplace", postActionData[0]))
				{
					//outParam is Array of objects
					JArray arrayOutParam = postActionData[1] as JArray;
					if (arrayOutParam != null)
					{
						// For "feedbackObjectsFindAndReplace" the parameter becomes object[]; if
						// its first element is itself a JArray, it becomes a List<string>. Other
						// elements stay as ToObject returned them.
						object[] outParam = arrayOutParam.ToObject<object[]>();
						JArray strArray = outParam[0] as JArray;
						if (strArray != null)
						{
							outParam[0] = strArray.ToObject<List<string>>();//converting JSON format to string for JSON serializability.
						}
						postActionData[1] = outParam;
					}
				}
			}

			return response;
		}

		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse SaveDataAndExecuteNeuronAction(bool shouldSave, SerializableDictionary<string, SaveDataItem> data, ActionParams actionParams,
			List<PromptData> promptParams, string nwfActionId)
		{
			// Overwrites any actionId the client sent with nwfActionId, then follows the normal
			// save-and-action path; FormParams must be present.
			actionParams.FormParams.actionId = nwfActionId; // Assign required parameter
			return SaveDataExecuteAction(shouldSave, data, actionParams, promptParams);
		}
		/// <summary>
		/// Converts the response's field values for the named form, only for responses whose main
		/// id starts with "(newcli"; any other id is treated as an update and left unchanged.
		/// </summary>
		private void UpdateResponseAccourdingToFormName(SaveAndActionResponse response, string formName)
		{
			if (!response.mainId.StartsWith("(newcli"))
			{
				//update operation
				return;
			}

			var form = Meta.Readonly.Get<IFormMetaData>(formName, SessionContext);
			// The table is looked up from the type recorded for the new main object in
			// response.newObjectTypes.
			var table = Meta.Readonly.Get<ITableMetaData>(response.newObjectTypes[response.mainId], SessionContext);

			// A missing form or table, or one bound to a different table, is logged as a warning;
			// the conversion below is still called with the same form and table.
			if (form == null || table == null || table.TableRef != form.TableRef)
			{
				string errorMsg = S._S("Form and table are inconsisten or names incorrect");
				_logger.LogWarn(SubSystemID.WEB_SERVICES, LoggingContext.FromSessionContext(SessionContext), errorMsg, HttpContext.Current.Request.UserHostAddress);
			}

			FieldDataConversions.TryConvertFormFieldValues(form, table, SessionContext, ref response);
		}

		/// <summary>
		/// Deletes the given cache keys by their string form and applies the reset rules; null or
		/// empty inputs are skipped.
		/// </summary>
		private void UpdateTenantConfigCacheIfNeeded(ISessionContext context, IEnumerable<HeatCacheKey> cacheKeys, IEnumerable<HeatCacheResetRule> cacheResetRules, IEnumerable<string> authProviders)
		{
			if (cacheKeys != null && cacheKeys.Any())
			{
				HeatCacheController.Cache.Delete(cacheKeys.Select(k => k.ToString()));
			}

			if (cacheResetRules != null && cacheResetRules.Any())
			{
				HeatCacheController.Cache.ResetCache(cacheResetRules);
			}
		}

		/// <summary>
		/// Writes a tenant's seat, session-timeout and licensed-device settings from the central
		/// config service into the TenantSetting table of that tenant's own database. It updates
		/// first and inserts only when no row was updated. Returns without writing when the tenant
		/// is not found.
		/// </summary>
		private static void UpdateTenantSetting(ISessionContext sessionContext, SaveDataItem p)
		{
			var licencedDevicesColumPresent = false;

			string tenantId = p.objectId;

			if (p.op == "insert")
			{
				// For an insert, objectId is the client-side key of the new object, so the tenant
				// is identified by the TenantUrl value in that object's own data.
				tenantId = (string)p.currentData.Objects[tenantId].Values["TenantUrl"];
			}

			TenantSetting tenant = ServiceFactory.GetService<IConfigServiceAPI>().GetTenant(tenantId);
			if (tenant == null)
				return;

			TenantRecord tenantRecord = tenant.TenantRecord;
			// One timestamp serves every date column written, so on insert LastModDateTime and
			// CreatedDateTime are equal.
			DateTime lastModDateTime = DateTime.Now;
			// The connection uses the tenant record's provider and connection string, not the
			// current session's database.
			using (var connection = new Connection(new ConnectionParams(tenantRecord.ProviderName, tenantRecord.DBConnectionString, tenantRecord.UseServerTimeZone, tenantRecord.TenantId)))
			{
				// The column check runs only when the tenant has a positive device count; with
				// zero, LicensedDevices is neither checked nor written.
				if (tenant.LicensedDevices > 0)
				{
					licencedDevicesColumPresent = SchemaQuery.ColumnExists(connection, "TenantSetting", "LicensedDevices");
				}

				var upd = new Update("TenantSetting") { Connection = connection };
				upd.SetValue("TenantId", tenant.RecId);
				upd.SetValue("StartDateTime", tenant.CreatedDateTime);
				upd.SetValue("NamedSeats", tenant.NamedSeats);
				upd.SetValue("ConcurrentSeats", tenant.ConcurrentSeats);
				upd.SetValue("SessionTimeout", tenant.SessionTimeout);
				upd.SetValue("LastModBy", sessionContext.LoginID());
				upd.SetValue("LastModDateTime", lastModDateTime);

				if (licencedDevicesColumPresent)
				{
					upd.SetValue("LicensedDevices", tenant.LicensedDevices);
				}

				// Zero rows updated means no TenantSetting row exists for this tenant id, so one
				// is inserted with a new RecId, the same values, creation fields and ReadOnly set
				// to 1.
				if (upd.Execute() == 0)
				{
					string newId = ODB.NewGuid(sessionContext.ApplicationID());
					var ins = new Insert("TenantSetting") { Connection = connection };
					ins.SetValue("RecId", newId);
					ins.SetValue("TenantId", tenant.RecId);
					ins.SetValue("StartDateTime", tenant.CreatedDateTime);
					ins.SetValue("NamedSeats", tenant.NamedSeats);
					ins.SetValue("ConcurrentSeats", tenant.ConcurrentSeats);
					ins.SetValue("SessionTimeout", tenant.SessionTimeout);
					ins.SetValue("LastModBy", sessionContext.LoginID());
					ins.SetValue("LastModDateTime", lastModDateTime);
					ins.SetValue("CreatedBy", sessionContext.LoginID());
					ins.SetValue("CreatedDateTime", lastModDateTime);
					ins.SetValue("ReadOnly", 1);

					if (licencedDevicesColumPresent)
					{
						ins.SetValue("LicensedDevices", tenant.LicensedDevices);
					}

					ins.Execute();
				}
			}
		}

		/// <summary>
		/// Applies object-matching field updates through ObjectMatchingController, which receives
		/// GetFormMetadataList as its form-metadata callback.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse ExecuteUpdateFields(ObjectMatchingUpdateField[] updateFields, DataModel mainData, DataModel matchedData, string mainObjId, string matchedObjId, string mainTableRef, string matchedTableRef)
		{
			SessionAssert(500);

			return ObjectMatchingController.ExecuteUpdateButtonAction(updateFields, mainTableRef, mainObjId, matchedTableRef, matchedObjId, mainData, matchedData, this.SessionContext, this.GetFormMetadataList);
		}

		/// <summary>
		/// Same as ExecuteUpdateFields but also passes layoutName and formViewName, which
		/// GetFormMetadataList needs to return anything other than null.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse ExecuteUpdateFieldsWithControls(ObjectMatchingUpdateField[] updateFields, DataModel mainData, DataModel matchedData, string mainObjId, string matchedObjId, string mainTableRef, string matchedTableRef, string layoutName, string formViewName)
		{
			SessionAssert(500);

			return ObjectMatchingController.ExecuteUpdateButtonAction(updateFields, mainTableRef, mainObjId, matchedTableRef, matchedObjId, mainData, matchedData, layoutName, formViewName, this.SessionContext, this.GetFormMetadataList);
		}

		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse CommitUpdateFields(ObjectMatchingUpdateField[] updateFields, DataModel mainData, DataModel matchedData, string mainObjId, string matchedObjId, string mainTableRef, string matchedTableRef)
		{
			SessionAssert(500);

			// The controller receives a factory rather than an ExecuteAction instance.
			return ObjectMatchingController.CommitUpdateButtonAction(updateFields, mainTableRef, mainObjId, matchedTableRef, matchedObjId, mainData, matchedData, this.SessionContext, () => new ExecuteAction(), this.GetFormMetadataList);
		}

		/// <summary>
		/// Create a new object (HEAT feature)
		/// </summary>
		/// <param name="newData">Type of the object and its fields and values</param>
		/// <returns></returns>
		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse CreateNewObject(ObjectCommandData newData)
		{
			SessionAssert(500);

			return SaveBatch.CreateNewObject(SessionContext, newData);
		}

		/// <summary>
		/// Runs the delete checks without deleting anything and copies their errors and warnings
		/// into the response.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse PreDeleteObject(SerializableDictionary<string, SaveDataItem> data)
		{
			var response = new SaveAndActionResponse { status = "OK" };
			var ddlResult = new DDLResult();

			using (var connection = new Connection(this.SessionContext))
			{
				{
					var valid = new ValidateOnSave(this.SessionContext, connection, ddlResult);
					valid.CheckCriticalLogins(data);
					valid.CheckCriticalLocations(data);
					// Deleted-object references are checked only when the critical login and
					// location checks reported no errors.
					if (!ddlResult.Errors.Any())
					{
						valid.CheckDeletedObjectRefs(data);
					}
				}
				{
					// The metadata reference check always runs and adds to the same ddlResult, so
					// its messages join the earlier ones.
					var valid = new ValidateOnSave2(this.SessionContext, connection, ddlResult);
					valid.CheckMetadataRefs(data);
				}
			}

			if (ddlResult.Errors != null)
			{
				foreach (var errorMessage in ddlResult.Errors)
				{
					response.AddError(errorMessage);
				}
			}

			if (ddlResult.Warnings != null)
			{
				foreach (var warningMessage in ddlResult.Warnings)
				{
					response.AddWarning(warningMessage);
				}
			}

			return response;
		}

		/// <summary>
		/// Deletes the items in data as one batch. Cache keys and reset rules are collected before
		/// the delete runs and cleared after it. Change-log states are computed per item, and one
		/// transaction id is set if any item is logged. Deleted CI items get audit entries before
		/// the batch delete. Empty data returns an "OK" response with nothing done.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public SaveAndActionResponse DeleteObject(SerializableDictionary<string, SaveDataItem> data)
		{
			AttachmentsConfiguration attachmentsConfig = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(SessionContext.ApplicationID());
			var response = new SaveAndActionResponse { status = "OK" };
			if (data.Count == 0)
			{
				return response;
			}

			var cacheKeys = new List<String>();
			var cacheResetRules = new List<HeatCacheResetRule>();
			CollectCacheKeysBeforeDelete(data, SessionContext, cacheResetRules, cacheKeys);

			var changeLog = new Dictionary<string, ChangeLogState>();
			int logCount = 0;

			foreach (var p in data)
			{
				// Every item gets a change-log entry under its key, whether or not it is logged,
				// so the batch delete can look up any item.
				var stat = ChangeLogHelper.IsChangeLogRequired(this.SessionContext, p.Value.op, p.Value.objectId, p.Value.objectType, false);
				changeLog.Add(p.Key, stat);
				if (stat.ToLog)
				{
					logCount++;
				}
			}

			// One transaction id covers all logged deletions in this batch; none is set when no
			// item needs logging.
			if (logCount > 0)
			{
				ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
			}

			var saveItems = data.Select(p => p.Value).ToList();

			try
			{
				if (saveItems.Count > 0 && saveItems != null)
				{
					//logging for the deleted CI item into audit table

					var objectIds = saveItems.Where(x => x.op.ToLower() == "delete" && x.objectType.ToUpper() == "CI#")
							.Select(x => x.objectId);

					if (objectIds != null && objectIds.Count() > 0)
					{
						foreach (var ciObjectRecId in objectIds)
						{
							CreateAuditEntryforCIItem(ciObjectRecId);
						}
					}


				}
			}
			catch (Exception ex)
			{
				_logger.LogError(SubSystemID.CI, LoggingContext.FromSessionContext(this.SessionContext), ex, "Error saving the deleted CI into audit workspace", null);
			}

			// The response is replaced by the batch result, so the status returned is the
			// delete's.
			response = SaveBatch.DeleteMultipleObjects(saveItems, this.SessionContext, new ExecuteAction(), changeLog, attachmentsConfig);
			// Collected cache entries are cleared after the delete whatever its status.
			if (cacheKeys.Any())
			{
				HeatCacheController.Cache.Delete(cacheKeys);
			}
			if (cacheResetRules.Any())
			{
				HeatCacheController.Cache.ResetCache(cacheResetRules);
			}
			return response;
		}

		/// <summary>
		///  Clean cache by BO
		/// </summary>
		/// <param name="tableRef"></param>
		/// <param name="masterTableRef">Table that contain cacheBy BO (if available)</param>
		public static IEnumerable<HeatCacheKey> GetBusinessObjectCacheKeys(string tableRef, string masterTableRef, ISessionContext sessionContext)
		{
			var HeatCacheKeys = new List<HeatCacheKey>();

			BusinessObjectCacheKeySection section = null;

			try
			{
				section = Global.ConfigEditor.BusinessObjectCacheKeyConfiguration;
			}
			catch (ConfigurationException exception)
			{
				_logger.LogError(SubSystemID.CACHING, LoggingContext.FromSessionContext(sessionContext), exception, null, null);
			}
			if (section == null)
			{
				return HeatCacheKeys;
			}

			var allTableRefs = GetAllTableRefs(tableRef, sessionContext);
			var masterTableRefs = GetAllTableRefs(masterTableRef, sessionContext);

			var cacheKeyElements = section.CacheKeys.Cast<BOCacheKeyElement>()
				.Where(c => allTableRefs.Contains(c.TableRef, StringComparer.OrdinalIgnoreCase) ||
							(c.TrackChildUpdates && masterTableRefs.Contains(c.TableRef, StringComparer.OrdinalIgnoreCase)));

			foreach (var cacheKeyElement in cacheKeyElements)
			{
				HeatCacheItemType heatCacheItemType;
				// An entry whose CacheItemType does not parse as a HeatCacheItemType is logged and
				// skipped; the other entries are still processed.
				if (Enum.TryParse(cacheKeyElement.CacheItemType, out heatCacheItemType))
				{
					foreach (BOCacheKeyNameElement cacheKeyName in cacheKeyElement.Keys)
					{
						string keyPart2 = cacheKeyName.Name;
						var heatCacheKey = new HeatCacheKey(heatCacheItemType, sessionContext.ApplicationID(), cacheKeyElement.TableRef, keyPart2);

						if (cacheKeyName.LanguageSpecific)
						{
							heatCacheKey.LanguagePack = sessionContext.LanguagePack();
						}

						HeatCacheKeys.Add(heatCacheKey);
					}
				}
				else
				{
					_logger.LogError(SubSystemID.CACHING, LoggingContext.FromSessionContext(sessionContext), new Exception($"Invalid CacheItemType: {Convert.ToString(cacheKeyElement.CacheItemType)}"), null, null);
				}
			}

			return HeatCacheKeys;
		}

		/// <summary>
		/// Returns all table refs from the table's metadata as a case-insensitive set. An empty or
		/// unknown tableRef gives an empty set, so callers can call Contains without checking for
		/// null.
		/// </summary>
		private static HashSet<string> GetAllTableRefs(string tableRef, ISessionContext sessionContext)
		{
			if (String.IsNullOrEmpty(tableRef))
			{
				return new HashSet<string>();
			}
			var tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
			if (tableMetaData == null)
			{
				return new HashSet<string>();
			}

			return new HashSet<string>(tableMetaData.AllTableRefs(), StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Gets the form metadata used in the layout, FormMetadata for tabs that are bound to the given tableRefs
		/// </summary>
		/// <param name="layoutName">Name of the layout</param>
		/// <param name="formViewName">Name of the form view within the layout</param>
		/// <param name="mainObjId">Object id for the form</param>
		/// <param name="mainTableRef">Table reference for the main object</param>
		/// <param name="matchedTableRef">Table reference for the matched objec</param>
		/// <returns>List of IFormMetaData</returns>
		private List<IFormMetaData> GetFormMetadataList(string layoutName, string formViewName, string mainObjId, string mainTableRef, string matchedTableRef)
		{
			List<IFormMetaData> formMetadataList = null;

			if (!String.IsNullOrEmpty(layoutName) && !String.IsNullOrEmpty(formViewName))
			{
				// A main id starting with "(new" tells the form view lookup that the object is
				// new.
				var formViewData = WorkspaceDef.FindFormViewData(layoutName, formViewName, mainObjId, mainObjId.StartsWith("(new"), new Dictionary<string, bool>(), this.SessionContext);

				formMetadataList = new List<IFormMetaData>(formViewData.tabDefs.Count + 1) { (IFormMetaData)formViewData.formDef.FormMeta };

				foreach (var p in formViewData.tabDefs)
				{
					if (p.mainForms != null)
					{
						foreach (var keyValPair in p.mainForms)
						{
							if (keyValPair.Key == mainTableRef || keyValPair.Key == matchedTableRef)
							{
								formMetadataList.Add(Meta.Readonly.Get<IFormMetaData>(keyValPair.Value, this.SessionContext));
							}
						}
					}
				}
			}

			return formMetadataList;
		}

		/// <summary>
		/// Links each attachment to the object one at a time. A failure is logged and that id is
		/// left out, so the returned array holds only the ids that were linked, in input order.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public string[] LinkAttachment(string[] attachmentIds, string objectId, string objectType, string relationshipTag)
		{
			SessionAssert(500);
			var attachmentsLinked = new List<string>();

			foreach (var attachmentId in attachmentIds)
			{
				try
				{
					AttachmentsController.LinkAttachment(this.SessionContext, attachmentId, objectId, objectType, relationshipTag);
					attachmentsLinked.Add(attachmentId);
				}
				catch (Exception e)
				{
					_logger.LogError(SubSystemID.ATTACHMENTS, LoggingContext.FromSessionContext(this.SessionContext), e);
				}
			}

			return attachmentsLinked.ToArray();
		}
	}
}

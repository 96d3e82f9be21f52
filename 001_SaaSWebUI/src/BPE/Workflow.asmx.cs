/*
 * Serves the workflow designer's server side as a script-callable ASMX web service. Nearly every
 * web method first calls SessionAssert(500), then hands its arguments to WorkflowController or a
 * related controller and returns the result unchanged. Many methods open a Connection in a using
 * block, so the connection is disposed as soon as the result is returned. Methods that write call
 * ChangeLogger.SetTxIdInSessionContext first; on failure they log through _logAccess under the
 * workflow-management subsystem and rethrow. ServiceCatalogUpdateScenario and NewWorkflow chain
 * several controller calls into one request, and ExecuteWorkflow inserts an event row directly
 * instead of going through the controller.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer;
using DataLayer.Mapping;
using HEAT.SelfService.Models.scObjects;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Fulfillment;
using HEAT.ServiceCatalog.Models.Publication;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.SelfService.Controllers;
using HEAT.WebUI.ChangeLogger;
using SaaS.WebUI.Action;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.Extensions;
using static SaaS.WebUI.Global;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.Services;
using ServiceManager.Logging;
using ServiceManager.StandardizedMetadata;

#endregion

namespace SaaS.WebUI.BPE
{
    /// <summary>
    /// ToolboxItem(false) keeps the class off the designer toolbox, and ScriptService lets browser
    /// script call the web methods with JSON. SessionAssert, SessionContext and GetLoggingContext,
    /// used throughout, come from AdminUiWebService.
    /// </summary>
    [ToolboxItem(false)]
    [ScriptService]
    public class Workflow : AdminUiWebService
    {
        /// <summary>
        /// ASP.NET Core view of the current request, set by either constructor. In this class it is
        /// read only when ServiceCatalogUpdateScenario builds its ChangeLogHelper.
        /// </summary>
        private Microsoft.AspNetCore.Http.HttpContext _httpContextCore;
        /// <summary>
        /// One LogAccess per service instance. Every catch block that logs writes through it, using
        /// the workflow-management subsystem id and a logging context built from the session's
        /// application id.
        /// </summary>
        private LogAccess _logAccess = new LogAccess();

        /// <summary>
        /// The ASMX runtime creates the service through this parameterless constructor, so
        /// HttpContext.Current must be the live request when it runs. The System.Web context is
        /// converted once here and kept for the instance's lifetime.
        /// </summary>
        public Workflow()
        {
            _httpContextCore = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
        }

        /// <param name="httpContext">Net core Http context</param>
        public Workflow(Microsoft.AspNetCore.Http.HttpContext httpContext): base(httpContext)
        {            
            // The caller already holds a Core context, so it is passed to the base class and
            // stored here without any conversion.
            _httpContextCore = httpContext;
        }


        /// <summary>
        /// Returns the export text that the controller builds for the given workflow definition
        /// record id. No connection is opened here; the controller gets only the session context.
        /// </summary>
        [WebMethod(Description = "Get export configuration")]
        public string ExportWorkflow(string wfDefRecId)
        {
            // Each guarded method runs this before it touches data, and nothing below it runs if
            // it throws. IsSessionActive turns that throw into its false result.
            base.SessionAssert(500);
            return WorkflowController.ExportWorkflow(wfDefRecId, SessionContext);
        }

        /// <summary>
        /// Imports workflow XML into the given workflow type. The trailing empty string is passed
        /// through to importWorkflowXML unchanged.
        /// </summary>
        [WebMethod(Description = "Import configuration")]
        public string ImportWorkflow(string wfXML, string wfTypeRecId)
        {
            base.SessionAssert(500);

            try
            {
                // Runs before the import so that whatever it sets in the session context is
                // already in place while the controller writes.
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return WorkflowController.importWorkflowXML(wfXML, wfTypeRecId, SessionContext, string.Empty);
            }
            catch (Exception ex)
            {
                // The exception is logged here and then rethrown with a bare throw, so the caller
                // still receives the original exception and stack trace.
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the editor's block palette for a business object type as an EditorConfig.
        /// </summary>
        [WebMethod(Description = "Return all available blocks")]
        public EditorConfig GetBlocks(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBlocks(BOType, SessionContext);
        }

        /// <summary>
        /// Makes the same controller call as GetWorkflowVersions, but with an empty type id instead
        /// of a caller-supplied one. The false flag is the same in both.
        /// </summary>
        [WebMethod(Description = "Return all available scenarious")]
        public List<WorkflowDefinition> GetScenarios()
        {
            base.SessionAssert(500);
            return WorkflowController.GetScenarios("",false,SessionContext);
        }

        [WebMethod(Description = "Return all available versions for specific workflow")]
        public List<WorkflowDefinition> GetWorkflowVersions(string typeId)
        {
            base.SessionAssert(500);
            return WorkflowController.GetScenarios(typeId,false,SessionContext);
        }

        /// <summary>
        /// Passes an empty exclusion argument in the place where GetWorkflows passes a resolved
        /// workflow type id.
        /// </summary>
        [WebMethod(Description = "Return list of workflow types for particular BO")]
        public List<DropdownItem> GetWorkflowTypes(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetWorkflows(BOType,"",SessionContext);
        }

        [WebMethod(Description = "Return list of workflow definitions with instances for particular BO")]
        public List<WorkflowDefInstances> GetDefInstances(string BOType, string BORecId, string ExcludeWorkflowId)
        {
            base.SessionAssert(500);
            return WorkflowController.GetDefInstances(BOType, BORecId, ExcludeWorkflowId, SessionContext);
        }
        
        /// <summary>
        /// First resolves ExcludeDefinition to its workflow type id, then picks the business object
        /// whose workflows are listed. When IsRelation is exactly "1", that object is the one
        /// reached from BOType through Relationship; any other value, such as "0", "true" or "",
        /// uses BOType itself. IsRelation must not be null, because Equals is called on it.
        /// </summary>
        [WebMethod(Description = "Return list of workflows")]
        public List<DropdownItem> GetWorkflows(string IsObject, string IsRelation, string BOType,
            string Relationship, string ExcludeDefinition)
        {
            base.SessionAssert(500);
            string ExcludeWorkflowTypeId = WorkflowController.getWorkflowTypeId(ExcludeDefinition, SessionContext);

            if(IsRelation.Equals("1"))
            {
                return WorkflowController.GetWorkflows(WorkflowController.getBOForRelationship(BOType,
                    Relationship, SessionContext), ExcludeWorkflowTypeId, SessionContext);
            }
            else
            {
                return WorkflowController.GetWorkflows(BOType, ExcludeWorkflowTypeId, SessionContext);
            }
        }

        /// <summary>
        /// Lists workflows for the business object behind the named search, as resolved by
        /// GetSearchBO, with the same exclusion rule as GetWorkflows.
        /// </summary>
        [WebMethod(Description = "Return list of workflows for particular Search")]
        public List<DropdownItem> GetWorkflowsForSearch(string Search, string ExcludeDefinition)
        {
            base.SessionAssert(500);
            string ExcludeWorkflowTypeId = WorkflowController.getWorkflowTypeId(ExcludeDefinition, SessionContext);
            using (Connection conn = new Connection(SessionContext))
            {
                return WorkflowController.GetWorkflows(WorkflowController.GetSearchBO(Search, SessionContext), ExcludeWorkflowTypeId, SessionContext);
            }
        }

        /// <summary>
        /// Reads the LDAP configuration list through the connection opened here, which is disposed
        /// once the list is returned.
        /// </summary>
        [WebMethod(Description = "Return list of LDAP Configurations")]
        public List<DropdownItem> GetLDAPConfigurations()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetLDAPConfigurations(conn);
            }
        }


        /// <summary>
        /// Loads one workflow instance by id, giving the controller both a fresh connection and the
        /// session context.
        /// </summary>
        [WebMethod(Description = "Return Instance")]
        public WorkflowInstance GetInstance(string InstanceId)
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetInstance(InstanceId, conn, this.SessionContext);
            }
        }

        [WebMethod(Description = "Return list of Searches")]
        public List<DropdownItem> GetSearches(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetSearches(BOType, SessionContext);
        }

        [WebMethod(Description = "Return list of Schedule Entries")]
        public List<DropdownItem> GetSchedules()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(SessionContext))
            {
                return WorkflowController.GetSchedules(conn);
            }
        }

        [WebMethod(Description = "Return Service request templete ID in case of workflow instance of service request otherwise empty")]
        public string GetServiceReqTempId(string InstanceId)
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetServiceReqTempId(InstanceId, conn);
            }
        }

        /// <summary>
        /// Guarded entry point; the lookup itself is done by the overload below, which does not
        /// assert.
        /// </summary>
        [WebMethod(Description = "Return one scenario by id")]
        public WorkflowDefinition GetScenarioById(string id)
        {
            base.SessionAssert(500);
            return GetScenarioByIdWithoutSessionAssert(id);
        }

        /// <summary>
        /// Public but without a WebMethod attribute, so ASMX does not expose it to clients.
        /// ServiceCatalogUpdateScenario calls it after running its own SessionAssert.
        /// </summary>
        public WorkflowDefinition GetScenarioByIdWithoutSessionAssert(string id)
        {
            return WorkflowController.GetScenarioById(id, SessionContext);
        }

        [WebMethod(Description = "Get trigger condition for particular scenario")]
        public string GetTriggerConfiguration(string scenarioId)
        {
            base.SessionAssert(500);
            return WorkflowController.GetTriggerConfiguration(scenarioId, SessionContext);
        }

        /// <summary>
        /// Saves a trigger using caller-supplied XML. The returned flag comes straight from
        /// WorkflowController.SaveTrigger, which runs on the connection opened below.
        /// </summary>
        [WebMethod(Description = "Save trigger condition for particular scenario")]
        public bool SaveTrigger(string id, string scenarioId, string contextBO, string xmlConfig)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                using (Connection conn = new Connection(SessionContext))
                {
                    return WorkflowController.SaveTrigger(id, scenarioId, contextBO, xmlConfig, SessionContext, conn);
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Uses the same save path as SaveTrigger, but the trigger XML is not taken from the
        /// caller. It is produced by GetServiceCatalogTrigger for the scenario id.
        /// </summary>
        [WebMethod(Description = "Save Service Catalog trigger condition for particular scenario")]
        public bool SaveServiceCatalogTrigger(string id, string scenarioId, string contextBO)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                using (Connection conn = new Connection(SessionContext))
                {
                    return WorkflowController.SaveTrigger(id, scenarioId, contextBO, WorkflowController.GetServiceCatalogTrigger(scenarioId), SessionContext, conn);
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Saves a new version of a service-catalog workflow and activates and publishes it. When
        /// template data is supplied, it also points the template's workflow-plan fulfillment at
        /// that new version inside one object transaction. Returns the new version's id. With data
        /// set to null, only the workflow steps run, which is how NewWorkflow calls it.
        /// </summary>
        [WebMethod(Description = "Update already existent scenario by id")]
        public string ServiceCatalogUpdateScenario(string workflowId, string xmlConfig, ServiceReqTemplateData data)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                using (Connection conn = new Connection(SessionContext))
                {
                    // Here xmlConfig is overwritten. updateWorkflowVersion receives the XML and
                    // returns a definition id, and from this line on xmlConfig holds that id
                    // rather than XML. The trigger comes from GetServiceCatalogTrigger and the
                    // schedule and exception-handling arguments are null. The final flag is true,
                    // where UpdateScenario passes false.
                    xmlConfig = WorkflowController.updateWorkflowVersion(workflowId, xmlConfig, WorkflowController.GetServiceCatalogTrigger(workflowId), null, null, SessionContext, conn, true);
                    // Reads back the definition just saved, so that its TypeId and lastModified
                    // can be handed to the next call.
                    WorkflowDefinition newVersionDefinition = GetScenarioByIdWithoutSessionAssert(xmlConfig);
                    // Calls the Services-namespace overload with both boolean flags true.
                    // ActivateWorkflowDefinition and PublishWorkflowDefinition set only the first
                    // or only the second flag. The read-back lastModified is passed along with the
                    // new id.
                    SaaS.WebUI.Services.WorkflowController.updateWorkflowVersion(xmlConfig, newVersionDefinition.TypeId, true, true, newVersionDefinition.lastModified, SessionContext, conn);
                    // Template handling runs only when the caller sent template data. Without it,
                    // the method returns the new id right after the two version calls.
                    if (data != null)
                    {
                        var session = SessionContext;
                        string language, locale;
                        var loginId = session.LoginID();
                        UserInfoController.RetrieveUserInfo(out language, out locale, session);
                        string notifyAssignTeam, notifyAssignOwner;
                        // Loads the stored template by the incoming strRecId. From here on, the
                        // stored record, not the caller's data, supplies the name, description,
                        // status and icon.
                        ServiceReqTemplateData DBdata = ServiceReqTemplateController.GetExistingTemplateById(data.strRecId, conn, loginId, out notifyAssignTeam, out notifyAssignOwner,
                            new List<string[]>(), new List<string>(), Global.Localization.DefaultLanguagePack);
                        // A missing template aborts with a localized exception before any
                        // transaction is opened. The outer catch logs it and rethrows it.
                        if (DBdata == null)
                        {
                            throw new System.ApplicationException(S._S("Template does not exist."));
                        }

                        // Publication summary built from the stored template's values, carrying
                        // the incoming record id and deliberately empty category and parameter
                        // lists.
                        PublicationBrief data1 = new PublicationBrief
                        {
                            strRecId = data.strRecId,
                            lstCategories = new List<string>(),
                            strName = DBdata.strName,
                            strDescription = DBdata.strDescription,
                            strStatus = DBdata.strStatus,
                            strIcon = DBdata.strIcon,
                            lstParameters = new List<ServiceReqTemplateParam.PublicationParameterBrief>(),

                        };

                        // Changes are staged in this transaction and reach Commit only when
                        // Execute reports no errors; the using block disposes the transaction in
                        // every case.
                        using (scObjectTransaction tran = new scObjectTransaction(session, conn))
                        {
                            // The response starts as OK. Execute later receives both its errors
                            // collection and the response itself.
                            SaveAndActionResponse response = new SaveAndActionResponse { status = "OK" };
                            // DBdata gets the fulfillment currently stored for the template, while
                            // data keeps the caller's fulfillment. CreateUpdateFulfillment
                            // receives both.
                            DBdata.FulfillmentAction = FulfillmentController.GetFulfillmentByTemplateId(data.strRecId, conn, session);
                            // Only a workflow-plan fulfillment is repointed: its strWorkflowId
                            // becomes the new version id held in xmlConfig. Other fulfillment
                            // kinds pass through untouched.
                            if (data.FulfillmentAction is FulfillmentWorkflowPlan)
                            {
                                ((FulfillmentWorkflowPlan)data.FulfillmentAction).strWorkflowId = xmlConfig;
                            }

                            // This helper and list collect change-log records during
                            // CreateUpdateFulfillment. SaveChangeLogData persists them after the
                            // commit.
                            ChangeLogHelper logHelper = new ChangeLogHelper(session, _httpContextCore);
                            var chanelogList = new List<ChangeLoggerRecord>();
                            FulfillmentController.CreateUpdateFulfillment(data, DBdata, data1, tran, conn, GetAttachmentsConfiguration(), logHelper, chanelogList);

                            // Order is Execute, then AssignRealIds, then the error check. Any
                            // collected error becomes an exception carrying the combined message
                            // text, so Commit is skipped.
                            tran.Execute(response.errors, new ExecuteAction(), response);
                            tran.AssignRealIds();
                            if (response.errors.HasErrors())
                            {
                                throw new Exception(response.errors.GetMessageText());
                            }

                            // AssignRealIds runs a second time after Commit. SaveChangeLogData
                            // runs last, after that second call.
                            tran.Commit();
                            tran.AssignRealIds();
                            ChangeLogHelper.SaveChangeLogData(tran, conn, logHelper, chanelogList);
                        }
                    }
                    // The new definition id is returned whether or not template data was
                    // processed.
                    return xmlConfig;
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Saves a new version from the designer with caller-supplied trigger, schedule and
        /// exception-handling values. It returns the id produced by updateWorkflowVersion, with the
        /// last flag false.
        /// </summary>
        [WebMethod(Description = "Update already existent scenario by id")]
        public string UpdateScenario(string id, string xmlConfig, string xmlTriggerConfig, string triggerScheduleRecId, string xmlExceptionHandling)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                using (Connection conn = new Connection(SessionContext))
                {
                    return WorkflowController.updateWorkflowVersion(id, xmlConfig, xmlTriggerConfig, triggerScheduleRecId, xmlExceptionHandling, SessionContext, conn, false);
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Creates a scenario from the given id, name and XML on its own connection and returns the
        /// controller's string result.
        /// </summary>
        [WebMethod(Description = "Create new scenario")]
        public string NewScenario(string id, string name, string xmlConfig)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                using (Connection conn = new Connection(SessionContext))
                {
                    return WorkflowController.NewScenario(id, name, xmlConfig, SessionContext, conn);
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }


        /// <summary>
        /// Returns the integration list from the controller using only the session context.
        /// </summary>
        [WebMethod(Description = "Return all available SCCM Integrations")]
        public List<DropdownItem> GetCMDB()
        {
            base.SessionAssert(500);
            return WorkflowController.GetCMDB(SessionContext);
        }

        [WebMethod(Description = "Return QuickActions by Name")]
        public List<string> FindQuickActionByName(string BOType, string quickActionName)
        {
            return WorkflowController.FindQuickActionByName(BOType, quickActionName, SessionContext);
        }

        /// <summary>
        /// Fixes the action type to RemoteScriptExecution and passes two extra true flags that the
        /// plain GetQuickActions call below does not pass.
        /// </summary>
        [WebMethod(Description = "Return server side Remote QuickActions")]
        public List<DropdownItem> GetRemoteQuickActions(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetQuickActions("RemoteScriptExecution", BOType, SessionContext, true, true);
        }

        [WebMethod(Description = "Return all available QuickActions")]
        public List<DropdownItem> GetQuickActions(string actionType, string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetQuickActions(actionType, BOType, SessionContext);
        }

        /// <summary>
        /// Thin wrapper: bCatalog is true, so catalogId is converted to a task type name before the
        /// lookup.
        /// </summary>
        [WebMethod(Description = "Return available QuickActions by Task Catalog")]
        public List<DropdownItem> GetQuickActionsByTaskCatalog(string actionType, string catalogId)
        {
            return GetQuickActionsByTask(actionType, catalogId, true);
        }

        /// <summary>
        /// Thin wrapper: bCatalog is false, so taskType is used directly as the task type.
        /// </summary>
        [WebMethod(Description = "Return available QuickActions by Task Type")]
        public List<DropdownItem> GetQuickActionsByTaskType(string actionType, string taskType)
        {
            return GetQuickActionsByTask(actionType, taskType, false);

        }

        /// <summary>
        /// With bCatalog true, taskParam is a task catalog id that is first turned into a task type
        /// name; with false, it is already the task type. A blank or whitespace-only taskParam
        /// returns GetEmptyList without a lookup. Otherwise an item with empty RecId and Name is
        /// inserted at index 0, so a lookup returning two actions yields three items, the first
        /// blank. taskParam must not be null, because Trim is called on it.
        /// </summary>
        [WebMethod(Description = "Return available QuickActions by Task")]
        public List<DropdownItem> GetQuickActionsByTask(string actionType, string taskParam, bool bCatalog)
        {
            base.SessionAssert(500);
            List<DropdownItem> list = new List<DropdownItem>();
            if (string.IsNullOrEmpty(taskParam.Trim()))
            {
                list = WorkflowController.GetEmptyList();
            }
            else
            {
                list = WorkflowController.GetQuickActions(actionType, (bCatalog ? WorkflowHelper.GetTaskTypeNameByTaskCatalog(taskParam, SessionContext) : taskParam), SessionContext);
                list.Insert(0, new DropdownItem { RecId = string.Empty, Name = string.Empty });
            }
            return list;
        }


        [WebMethod(Description = "Return all available QuickActions")] 
        public List<DropdownItem> GetQuickActionsForGroupBO(string actionType, string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetQuickActionsForGroupBO(actionType, BOType, SessionContext);
        }

        [WebMethod(Description = "Return all available QuickActions for Relationship")]
        public List<DropdownItem> GetQuickActionsForRelationship(string actionType, string BOType, string Relationship)
        {
            base.SessionAssert(500);
            return WorkflowController.GetQuickActionsForGroupBO(actionType, WorkflowController.getBOForRelationship(BOType,
                    Relationship, SessionContext), SessionContext);
        }

        [WebMethod(Description = "Return all available QuickActions for Search")]
        public List<DropdownItem> GetQuickActionsForSearch(string actionType, string Search)
        {
            base.SessionAssert(500);
            return WorkflowController.GetQuickActions(actionType, WorkflowController.GetSearchBO(Search, SessionContext), SessionContext);
        }

        /// <summary>
        /// Each validation-data row maps column 0 to RecId and column 1 to Name, so every row must
        /// have at least two entries.
        /// </summary>
        [WebMethod(Description = "Return all available Teams")]
        public List<DropdownItem> GetTeams()
        {
            base.SessionAssert(500);
            List<string[]> rawData = WorkflowController.GetValidationData(SessionContext, "Team of StandardUserTeam", null);
            List<DropdownItem> result = new List<DropdownItem>();
            foreach (var item in rawData)
            {
                result.Add(new DropdownItem { RecId = item[0], Name = item[1] });
            }
            return result;
        }

        /// <summary>
        /// A whitespace-only id counts as empty. Both an empty id and a lookup with no teams return
        /// GetEmptyList, so callers get the same result in either case.
        /// </summary>
        [WebMethod(Description = "Return teams by Task Catalog")]
        public List<DropdownItem> GetTeamsByTaskCatalog(string catalogId)
        {
            base.SessionAssert(500);
            List<DropdownItem> list = new List<DropdownItem>();
            if (string.IsNullOrEmpty(catalogId.Trim()))
            {
                list = WorkflowController.GetEmptyList();
            }
            else
            {
                list = WorkflowController.GetTaskCatalogTeam(catalogId, SessionContext);
                if (list.Count == 0)
                {
                    list = WorkflowController.GetEmptyList();
                }
            }
            return list;
        }

        [WebMethod(Description = "Return all available Departments")]
        public List<DropdownItem> GetDepartments()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(SessionContext))
            {
                return WorkflowController.GetDepartments(conn);
            }
        }

        /// <summary>
        /// Passes the fixed filter "all"; GetUsersWithFilter below makes the same call with the
        /// caller's filter in its place.
        /// </summary>
        [WebMethod(Description = "Return available Users")]
        public List<DropdownItem> GetUsers(string team, string department)
        {
            base.SessionAssert(500);
            return WorkflowController.GetUsers(team, department, "all", SessionContext);
        }

        [WebMethod(Description = "Return Users by pattern")]
        public List<DropdownItem> GetUsersWithFilter(string team, string department, string filter)
        {
            base.SessionAssert(500);
            return WorkflowController.GetUsers(team, department, filter, SessionContext);
        }
        /// <summary>
        /// An empty or null team skips the lookup, so the result is a new zero-length list rather
        /// than the GetEmptyList result. Rows are mapped as in GetTeams.
        /// </summary>
        [WebMethod(Description = "Return all available team members")]
        public List<DropdownItem> GetTeamUsers(string team)
        {
            base.SessionAssert(500);
            List<string[]> rawData = new List<string[]>();
            if (!string.IsNullOrEmpty(team))
            {
                rawData = WorkflowController.GetValidationData(SessionContext, "DisplayName of Employee with LoginID value by Team", team);
            }
            List<DropdownItem> result = new List<DropdownItem>();
            foreach (var item in rawData)
            {
                result.Add(new DropdownItem { RecId = item[0], Name = item[1] });
            }
            return result;
        }

        [WebMethod(Description = "Return owner by Task Catalog")]
        public List<DropdownItem> GetTeamUsersByTaskCatalog(string catalogId)
        {
            base.SessionAssert(500);
            List<DropdownItem> list = new List<DropdownItem>();
            if (string.IsNullOrEmpty(catalogId.Trim()))
            {
                list = WorkflowController.GetEmptyList();
            }
            else
            {
                list = WorkflowController.GetTaskCatalogOwner(catalogId, SessionContext);
                if (list.Count == 0)
                {
                    list = WorkflowController.GetEmptyList();
                }
            }
            return list;
        }

        /// <summary>
        /// Both catalogId and teamName must be non-blank, or the result is GetEmptyList. Owners
        /// found through the catalog take priority. Only when there are none is
        /// GetTeamUsers(teamName) tried, and that call runs SessionAssert again. For example, a
        /// catalog with no owner and a team of two members returns those two members. If both
        /// lookups are empty, the result is GetEmptyList.
        /// </summary>
        [WebMethod(Description = "Return owner by Task Catalog or by Team")]
        public List<DropdownItem> GetTeamUsersByTaskCatalogOrTeam(string catalogId,string teamName)
		{
		    base.SessionAssert(500);
		    List<DropdownItem> list = new List<DropdownItem>();
		    if (string.IsNullOrEmpty(catalogId.Trim()) || string.IsNullOrEmpty(teamName.Trim()))
            {
		        list = WorkflowController.GetEmptyList();
            }
            else
            {
                list = WorkflowController.GetTaskCatalogOwner(catalogId, SessionContext);
		        if (list.Count == 0)
		        {
		            //Try with TeamName
                    list = GetTeamUsers(teamName);
                    if (list.Count == 0)
                    {
                        list = WorkflowController.GetEmptyList();
                    }
                    
		        }
            }
		    
		    return list;
		}

        [WebMethod(Description = "Return Priorities List")]
        public List<DropdownItem> GetPriorities()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetPriorities(conn);
            }
        }

        [WebMethod(Description = "Return Contact Groups")]
        public List<DropdownItem> GetContactGroups()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetContactGroups(conn);
            }
        }

        [WebMethod(Description = "Return HOP List")]
        public List<DropdownItem> GetHops()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetHops(conn);
            }
        }

        /// <summary>
        /// catalogId goes to the controller as given, with no blank check, unlike the other
        /// by-catalog lookups in this class.
        /// </summary>
        [WebMethod(Description = "Return HOP List by Task Catalog")]
        public List<DropdownItem> GetHopsByTaskCatalog(string catalogId)
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetHopsByTaskCatalog(catalogId, conn);
            }
        }

        [WebMethod(Description = "Return CI Service List")]
        public List<DropdownItem> GetServiceList()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetServiceList(conn);
            }
        }

        /// <summary>
        /// Team lookup runs on a connection opened here, while GetServiceVendor below passes only
        /// the session context.
        /// </summary>
        [WebMethod(Description = "Return Team List for CI Service")]
        public List<DropdownItem> GetServiceTeam(string serviceId)
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                return WorkflowController.GetServiceTeam(serviceId, conn);
            }
        }


        [WebMethod(Description = "Return Vendor List for CI Service")]
        public List<DropdownItem> GetServiceVendor(string serviceId)
        {
            base.SessionAssert(500);
            return WorkflowController.GetServiceVendor(serviceId, SessionContext);
        }

        /// <summary>
        /// Returns GetEmptyList when serviceId, teamName or taskCatalog is blank, or when
        /// taskCatalog is "no" after trimming. The comparison is case-sensitive, so " no " matches
        /// but "No" does not. Otherwise it returns the items for the service and team, and an empty
        /// lookup result is also replaced by GetEmptyList. None of the three arguments may be null.
        /// </summary>
        [WebMethod(Description = "Return Task Catalog Item List by Service & Team")]
        public List<DropdownItem> GetTaskCatalogItems(string serviceId, string teamName, string taskCatalog)
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                List<DropdownItem> list = new List<DropdownItem>();
                if (string.IsNullOrEmpty(serviceId.Trim()) || string.IsNullOrEmpty(teamName.Trim()) || string.IsNullOrEmpty(taskCatalog.Trim()) 
                    || (!string.IsNullOrEmpty(taskCatalog.Trim()) && taskCatalog.Trim().Equals("no")) )
                {
                    list = WorkflowController.GetEmptyList();
                }
                else
                {
                    list = WorkflowController.GetTaskCatalogItems(serviceId, teamName, conn);
                    if (list.Count == 0)
                    {
                        list = WorkflowController.GetEmptyList();
                    }
                }
                return list;
            }
        }

       /// <summary>
       /// Follows the same blank and "no" rules as GetTaskCatalogItems, but looks items up by
       /// vendor name instead of team name.
       /// </summary>
       [WebMethod(Description = "Return Task Catalog Item List by Service & Vendor")]
        public List<DropdownItem> GetTaskCatalogItemsByVendor(string serviceId, string vendorName, string taskCatalog)
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(this.SessionContext))
            {
                List<DropdownItem> list = new List<DropdownItem>();
                if (string.IsNullOrEmpty(serviceId.Trim()) || string.IsNullOrEmpty(vendorName.Trim()) || string.IsNullOrEmpty(taskCatalog.Trim())
                    || (!string.IsNullOrEmpty(taskCatalog.Trim()) && taskCatalog.Trim().Equals("no")))
                {
                    list = WorkflowController.GetEmptyList();
                }
                else
                {
                    list = WorkflowController.GetTaskCatalogItemsByVendor(serviceId, vendorName, conn);
                    if (list.Count == 0)
                    {
                        list = WorkflowController.GetEmptyList();
                    }
                }
                return list;
            }
        }

        [WebMethod(Description = "Return Task Type List")]
        public List<DropdownItem> GetTaskTypes()
        {
            base.SessionAssert(500);
            return WorkflowController.GetTaskTypes(SessionContext, string.Empty);
        }

        /// <summary>
        /// taskList is lowercased before the controller sees it, so the case used by the client
        /// does not matter; a null value throws at ToLower.
        /// </summary>
        [WebMethod(Description = "Return Passed in Task Type List")]
        public List<DropdownItem> GetTaskTypesWithParam(string taskList)
        {
            base.SessionAssert(500);
            return WorkflowController.GetTaskTypes(SessionContext, taskList.ToLower());
        }

        /// <summary>
        /// The widest metadata request in this class: both flags true and the "all" filter.
        /// GetBOFields sends true, false, "none"; GetBORelationships sends false, false, "all";
        /// GetOneToOneRelationships sends false, false, "one".
        /// </summary>
        [WebMethod(Description = "Return metadata configuration")]
        public BusinessObjectMetaData GetBOMetaData(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOMetaData(BOType, true, true,"all", SessionContext);
        }

        [WebMethod(Description = "Return BO fields")]
        public BusinessObjectMetaData GetBOFields(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOMetaData(BOType, true, false,"none", SessionContext);
        }

        /// <summary>
        /// Returns the business object's fields with the first LastModDateTime entry removed and a
        /// blank entry placed first.
        /// </summary>
        [WebMethod(Description = "Return BO fields for Trigger")]
        public BusinessObjectMetaData GetBOFieldsForTrigger(string BOType)
        {
            base.SessionAssert(500);

            // The blank entry has empty n and i, r set to true, t set to "string" and l set to 0.
            FieldType f = new FieldType
                {
                    n = string.Empty,
                    i = string.Empty,
                    r = true,
                    t = "string",
                    l = 0
                };
            //get All Fields
            var fields = WorkflowController.GetBOMetaData(BOType, true, false, "none", SessionContext);
            //remove LastModDateTime 
            for (var i = 0; i < fields.Fields.Count; i++)
            {
                // Only the first field whose i equals "LastModDateTime" is removed. The break
                // stops the loop right after RemoveAt, so the shifted index is never read. If no
                // field matches, the list is left as it was.
                if (!fields.Fields[i].i.Equals("LastModDateTime")) continue;
                fields.Fields.RemoveAt(i);
                break;
            }
            // For example, fields A, LastModDateTime, B become blank, A, B.
            fields.Fields.Insert(0, f);

            return fields;
        }

        /// <summary>
        /// Fetches parameters for the service request template id with the "all" filter;
        /// GetSRTParamsByDataType passes the caller's FieldType in its place.
        /// </summary>
        [WebMethod(Description = "Return SRT Params")]
        public BusinessObjectMetaData GetSRTParams(string BOType,string SRTId)
        {
            base.SessionAssert(500);
            return WorkflowController.getSRTParams(SRTId, "all", SessionContext);
        }

        [WebMethod(Description = "Return SRT Params for specific data type")]
        public BusinessObjectMetaData GetSRTParamsByDataType(string BOType, string FieldType,string SRTId)
        {
            base.SessionAssert(500);
            return WorkflowController.getSRTParams(SRTId, FieldType, SessionContext);
        }

        /// <summary>
        /// Makes exactly the same controller call as GetBOFields.
        /// </summary>
        [WebMethod(Description = "Return BO fields from DB")]
        public BusinessObjectMetaData GetRemoteBOFields(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOMetaData(BOType, true, false,"none", SessionContext);
        }

        [WebMethod(Description = "Return BO fields with specific type")]
        public BusinessObjectMetaData GetRemoteBOFieldsByDataType(string BOType, string FieldType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOFieldsByDataType(BOType, FieldType, SessionContext);
        }

        /// <summary>
        /// Makes exactly the same controller call as GetRemoteBOFieldsByDataType.
        /// </summary>
        [WebMethod(Description = "Return BO fields with specific type")]
        public BusinessObjectMetaData GetBOFieldsByDataType(string BOType, string FieldType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOFieldsByDataType(BOType, FieldType, SessionContext);
        }

      
        /// <summary>
        /// Resolves the business object at the far end of Relationship, then requests its fields
        /// with the same flags as GetBOFields.
        /// </summary>
        [WebMethod(Description = "Return BO fields for Relation")]
        public BusinessObjectMetaData GetFieldsForRelationship(string BOType, string Relationship)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOMetaData(WorkflowController.getBOForRelationship(BOType,
                   Relationship, SessionContext),true,false,"none", SessionContext);
        }

        /// <summary>
        /// Resolves the relationship target first, then filters its fields by FieldType, as
        /// GetBOFieldsByDataType does for a direct object.
        /// </summary>
        [WebMethod(Description = "Return BO fields with specific type for Relation")]
        public BusinessObjectMetaData GetFieldsByDataTypeForRelationship(string BOType, string Relationship, string FieldType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOFieldsByDataType(WorkflowController.getBOForRelationship(BOType,
                   Relationship, SessionContext), FieldType, SessionContext);
        }

        [WebMethod(Description = "Return BO relationships")]
        public BusinessObjectMetaData GetBORelationships(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOMetaData(BOType, false, false,"all", SessionContext);
        }

        [WebMethod(Description = "Return one-to-one relationships")]
        public BusinessObjectMetaData GetOneToOneRelationships(string BOType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetBOMetaData(BOType, false, false, "one", SessionContext);
        }

        [WebMethod(Description = "Return list of relationships between two BOs")]
        public List<DropdownItem> GetBOsRelationships(string parentBO, string targetBO)
        {
            base.SessionAssert(500);
            return WorkflowController.getRelationshipsForBO(parentBO, targetBO, SessionContext);
        }

        [WebMethod(Description = "Return list of relationships between two BOs by Task Catalog")]
        public List<DropdownItem> GetBOsRelationshipsByTaskCatalog(string parentBO, string catalogId)
        {
            return GetBOsRelationshipsByTask(parentBO, catalogId, true);
        }
        [WebMethod(Description = "Return list of relationships between two BOs by Task Type")]
        public List<DropdownItem> GetBOsRelationshipsByTaskType(string parentBO, string taskType)
        {
            return GetBOsRelationshipsByTask(parentBO, taskType, false);
        }
        /// <summary>
        /// Resolves the target as GetQuickActionsByTask does: a catalog id is turned into a task
        /// type name when bCatalog is true. A blank taskParam or an empty relationship list returns
        /// GetEmptyList, and no blank first item is added here.
        /// </summary>
        [WebMethod(Description = "Return list of relationships between two BOs by Task")]
        public List<DropdownItem> GetBOsRelationshipsByTask(string parentBO, string taskParam, bool bCatalog)
        {
            base.SessionAssert(500);
            List<DropdownItem> list = new List<DropdownItem>();
            if (string.IsNullOrEmpty(taskParam.Trim()))
            {
                list = WorkflowController.GetEmptyList();
            }
            else
            {
                list = WorkflowController.getRelationshipsForBO(parentBO, (bCatalog ? WorkflowHelper.GetTaskTypeNameByTaskCatalog(taskParam, SessionContext) : taskParam), SessionContext);
                if (list.Count == 0)
                {
                    list = WorkflowController.GetEmptyList();
                }
                
            }
            return list;
        }

        /// <summary>
        /// Returns the relationships between two objects from the group-object variant of the
        /// relationship lookup.
        /// </summary>
        [WebMethod(Description = "Return list of relationships between two BOs for group object")]
        public List<DropdownItem> GetGroupBOsRelationships(string parentBO, string targetBO)
        {
            base.SessionAssert(500);
            return WorkflowController.getRelationshipsForGroupBO(parentBO, targetBO, SessionContext);
        }

        [WebMethod(Description = "Return list of DSM Sync Requests")]
        public List<DropdownItem> GetDSMSyncRequests()
        {
            base.SessionAssert(500);
            using (Connection conn = new Connection(SessionContext))
            {
                return WorkflowController.GetDSMSyncRequests(conn);
            }
        }

        /// <summary>
        /// A blank Field skips the lookup and returns GetEmptyList. An empty operator list from the
        /// controller is replaced the same way, whereas GetOperatorsForBOField returns the
        /// controller's list as is.
        /// </summary>
        [WebMethod]
        public List<DropdownItem> GetOperators(string BOType, string Field)
        {
            base.SessionAssert(500);
            List<DropdownItem> list = new List<DropdownItem>();
            if (string.IsNullOrEmpty(Field.Trim()))
            {
                if (list.Count == 0)
                {
                    list = WorkflowController.GetEmptyList();
                }
            }
            else
            {
                list = WorkflowController.GetOperators(BOType, Field, SessionContext);
                if (list.Count == 0)
                {
                    list = WorkflowController.GetEmptyList();
                }
            }
            return list;
        }

        [WebMethod]
        public List<DropdownItem> GetOperatorsForBOField(string BOType, string Field)
        {
            base.SessionAssert(500);
            return WorkflowController.GetOperators(BOType, Field, SessionContext);
        }

        /// <summary>
        /// A field starting with "#" is a business object field: "#Status" looks up operators for
        /// Status on BOType. Any other value is passed whole to GetOperatorsForType, and BOType is
        /// not used in that case.
        /// </summary>
        [WebMethod]
        public List<DropdownItem> GetSRTOperators(string BOType, string Field)
        {
            base.SessionAssert(500);
            if (Field.StartsWith("#"))
            {
                return WorkflowController.GetOperators(BOType, Field.Substring(1), SessionContext);
            }
            else
            {
                return WorkflowController.GetOperatorsForType(Field);
            }
        }

        /// <summary>
        /// Operators are taken from the field on the object reached through Relationship, not from
        /// BOType itself.
        /// </summary>
        [WebMethod]
        public List<DropdownItem> GetOperatorsForRelationship(string BOType, string Relationship, string Field)
        {
            base.SessionAssert(500);
            return WorkflowController.GetOperators(WorkflowController.getBOForRelationship(BOType,
                Relationship, SessionContext), Field, SessionContext);
        }

        /// <summary>
        /// EnableSession = false turns off ASP.NET session state for this method, yet SessionAssert
        /// still runs. The false flag is passed through to ExpressionController unchanged.
        /// </summary>
        [WebMethod(Description = "", EnableSession = false)]
        public List<string[]> GetAllExpressionFunctions(string applicationContext)
        {
            base.SessionAssert(500);
            return ExpressionController.GetAllExpressionFunctions(applicationContext, false);
        }

        [WebMethod]
        public bool isQuickActionShared(string QAId, string wfDefinitionId)
        {
            base.SessionAssert(500);
            return WorkflowController.isQuickActionShared(QAId, wfDefinitionId, SessionContext);
        }


        [WebMethod]
        public string GetWorkflowForServiceReq(string SRTId)
        {
            base.SessionAssert(500);
            return WorkflowController.getWorkflowForServiceReq(SRTId, SessionContext);
        }

        /// <summary>
        /// Passes false and no connection; NewWorkflow calls the same controller method with true
        /// and its own connection.
        /// </summary>
        [WebMethod]
        public updateWorkflowdefResponse CreateWorkflowType(string BOType, string name, string displayName, string description)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return WorkflowController.createWorkflowType(name, displayName, description, BOType, false, SessionContext, string.Empty);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Passes a null id and default(DateTime), meaning DateTime.MinValue, to the same
        /// controller call that UpdateWorkflowDefinition makes with a real id and timestamp.
        /// </summary>
        [WebMethod]
        public updateWorkflowdefResponse CreateWorkflowDefinition(string workflowType)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return WorkflowController.createWorkflowDefinition(null, workflowType, new DateTime(), SessionContext);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// The caller's lastModified goes to the controller together with the definition id and
        /// workflow type.
        /// </summary>
        [WebMethod]
        public updateWorkflowdefResponse UpdateWorkflowDefinition(string id, string workflowType, DateTime lastModified)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return WorkflowController.createWorkflowDefinition(id, workflowType, lastModified, SessionContext);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes the version identified by id within the given workflow type, passing the
        /// caller's lastModified to the controller.
        /// </summary>
        [WebMethod]
        public updateWorkflowdefResponse DeleteWorkflowDefinition(string id, string workflowType, DateTime lastModified)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return WorkflowController.deleteWorkFlowVersion(id, workflowType, lastModified, SessionContext);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Flags are true then false; PublishWorkflowDefinition below uses false then true, and
        /// ServiceCatalogUpdateScenario sets both.
        /// </summary>
        [WebMethod]
        public updateWorkflowdefResponse ActivateWorkflowDefinition(string id, string workflowType, DateTime lastModified)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return WorkflowController.updateWorkflowVersion(id, workflowType, true, false, lastModified, SessionContext);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        [WebMethod]
        public updateWorkflowdefResponse PublishWorkflowDefinition(string id, string workflowType, DateTime lastModified)
        {
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                return WorkflowController.updateWorkflowVersion(id, workflowType, false, true, lastModified, SessionContext);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Creates a workflow type, a first definition for it, and a saved, activated and published
        /// version built from the definition XML. Each step checks ok, and the first failing step's
        /// response is returned as is. Exceptions are logged and rethrown.
        /// </summary>
        [WebMethod]
        public updateWorkflowdefResponse NewWorkflow(string boType, string name, string displayName, string description, string definition)
        {
            updateWorkflowdefResponse result;
            base.SessionAssert(500);

            try
            {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                // Captured once in UTC and used as the new definition's timestamp.
                DateTime lastModified = DateTime.UtcNow;
                using (Connection conn = new Connection(SessionContext))
                {
                    // Uses the overload that takes a connection, passing true where
                    // CreateWorkflowType passes false.
                    var workflowType = WorkflowController.createWorkflowType(name, displayName, description, boType, true, SessionContext, conn, string.Empty);
                    if (workflowType.ok)
                    {
                        var workflow = WorkflowController.createWorkflowDefinition(null, workflowType.strTypeRecId, lastModified, SessionContext, conn);
                        if (workflow.ok)
                        {
                            // Runs with null template data, so only the version steps happen. It
                            // runs SessionAssert and SetTxIdInSessionContext again and opens its
                            // own Connection, separate from conn. An exception thrown inside it is
                            // logged by its own catch block and again by the one here.
                            var updatedDefinitionId = ServiceCatalogUpdateScenario(workflow.data[0].strId, definition, null);
                            if (!string.IsNullOrEmpty(updatedDefinitionId))
                            {
                                // Reads the definition back with the new id and the type id to get
                                // its current lastModifiedDateTime, which the final call receives.
                                var definitionAfterUpdate = WorkflowController.getWorkflowDefinition(updatedDefinitionId, workflowType.strTypeRecId, SessionContext, conn);
                                if (definitionAfterUpdate != null)
                                {
                                    // Sets both flags to true, as ServiceCatalogUpdateScenario
                                    // does.
                                    result = WorkflowController.updateWorkflowVersion(updatedDefinitionId, workflowType.strTypeRecId, true, true, definitionAfterUpdate.lastModifiedDateTime, SessionContext, conn);
                                }
                                else
                                {
                                    // Returns a failure response naming both record ids instead of
                                    // throwing.
                                    result = new updateWorkflowdefResponse
                                    {
                                        ok = false,
                                        message = $"Could not retrieve workflow by definition RecId {updatedDefinitionId} and type RecId {workflowType.strTypeRecId}"
                                    };
                                }

                            }
                            else
                            {
                                // An empty id from ServiceCatalogUpdateScenario is reported as a
                                // failed response rather than an exception.
                                result = new updateWorkflowdefResponse
                                {
                                    ok = false,
                                    message = "Setting Workflow trigger details failed."
                                };
                            }
                        }
                        else
                        {
                            result = workflow;
                        }
                    }
                    else
                    {
                        result = workflowType;
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the active definition id for a workflow type; ExecuteWorkflow treats an empty
        /// result as nothing to run.
        /// </summary>
        [WebMethod]
        public string getActiveWorkflowDefinitionId(string wfTypeRecId)
        {
            return WorkflowController.getActiveWorkflowDefinitionId(wfTypeRecId, SessionContext);
        }


        /// <summary>
        /// The XML is validated on a connection opened here, and the result is the controller's
        /// list of ValidationResult items.
        /// </summary>
        [WebMethod]
        public List<ValidationResult> ValidateScenario(string scenarioXML)
        {
            base.SessionAssert(500);

            try
            {
                using (Connection conn = new Connection(SessionContext))
                {
                    return WorkflowValidation.ValidateScenario(scenarioXML, conn);
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                throw;
            }
        }

        [WebMethod]
        public string GetUniqueWorkflowName(string originalWorkflowName, string objectType)
        {
            base.SessionAssert(500);
            return WorkflowController.GetUniqueWorkflowName(originalWorkflowName, objectType, SessionContext);
        }

        /// <summary>
        /// Any exception from SessionAssert becomes false, and a normal return becomes true, so
        /// this method never throws for an expired session.
        /// </summary>
        [WebMethod]
        public bool IsSessionActive()
        {
            try
            {
                base.SessionAssert(500);     
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queues a run of the active version of a workflow type for one record by inserting an
        /// event row. Returns false rather than throwing when an argument is empty, when there is
        /// no active definition, or when the insert fails.
        /// </summary>
        [WebMethod(Description = "Execute workflow on demand")]
        public bool ExecuteWorkflow(string boType, string boRecId, string workflowTypeId)
        {
            base.SessionAssert(500);

            // A null or empty argument returns false before any lookup, with nothing logged.
            if (string.IsNullOrEmpty(boType) || string.IsNullOrEmpty(boRecId) || string.IsNullOrEmpty(workflowTypeId))
            {
                return false;
            }

            string activeWfDefinitionId = getActiveWorkflowDefinitionId(workflowTypeId);

            if (string.IsNullOrEmpty(activeWfDefinitionId))
            {
                return false;
            }

            // A trailing "#" is dropped along with any other "#", so "Incident#" becomes
            // "Incident", while an inner one becomes a dot, so "Foo#Bar" becomes "Foo.Bar". Note
            // that "A#B#" becomes "AB".
            if (boType.EndsWith("#"))
            {
                boType = boType.Replace("#", string.Empty);
            }
            else
            {
                boType = boType.Replace("#", ".");
            }


            try
            {
                using (Connection conn = new Connection(SessionContext))
                {
                    // The row ties the active definition id to the record's type, RecId and tenant
                    // (the session's application id) and stamps the current UTC time. event_type
                    // and esc_service_id are fixed numeric values.
                    Insert insertWfEvent = new Insert("Bradalin_ops_workflow_event");
                    insertWfEvent.Connection = conn;
                    insertWfEvent.SetValue("subscription_id", activeWfDefinitionId);
                    insertWfEvent.SetValue("bo_type", boType);
                    insertWfEvent.SetValue("bo_recid", boRecId);
                    insertWfEvent.SetValue("bo_tenant_id", SessionContext.ApplicationID());
                    insertWfEvent.SetValue("event_type", 8192);
                    insertWfEvent.SetValue("bo_lastmoddatetime", DateTime.UtcNow);
                    insertWfEvent.SetValue("esc_service_id", 2);
                    insertWfEvent.Execute();
                }
            }
            catch (Exception ex)
            {
                // Unlike the other catch blocks, the failure is logged and reported as false
                // instead of being rethrown.
                _logAccess.LogError(SubSystemID.WORKFLOW_MANAGEMENT, GetLoggingContext(SessionContext.ApplicationID()), ex);
                return false;
            }

            return true;
        }

        [WebMethod(Description = "Return list of Runbook Catalog Items")]
        public List<DropdownItem> GetRunbookCatalogItems()
        {
            base.SessionAssert(500);
            return WorkflowController.GetRunbookCatalogItems(SessionContext);
        }

        [WebMethod(Description = "Return list of Agents")]
        public List<DropdownItem> GetAutomationAgents()
        {
            base.SessionAssert(500);
            return WorkflowController.GetAutomationAgents(SessionContext);
        }

        /// <summary>
        /// Attachment settings derived from the session's application id, handed to
        /// CreateUpdateFulfillment in ServiceCatalogUpdateScenario.
        /// </summary>
        private AttachmentsConfiguration GetAttachmentsConfiguration()
        {
            return SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
        }

        /// <summary>
        /// The fields string is passed to the controller unchanged, together with the business
        /// object name.
        /// </summary>
        [WebMethod(Description = "Return Values of the Validated fields")]
        public List<DropdownItem> GetValidatedFieldValues(string bussinessObject, string fields)
        {
            base.SessionAssert(500);
            return WorkflowController.GetValidatedFieldValue(bussinessObject, fields, SessionContext);
        }

    }
}

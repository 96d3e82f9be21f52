/*
 * Installs a service-request workflow in two stages: first its workflow type, then a definition
 * imported from XML under that type. For both the type and the definition, the caller's id is
 * passed on only when no record with that id exists yet; otherwise an empty id is passed. A failed
 * type update throws, creation of the type is written to the change log, and the imported
 * definition's version is forced up before its id is returned.
 */
using DataLayer;
using SaaS.WebUI.Context;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.Services;
using System;
using DBFS;
using MetaDataDefinition;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.MetaObject;
using SaaS.WebUI.Setup;
using SaaS.WebUI.Management;
using HEAT.Email;
using HEAT.ActionsData.Email;
using HEAT.Action;
using HEAT.SelfService.ActionSharedLogic;
using ActionShared;
using HEAT.ParameterValidation;
using HEAT.SelfService.ActionSharedLogic.CatalogItemRequest;
using HEAT.ServiceCatalog.Controllers;
using SaaS.WebUI.Action;
using HEAT.ScDataObjects.Controllers;
using SaaS.Json;
using ServiceManager.Localization.Infrastructure;
using BrandingSettings;
using System.Web.Security.AntiXss;
using HEAT.Form.Controllers;
using ActionShared.ExecutionContext;
using DataLayer.Work2;
using ActionShared.ActionItems;
using ActionShared.ActionData.RequestCreate;
using ActionShared.RequestCreate;
using ActionShared.CompositeWork;
using ServiceReqTemplate = HEAT.ServiceCatalog.Models.ServiceReqTemplate;

namespace SaaS.WebUI.ServiceCatalog
{
    public static partial class OfferingDefinitionUtils
    {
        public static string UpdateWorkflow(ISessionContext context, IConnection conn, string _workflowDef, string typeName, string workflowTypeId, string workflowId)
        {
            // The type's name and display name both take typeName and it is bound to ServiceReq.
            // The caller's type id is used only when no type with that id exists.
            updateWorkflowdefResponse result = WorkflowController.createWorkflowType(typeName, typeName, "", "ServiceReq", true, context, conn, (WorkflowController.IsWorkflowTypeExists(context, conn, workflowTypeId) == true) ? "" : workflowTypeId);
            // A failed type update throws with the localized result message, before any change-log
            // entry or import happens.
            if (!result.ok)
            {
                throw new Exception(S._S(result.message));
            }

            // The change-log helper needs an ASP.NET Core context, so the current System.Web
            // context is converted first.
            Microsoft.AspNetCore.Http.HttpContext contextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
            ChangeLogHelper clh = new ChangeLogHelper(context, contextCore);
            // Records a create event for the workflow type record; the log entry is written right
            // after.
            ChangeLogState state = clh.CreateChangeLogState("C", // event name, in this case Create
                                                            result.strTypeRecId,
                                                            "Frs_def_workflow_type#", // type name
                                                            conn,
                                                            null,
                                                            false);
            ChangeLogger.LogChangeLog(context, conn, new[] { state });

            // The same reuse rule applies as for the type: an existing definition id causes an
            // empty id to be passed.
            string newWfDefnId = WorkflowController.importWorkflowXML(_workflowDef, result.strTypeRecId, context, conn, 
                                 (WorkflowController.IsWorkflowDefinitionExists(context, conn, workflowId) == true) ? "" : workflowId);

            // force version incrementation
            var wfDef = WorkflowController.getWorkflowDefinition(newWfDefnId, result.strTypeRecId, context, conn);
            // The definition's current last-modified time is passed with the version update; it is
            // read from the definition fetched just above.
            WorkflowController.updateWorkflowVersion(newWfDefnId, result.strTypeRecId, true, true, wfDef.lastModifiedDateTime, context, conn);
            return newWfDefnId;
        }
    }
}

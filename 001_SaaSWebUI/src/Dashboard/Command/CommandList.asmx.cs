/*
 * Exposes dashboard command-list lookups as ASMX web methods that client script can call with
 * JSON, as the ScriptService attribute allows: business objects, saved searches and their results,
 * searchable fields, severity values, validation lists and their values, related objects and
 * object fields. Every method takes the same two steps: it runs the base session check
 * SessionAssert(500), then makes a single call into a static controller with the request's
 * SessionContext. The class holds no state of its own; what it needs comes from the AppWebService
 * base. Tabular results pass through the base Generalize helper into GenericResult.
 */
using System;
using System.Web.Services;
using SaaS.WebUI.Services;
using DataLayer;
using DataLayer.BusinessObjectActions;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.ValidationList;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition;

using System.Web.Script.Serialization;
using MetaDataCompiler;
using ServiceManager.Authentication.Sso;
using DataLayer.BusinessObjectActions.GridDisplayAction;
using System.Collections.Generic;
using AppServer;
using HEAT;
using AppServer.CoreDefinition;
using SaaS.WebUI.CoreModules.Connections.Controllers;
using System.Web;

using Microsoft.Data.SqlClient;
using ServiceManager.Platform.Shared.CommandDefinition;

namespace SaaS.WebUI.Dashboard.Command
{
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class CommandList : AppWebService
    {
        public CommandList()
        {
        }

        /// <summary>
        /// Hands the given ASP.NET Core HttpContext to the AppWebService base; the parameterless
        /// constructor above leaves that to the base default.
        /// </summary>
        public CommandList(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {

        }

        [WebMethod(Description = "Return list of business objects")]
        public List<string[]> GetBusinessObjects()
        {
            // Each web method calls SessionAssert(500) before it touches SessionContext; keep that
            // order when adding methods.
            this.SessionAssert(500);
            return CommandListController.GetBusinessObjects((ISessionContext)SessionContext);
        }

        [WebMethod(Description = "Return list of business objects having validation lists")]
        public List<string[]> GetBusinessObjectsHavingValidationList()
        {
            this.SessionAssert(500);
            return CommandListController.GetBusinessObjectsHavingValidationList((ISessionContext)SessionContext);
        }

        [WebMethod(Description = "Return simplified list of saved searches")]
        public SearchList GetSavedSearchList(string objectId)
        {
            this.SessionAssert(500);
            return SearchController.GetSearchList(objectId, SessionContext, SessionContext.LoginID());
        }


        [WebMethod(Description = "Return list of searchable fields")]
        public List<Array> GetSearchableFields(string objectId)
        {
            this.SessionAssert(500);
            return SearchController.GetSearchableFields(objectId, SessionContext);
        }

        [WebMethod(Description = "Get serverity field distinct value")]
        public List<string> GetSeverityList(string objectId, string searchId, string severity)
        {
            this.SessionAssert(500);
            return CommandListController.GetSeverityList(SessionContext, objectId, searchId, severity);
        }

        [WebMethod(Description = "Return saved search result")]
        public GenericResult RunSavedSearch(string searchId, List<string> fieldNames, string sortBy, string sortOrder, int startRow, int numRows)
        {
            this.SessionAssert(500);
            // The object id goes to the controller as null, so only the saved search id identifies
            // the search; the SpecialGrid service's version of this call passes a caller-supplied
            // object id instead. startRow and numRows pass through unchanged for paging.
            return Generalize(CommandListController.RunSavedSearch(SessionContext, null, searchId, fieldNames, sortBy, sortOrder, startRow, numRows));
        }


        [WebMethod(Description = "Return list of validation lists")]
        public List<Array> GetValidationListsWithConstraints(string objectId)
        {
            this.SessionAssert(500);
            return SCValidationListController.GetValidationListsWithConstraints(objectId, SessionContext);
        }

        [WebMethod(Description = "Return list of object field values")]
        public GenericResult GetValidationListValues(string recId, List<ValidationListConstraint> constraints, List<ValidationListAdditionalField> additionalFields, int count)
        {
            this.SessionAssert(500);
            // count is forwarded unchanged with the record id and both lists; Generalize turns the
            // controller's result into the GenericResult returned to script callers.
            return Generalize(CommandListController.GetValidationListValues(SessionContext, recId, constraints, additionalFields, count));
        }


        [WebMethod(Description = "Return list of related objects")]
        public List<Array> GetRelatedObjects(string tableRef)
        {
            this.SessionAssert(500);
            // Passes SCValidationListController.GetValidationListNameByFullName as a method group,
            // a delegate the search controller receives for validation list names while it builds
            // the to-one relations of tableRef.
            return SearchController.GetXToOneRelatedObjects(tableRef, SCValidationListController.GetValidationListNameByFullName, SessionContext);
        }


        [WebMethod(Description = "Return list of fields of the business object")]
        public List<Array> GetBusinessObjectFields(string tableRef)
        {
            this.SessionAssert(500);
            // The second argument is string.Empty, and the validation list field lookup is handed
            // over as a delegate, as in GetRelatedObjects.
            return SearchController.GetFieldsList(tableRef, string.Empty, SCValidationListController.GetFieldsFromValidationListByFullName, SessionContext);
        }

      
    }

}

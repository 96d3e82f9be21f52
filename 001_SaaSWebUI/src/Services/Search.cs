/*
 * A script-callable web service that lets the browser client manage saved searches and run
 * searches: it creates, updates, clones and deletes saved searches, returns definitions, fields
 * and field values, and forwards object-matching, knowledge, SharePoint and tree queries. Most
 * entry points call SessionAssert(500) and then delegate to SearchController,
 * ObjectMatchingController, TreeController or other controllers, passing the request's
 * SessionContext and often AppUser. The save, update, clone and delete methods follow one
 * sequence: permission checks, a name-uniqueness check on ObjectId plus Name, a cast to
 * SearchMetaData for ValidateMetaPermissions, a transaction id set through ChangeLogger, and then
 * the controller write. Those methods turn any exception into an ErrorResult with Code -1 rather
 * than letting it reach the client.
 */
using Microsoft.Data.SqlClient;
using ServiceManager.Logging.Central;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.Services;
using System.Web.Script.Services;
using System.Runtime.Serialization.Json;
using System.IO;
using ServiceManager.Data.DataTypes;
using ServiceManager.ObjectMatching;
using DataLayer;
using DataLayer.Contract.Key;
using DataLayer.Designers;
using static DataLayer.ExpressionFunction;
using static DataLayer.Security.Authorization;
using HEAT.AppServer;
using HEAT.AppServerService;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.Permissions.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.AdminUI.Knowledge;
using SaaS.WebUI.Settings;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.AdminUI;
using SaaS.WebUI.Dashboard;
using MetaDataDefinition.RevisionsBase;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Action;
using SaaS.WebUI.Search;
using SaaS.WebUI.src;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Handles search communication with client.
    /// </summary>
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    [GenerateScriptType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
    public class Search : AdminUiWebService
    {
        /// <summary>
        /// Neither constructor adds state of its own; the second one hands the ASP.NET Core
        /// HttpContext to AdminUiWebService.
        /// </summary>
        public Search()
        {

        }
        public Search(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {

        }
        /// <summary>
        /// Applies UpdateSearch to each definition in turn with the same updateType, so every
        /// search gets its own permission, duplicate-name and metadata checks, and one failure does
        /// not stop the others.
        /// </summary>
        [WebMethod(Description = "Updates already existent search", BufferResponse = false)]
        public GenericResult UpdateSearches(SearchDefinition[] searchDefinitions, string updateType)
        {
            SessionAssert(500);
            // This -3 "no searches" error is returned only for an empty array, because the first
            // pass of the loop replaces result.
            GenericResult result = new ErrorResult { Code = -3, Data = new object[] { }, ErrorMessage = S._S("There are no searches to save.") };
            GenericResult failure = null;
            foreach (SearchDefinition search in searchDefinitions)
            {
                result = UpdateSearch(search, updateType);
                // Keeps the first failing result while the loop goes on. For example, if the
                // second of three searches fails and the third succeeds, the second's error is
                // returned; with no failures, the last success is returned.
                if (failure == null && result.Code != (int)ErrorCodes.SUCCESS)
                    failure = result;
            }
            return failure ?? result;
        }


        /// <summary>
        /// Makes no SessionAssert call and does no permission check here. It returns SUCCESS
        /// whenever the controller call returns, and any exception from that call goes straight to
        /// the caller.
        /// </summary>
        [WebMethod(Description = "Updates already existent search", BufferResponse = false)]
        public GenericResult SetSearchMyDefault(string searchId, string objectId, bool myDefault)
        {
            SearchController.SetSearchMyDefault(searchId, objectId, myDefault, AppUser, SessionContext);
            var result = new GenericResult { Code = (int)ErrorCodes.SUCCESS };
            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: modify permission for updateType, role permission update,
        /// publish permission, name uniqueness, then metadata permissions against the stored
        /// version. Only when all of them pass is LastModified normalised and the search written.
        /// </summary>
        [WebMethod(Description = "Updates already existent search", BufferResponse = false)]
        public GenericResult UpdateSearch(SearchDefinition s, string updateType)
        {
            SessionAssert(500);
            GenericResult result;
            try
            {
                string msg = SearchController.CheckSearchModifyPermissions(s, updateType, SessionContext);
                if (!string.IsNullOrEmpty(msg))
                {
                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S(msg) };
                    // Each early exit jumps to lsPause, past the remaining checks and the write,
                    // and returns the error built just before it.
                    goto lsPause;
                }

                // Runs before the publish check, so CheckSearchPublishPermissions sees the
                // definition as this call leaves it.
                SearchController.UpdateRolePermission(s, SessionContext);

                if (!SearchController.CheckSearchPublishPermissions(s, SessionContext))
                {
                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S("You are not allowed to publish to selected roles.") };
                    goto lsPause;
                }

                // GetSearchId finds any saved search for the same object with this name. It is a
                // conflict only when that is a different search, so saving a search under its own
                // unchanged name passes, but renaming it to another search's name returns -3.
                Guid id = SearchController.GetSearchId(s.ObjectId, s.Name, SessionContext);
                if (id != Guid.Empty && s.Id != id)
                {
                    result = new ErrorResult() { Code = -3, Data = new object[] { }, ErrorMessage = S._S("Search with the same name already exist!") };
                    goto lsPause;
                }

                SearchMetaData search = (SearchMetaData)s;
                // The stored version is loaded by id so that ValidateMetaPermissions can compare
                // the incoming definition with the current one under Op.Modify.
                SearchMetaData orig = Meta.Readonly.Get<SearchMetaData>(search.Id, SessionContext);
                MetaDataPermissionsController.ValidateMetaPermissions(search, orig, search.ObjectId, Op.Modify, SessionContext);
                // A LastModified before 1 January 2000, such as the default DateTime.MinValue when
                // the client sends none, is replaced with the current UTC time.
                if (s.LastModified < new DateTime(2000, 1, 1))
                    s.LastModified = DateTime.UtcNow;
                // Sets the transaction id in the session context right before the write, so the
                // update runs with it in place.
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                HEAT.ObjectMatching.Controllers.SearchController.UpdateSearch(s, AppUser, SessionContext, true);
                // Clients read Data by position: Id, Name, CategoryName, isFavorite, then
                // CategoryName again at index 4.
                result = new GenericResult { Code = (int)ErrorCodes.SUCCESS, Data = new object[] { s.Id, s.Name, s.CategoryName, s.isFavorite, s.CategoryName } };
            }
            catch (Exception ex)
            {
                // Only the exception message goes back to the client. The stack trace is added to
                // Data only when the HTTP context exists and has debugging enabled; otherwise Data
                // is empty.
                result = new ErrorResult() { Code = -1, Data = ((Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[] { }), ErrorMessage = ex.Message };
            }
            lsPause:
            return result;
        }

        /// <summary>
        /// Builds a new saved search from an existing one. It loads the source with its conditions,
        /// appends " - Copy" to the name, and resets the identity, creator, default and favourite
        /// settings. It keeps only the role scopes that are still enabled, then saves the result as
        /// a create under Op.Create permissions.
        /// </summary>
        [WebMethod(Description = "Clones a search")]
        public GenericResult CloneSearch(Guid Id)
        {
            SessionAssert(500);
            GenericResult result;
            try
            {
                if (!SearchController.CancreateSearch(SessionContext))
                {
                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S("You do not have permission to create search.") };
                    goto lsPause;
                }

                SearchDefinition s;
                // The Connection exists only while the definition loads and is disposed before any
                // of the later checks or the save.
                using (var conn = new Connection(SessionContext))
                {
                    s = SearchController.GetSearchDefinitionWithConditions(Id.ToString(), SessionContext, conn);
                }

                if (s is null)
                {
                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S("The saved search you want to clone does not exist.") };
                    goto lsPause;
                }

                // Changes are made to a clone, not to the loaded definition. For example, "Open
                // incidents" becomes "Open incidents - Copy".
                s = (SearchDefinition)s.Clone();
                s.Name += " - Copy";

                // No other name is tried. If "X - Copy" already exists for the object, the clone
                // fails with -3 and the caller must rename the existing copy first.
                if (SearchController.GetSearchId(s.ObjectId, s.Name, SessionContext) != Guid.Empty)
                {
                    result = new ErrorResult() { Code = -3, Data = new object[] { }, ErrorMessage = S._S("Search with the same name already exist!") };
                    goto lsPause;
                }
                // Clears the source's Id and CreatedBy so the saved copy does not carry them over
                // from the original.
                s.Id = Guid.Empty;
                s.CreatedBy = null;

                s.Conditions = null;
                if (s.LastModified < new DateTime(2000, 1, 1))
                    s.LastModified = DateTime.UtcNow;

                // The copy starts with no role defaults and is neither the user's default nor a
                // favourite, whatever the source had.
                s.RolesDefault?.Clear();

                s.isDefaultMy = false;
                s.isFavorite = false;

                // Keeps the id of each enabled scope that appears, by string containment, in any
                // entry of the source's RoleScope, in the order GetSearchScopes returns them. For
                // example, with scopes A (enabled) and B (disabled) and a source RoleScope of
                // ["A", "B"], the copy gets ["A"].
                var scopes = ActionController.GetSearchScopes(SessionContext);
                var enabled = scopes.Where(r => r.enabled)
                                    .Where(r => s.RoleScope.Any(rs => rs.Contains(r.id)))
                                    .Select(r => r.id).ToList();
                var invalid = new List<string>();

                s.RoleScope?.Clear();
                s.RoleScope = enabled;


                SearchMetaData search = (SearchMetaData)s;
                MetaDataPermissionsController.ValidateMetaPermissions(search, null, search.ObjectId, Op.Create, SessionContext);
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                HEAT.ObjectMatching.Controllers.SearchController.SaveSearch(s, AppUser, SessionContext, true);
                // Data carries the new Id, the copied name, CategoryName, isFavorite and the
                // filtered RoleScope, so the client can see which scopes survived.
                result = new GenericResult { Code = (int)ErrorCodes.SUCCESS, Data = new object[] { s.Id, s.Name, s.CategoryName, s.isFavorite, s.RoleScope, invalid } };
            }
            catch (Exception ex)
            {
                result = new ErrorResult() { Code = -1, Data = ((Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[] { }), ErrorMessage = ex.Message };
            }
            lsPause:
            return result;
        }


        /// <summary>
        /// Creates a search after three gates: create permission, publish permission for the chosen
        /// roles, and a free name for the object. Unlike UpdateSearch, any existing search with the
        /// same name is a conflict, because the new one has no id to match.
        /// </summary>
        [WebMethod(Description = "Saves new search")]
        public GenericResult SaveSearch(SearchDefinition s)
        {
            SessionAssert(500);
            GenericResult result;
            try
            {
                if (!SearchController.CancreateSearch(SessionContext))
                {
                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S("You do not have permission to create search.") };
                    goto lsPause;
                }

                if (!SearchController.CheckSearchPublishPermissions(s, SessionContext))
                {
                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S("You are not allowed to publish to selected roles.") };
                    goto lsPause;
                }

                if (SearchController.GetSearchId(s.ObjectId, s.Name, SessionContext) != Guid.Empty)
                {
                    result = new ErrorResult() { Code = -3, Data = new object[] { }, ErrorMessage = S._S("Search with the same name already exist!") };
                    goto lsPause;
                }

                // A definition sent without permissions gets EveryOne | Editable before
                // ValidateMetaPermissions and the save see it.
                if (s.Permissions == null)
                    s.Permissions = new Permissions?(Permissions.EveryOne | Permissions.Editable);

                SearchMetaData search = (SearchMetaData)s;
                MetaDataPermissionsController.ValidateMetaPermissions(search, null, search.ObjectId, Op.Create, SessionContext);
                if (s.LastModified < new DateTime(2000, 1, 1))
                    s.LastModified = DateTime.UtcNow;
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                HEAT.ObjectMatching.Controllers.SearchController.SaveSearch(s, AppUser, SessionContext, true);
                result = new GenericResult { Code = (int)ErrorCodes.SUCCESS, Data = new object[] { s.Id, s.Name, s.CategoryName, s.isFavorite, s.CategoryName } };
            }
            catch (Exception ex)
            {
                result = new ErrorResult() { Code = -1, Data = ((Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[] { }), ErrorMessage = ex.Message };
            }
            lsPause:
            return result;
        }

        /// <summary>
        /// Returns the controller's string unchanged when no dashboard part references the search,
        /// so an empty or null result means "no dependency". Otherwise it wraps the references in
        /// an HTML fragment with a localized heading. This method makes no SessionAssert call.
        /// </summary>
        [WebMethod(Description = "Check Search dependency with dashboardparts")]
        public string CheckSearchDependency(Guid Id)
        {
            var dashBoardparts = DashboardPartController.GetSearchReference(Id.ToString(), SessionContext);
            if (!string.IsNullOrEmpty(dashBoardparts))
            {
                string converted = S._S("This search is  used in the following Dashboard parts:");
                return string.Format(S._S("<br>{0}<br/> <UL> {1} </UL><br>"), converted, dashBoardparts);
            }
            return dashBoardparts;

        }

        /// <summary>
        /// Deletes a search only when the caller has delete permission and no dashboard part
        /// references it. The metadata-permission check and the transaction id then come before the
        /// controller delete.
        /// </summary>
        [WebMethod(Description = "Delete existent search")]
        public GenericResult DeleteSearch(Guid Id)
        {
            SessionAssert(500);
            GenericResult result;
            try
            {
                if (!SearchController.CheckSearchDeletePermissions(Id, SessionContext))
                {
                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S("You are not allowed to perform this operation.") };
                    goto lsPause;
                }

                // A referenced search is never deleted. The error message is an HTML fragment that
                // lists the dashboard parts and tells the user to delete them first.
                var dashBoardparts = DashboardPartController.GetSearchReference(Id.ToString(), SessionContext);
                if (!string.IsNullOrEmpty(dashBoardparts))
                {
                    if (!string.IsNullOrEmpty(dashBoardparts))
                    {
                        dashBoardparts = string.Format(S._S("<br>" + S._S("This search is  used in the following Dashboard parts:") + "<br/> <UL> {0}" + S._S("Please delete these Dashboard parts before attempting to delete this search.") + " </UL><br>"), dashBoardparts);
                    }

                    result = new ErrorResult() { Code = (int)ErrorCodes.UNSUCCESS, Data = new object[] { }, ErrorMessage = S._S(dashBoardparts) };
                    goto lsPause;



                }

                // The "D" format gives the hyphenated GUID text used as the metadata key. The
                // loaded ObjectId is what ValidateMetaPermissions checks under Op.Delete.
                SearchMetaData s = Meta.Readonly.Get<SearchMetaData>(Id.ToString("D"), SessionContext);
                MetaDataPermissionsController.ValidateMetaPermissions(s, null, s.ObjectId, Op.Delete, SessionContext);
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                HEAT.ObjectMatching.Controllers.SearchController.DeleteSearch(Id, SessionContext);
                // On success, Data holds only the deleted Id.
                result = new GenericResult { Code = (int)ErrorCodes.SUCCESS, Data = new object[] { Id } };
            }
            catch (Exception ex)
            {
                result = new ErrorResult() { Code = -1, Data = ((Context != null && Context.IsDebuggingEnabled) ? new object[] { ex.StackTrace } : new object[] { }), ErrorMessage = ex.Message };
            }
            lsPause:
            return result;
        }

        /// <summary>
        /// Returns the stored definition with its conditions as they are. GetValidatedSearch below
        /// passes the same definition through GetValidatedSavedSearch first.
        /// </summary>
        [WebMethod(Description = "Get search definition by id")]
        public SearchDefinition GetSearch(string SearchId)
        {
            SessionAssert(500);
            return SearchController.GetSearchDefinitionWithConditions(SearchId, SessionContext);
        }

        [WebMethod(Description = "Get search definition by id")]
        public SearchDefinition GetValidatedSearch(string SearchId)
        {
            SessionAssert(500);
            SearchDefinition s = SearchController.GetSearchDefinitionWithConditions(SearchId, SessionContext);
            return SearchController.GetValidatedSavedSearch(s, SessionContext);
        }
        [WebMethod(Description = "Return searchable fields for object")]
        public List<Array> GetSearchableFields(string ObjectId)
        {
            SessionAssert(500);
            return SearchController.GetSearchableFields(ObjectId, SessionContext);
        }

        /// <summary>
        /// Flattens each category into a two-element array, the original name followed by its
        /// translation, in the order the controller returns them.
        /// </summary>
        [WebMethod(Description = "Return workspace search groups with nested searches")]
        public List<string[]> GetCategoriesList(string ObjectId)
        {
            SessionAssert(500);
            List<HEAT.ObjectMatching.Controllers.SearchController.CategoryData> categories = HEAT.ObjectMatching.Controllers.SearchController.GetCategoriesList(ObjectId, AppUser, SessionContext);
            List<string[]> ret = new List<string[]>();
            foreach (var item in categories)
            {
                ret.Add(new[] { item.original, item.translation });
            }

            return ret;
        } // end of GetCategoriesList

        /// <summary>
        /// Loads the saved searches visible to the user for the object, with a designer-specific
        /// list when isForDesigner is set. It validates them, rewraps each hidden expression, and
        /// writes a performance entry when performance logging is on.
        /// </summary>
        [WebMethod(Description = "Return workspace search groups with nested searches")]
        public List<SearchDefinitionValid> GetSavedSearchesList(string ObjectId, bool isForDesigner = false)
        {
            DateTime started;
            // The start time is captured before SessionAssert, so the logged duration covers the
            // whole call.
            bool performanceLogEnabled = Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out started);

            SessionAssert(500);
            List<SearchDefinitionValid> validatedSearches = HEAT.ObjectMatching.Controllers.SearchController.GetValidatedSavedSearchesList(HEAT.ObjectMatching.Controllers.SearchController.GetSavedSearchesList(ObjectId, AppUser, SessionContext, isForDesigner), SessionContext);

            foreach (var searchResult in validatedSearches)
            {
                if (searchResult.HiddenExpression != null)
                {
                    // Rebuilds each non-null HiddenExpression as a DesignerExpressionMetaData
                    // bound to the current session context before it is serialized to the client.
                    searchResult.HiddenExpression = new DesignerExpressionMetaData(searchResult.HiddenExpression, SessionContext);
                }
            }
            if(performanceLogEnabled)
            {
                var session = ContextConverter.Convert(SessionContext);
                // The entry records the client host address, the start time, this method's name
                // and the ObjectId that was requested.
                Logger.Instance.LogPerformance(session, HttpContext.Current.Request.UserHostAddress, started, "Search.GetSavedSearchesList", "", "ObjectId = " + ObjectId);
            }
            return validatedSearches;
        } // end of GetSavedSearchesList

        [WebMethod(Description = "Return list favourite searches")]
        public SearchList GetFavoritesList(string ObjectId)
        {
            SessionAssert(500);
            return HEAT.ObjectMatching.Controllers.SearchController.GetFavoritesList(ObjectId, AppUser, SessionContext);
        }

        [WebMethod(Description = "Return grid filters")]
        public IEnumerable<object> GetBusinessObjectFilter(string tableRef)
        {
            SessionAssert(500);
            return AdminUI.Controllers.AppDesignCtrl.GetFilters(tableRef, SessionContext);
        }

        /// <summary>
        /// Several overloads below (plain, WithConditions, ByValidationList, ByType) only fill the
        /// arguments they lack with empty strings or null and forward to
        /// GetFieldsValuesListByTypeValidList. They share its "$" handling and its limit of 500.
        /// </summary>
        [WebMethod(Description = "Return possible field's values or functions list")]
        public List<Array> GetFieldsValuesList(string ObjectId, string Field, string FieldValue)
        {
            return GetFieldsValuesListByTypeValidList(ObjectId, Field, FieldValue, string.Empty, string.Empty, null);
        }

        [WebMethod(Description = "Return possible field's values or functions list")]
        public List<Array> GetFieldsValuesListWithConditions(string ObjectId, string Field, string FieldValue, List<SearchCondition> Conditions)
        {
            return GetFieldsValuesListByTypeValidList(ObjectId, Field, FieldValue, string.Empty, string.Empty, Conditions);
        }

        /// <summary>
        /// Same lookup as GetFieldsValuesListByTypeValidList, but the row limit comes from
        /// Global.MaximumRowsForValidationList, and the result tells the client whether rows were
        /// cut off.
        /// </summary>
        [WebMethod(Description = "Return possible field's values or functions list with TOP Limit")]
        public LimitedListResult GetFieldsValuesListWithConditionsLimited(string ObjectId, string Field, string FieldValue, List<SearchCondition> Conditions)
        {
            SessionAssert(500);
            var globalTopLimit = Global.MaximumRowsForValidationList;
            // A limit of zero or less in the global setting falls back to 500, so the limit used
            // below is always positive.
            if (globalTopLimit <= 0)
            {
                globalTopLimit = 500;
            }
            string fieldType = "";
            string validList = "";
            List<Array> values;
            // A value starting with "$" asks for the global function list instead of field values.
            // Here the empty validList is what goes in as the type argument.
            if (FieldValue.StartsWith("$"))
            {
                // support for global functions.
                values = HEAT.ObjectMatching.Controllers.SearchController.GetFunctionsList(ObjectId, Field, validList, EvalContext.NotSet, FieldValue);
            }
            else
            {
                values = HEAT.ObjectMatching.Controllers.SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, SessionContext, fieldType, true, Conditions, globalTopLimit);
            }

            // HasMore is true only when the controller returned more rows than the limit. For
            // example, with a limit of 500 and 501 rows, HasMore is true and 500 rows are sent;
            // with 120 rows, HasMore is false and all 120 are sent.
            var result = new LimitedListResult
            {
                HasMore = (globalTopLimit > 0 && values.Count > globalTopLimit),
                Data = new List<object[]>(Math.Min(globalTopLimit, values.Count))
            };
            // Each row is copied into a new object[], so the serialized rows are object arrays
            // whatever element type the controller's Array has. Value types are boxed by
            // Array.CopyTo.
            for (int i = 0; i < Math.Min(globalTopLimit, values.Count); i++)
            {
                var el = values[i];
                var tmp = new object[el.Length];
                el.CopyTo(tmp, 0);
                result.Data.Add(tmp);
            }

            return result;
        }

        /// <summary>
        /// Data-contract payload for GetFieldsValuesListWithConditionsLimited. Data holds the rows
        /// that were kept, and HasMore marks a result that was truncated.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class LimitedListResult
        {
            [System.Runtime.Serialization.DataMember] public List<object[]> Data;
            [System.Runtime.Serialization.DataMember] public bool HasMore;
        }

        [WebMethod(Description = "Return possible field's values or functions list")]
        public List<Array> GetFieldsValuesListByValidationList(string ObjectId, string Field, string FieldValue, string ValidList)
        {
            return GetFieldsValuesListByTypeValidList(ObjectId, Field, FieldValue, string.Empty, ValidList, null);
        }

        /// <summary>
        /// Goes straight to the prompt-aware controller overload, without the "$" function handling
        /// or a SessionAssert call in this method.
        /// </summary>
        [WebMethod(Description = "Return possible field's values")]
        public List<Array> GetFieldsValuesListWithPrompts(string ObjectId, string Field, string FieldValue, string ValidList, List<PromptData> Prompts)
        {
            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, SessionContext, ValidList, Prompts);
        }

        [WebMethod(Description = "Return possible field's values or functions list by field type")]
        public List<Array> GetFieldsValuesListByType(string ObjectId, string Field, string FieldValue, string FieldType)
        {
            return GetFieldsValuesListByTypeValidList(ObjectId, Field, FieldValue, FieldType, string.Empty, null);
        }

        /// <summary>
        /// The shared path for value lookups. A "$" prefix returns the global functions list
        /// filtered by FieldType; anything else returns field values filtered by ValidList and
        /// Conditions, with a fixed limit of 500 rows.
        /// </summary>
        [WebMethod(Description = "Return possible field's values or functions list by field type")]
        public List<Array> GetFieldsValuesListByTypeValidList(string ObjectId, string Field, string FieldValue, string FieldType, string ValidList, List<SearchCondition> Conditions)
        {
            SessionAssert(500);
            if (FieldValue.StartsWith("$"))
            {
                return HEAT.ObjectMatching.Controllers.SearchController.GetFunctionsList(ObjectId, Field, FieldType, EvalContext.NotSet, FieldValue); // support for global functions.
            }
            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, SessionContext, ValidList, true, Conditions, 500);
        }

        [WebMethod(Description = "Return possible field's values or functions list")]
        public List<Array> GetFieldsValuesListDistinct(string ObjectId, string Field, string FieldValue)
        {
            SessionAssert(500);
            // The (string)null cast selects the overload that takes a validation-list name,
            // passing none, with a limit of 500.
            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, SessionContext, (string)null, true, null, 500);
        }

        /// <summary>
        /// An empty ObjectId returns an empty list without calling the controller. The
        /// validation-list lookup is passed as a delegate for the controller to use.
        /// </summary>
        [WebMethod(Description = "Return possible field's for object, filtered by field name begining")]
        public List<Array> GetFieldsList(string ObjectId, string FieldName)
        {
            SessionAssert(500);
            return ObjectId == "" ? new List<Array>(0) : HEAT.ObjectMatching.Controllers.SearchController.GetFieldsList(ObjectId, FieldName, HEAT.ValidationList.Controllers.SCValidationListController.GetFieldsFromValidationListByFullName, SessionContext);
        }

        [WebMethod(Description = "Return possible field's for group and all group member objects, filtered by field name begining")]
        public List<Array> GetGroupFieldsList(string ObjectId, string FieldName)
        {
            SessionAssert(500);
            return ObjectId == "" ? new List<Array>(0) : HEAT.ObjectMatching.Controllers.SearchController.GetGroupFieldsList(ObjectId, FieldName, SessionContext);
        }

        /// <summary>
        /// Also requires AdminRightsAssert. SearchController.GetSearchFieldType is passed as a
        /// delegate so the validation-list controller can type the fields it returns.
        /// </summary>
        [WebMethod(Description = "Return possible field's for object, filtered by field name begining")]
        public List<Array> GetFieldsListForValidationProvider(string ObjectId, string FieldName)
        {
            SessionAssert(500);
            AdminRightsAssert();
            return ObjectId == "" ? new List<Array>(0) : HEAT.ValidationList.Controllers.SCValidationListController.GetFieldsListByValidationProvider(ObjectId, FieldName, SessionContext, SearchController.GetSearchFieldType);
        }
        [WebMethod(Description = "return only related fields list within fields of the object")]
        public List<Array> GetRelatedFieldsLists(string ObjectId)
        {
            SessionAssert(500);
            return HEAT.ObjectMatching.Controllers.SearchController.GetRelatedFieldsLists(ObjectId, SessionContext);
        }

        [WebMethod(Description = "Return possible field's for object, filtered by field name begining and FieldType")]
        public List<Array> GetFieldsListByType(string ObjectId, string FieldName, string FieldType)
        {
            SessionAssert(500);
            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsListByType(ObjectId, FieldName, FieldType, SessionContext);
        }

        [WebMethod(Description = "Returns list of fields which have validation lists")]
        public List<string> GetFieldsWithValidationLists(string ObjectId)
        {
            SessionAssert(500);
            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsWithValidationLists(ObjectId, SessionContext);
        }



        /// <summary>
        /// Search text made only of whitespace gets an empty result with a zero count and no
        /// controller call. Null text, unlike whitespace, is passed through to
        /// ObjectMatchingController.
        /// </summary>
        [WebMethod(Description = "Returns list of fields which have validation lists")]
        public ObjectMatchingResult SearchObjectMatchings(SourceConfig config, List<ObjectMatchingFilter> filters,
                                                    string searchText, int pageSize, int pageNumber, string objectRecId, string objectType, DataModel objectData)
        {
            SessionAssert(500);
            if (searchText != null && searchText.Trim() == string.Empty)
            {
                return new ObjectMatchingResult() { items = new List<ObjectMatchingSearchResultItem>(), totalCount = 0, stopWordsRemoved = string.Empty };
            }
            return HEAT.ObjectMatching.Controllers.ObjectMatchingController.SearchObjectMatchings(config, filters, searchText, pageSize, pageNumber, objectRecId, objectType, objectData, SessionContext);
        }

        [WebMethod(Description = "")]
        public ObjectMatchingResult SearchGroupObjectMatchings(
            List<SearchSource> sources, string searchText, int pageSize, int pageNumber, string objectRecId, string objectType, DataModel objectData)
        {
            SessionAssert(500);
            if (searchText != null && searchText.Trim() == string.Empty)
            {
                return new ObjectMatchingResult()
                {
                    items = new List<ObjectMatchingSearchResultItem>(),
                    totalCount = 0,
                    stopWordsRemoved = string.Empty
                };
            }

            // When the Knowledge feature is not licensed, drops every source whose table reference
            // begins with "Frs_Knowledge#", ignoring case. For example, "FRS_KNOWLEDGE#Article" is
            // removed, while "Incident#" is kept.
            sources = SaaS.WebUI.Licensing.LicensedFeatures.Knowledge == true ?
                sources :
                sources.FindAll(x => x.SourceConfig.TableRef.StartsWith("Frs_Knowledge#", StringComparison.InvariantCultureIgnoreCase) == false);

            return HEAT.ObjectMatching.Controllers.ObjectMatchingController.SearchGroupObjectMatchings(sources, searchText, pageSize, pageNumber, objectRecId, objectType, objectData, SessionContext);
        }

        /// <summary>
        /// Makes no SessionAssert call. Without the Knowledge license it removes sources whose
        /// SourceName is exactly "FRS_Knowledge" with case kept, then runs the paged object search
        /// from RowBegin for NumberOfRows rows.
        /// </summary>
        [WebMethod]
        public ObjectMatchingController.SearchObjectsResult SearchObjects(List<SearchSource> sources, List<SearchCondition> searchQuery, int RowBegin, int NumberOfRows)
        {
            if (Licensing.LicensedFeatures.Knowledge == false)
            {
                sources = sources.FindAll(r => r.SourceName != "FRS_Knowledge");
            }
            var httpSession = ContextConverter.Convert(HttpContext.Current);
            return HEAT.ObjectMatching.Controllers.ObjectMatchingController.SearchObjects(sources, searchQuery, RowBegin, NumberOfRows, SessionContext);
        }

        /// <summary>
        /// Applies the same exact-name knowledge-source filter as SearchObjects, then runs the
        /// self-service knowledge search with the caller's orderBy.
        /// </summary>
        [WebMethod]
        public HEAT.KnowledgeBase.Models.KnowledgeSearchResult SearchKnowledge(List<SearchSource> sources, List<SearchCondition> searchQuery, int RowBegin, int NumberOfRows, string orderBy)
        {
            if (Licensing.LicensedFeatures.Knowledge == false)
            {
                sources = sources.FindAll(r => r.SourceName != "FRS_Knowledge");
            }
            return HEAT.KnowledgeBase.Controllers.KnowledgeController.SearchSelfServiceKnowledge(sources, searchQuery, RowBegin, NumberOfRows, orderBy, SessionContext);
        }

        /// <summary>
        /// Returns only enabled scopes, each as [id, role, editable]. The global edit permission
        /// for searches is read once and applies to every row.
        /// </summary>
        [WebMethod(Description = "")]
        public List<object[]> GetSearchScopes()
        {
            var ca = SystemPermissionController.CanGlobalEditObject(SystemModule.Searches, SessionContext);

            using (var conn = new Connection(SessionContext))
            {
                var all = ActionController.GetSearchScopes(SessionContext);
                var list = new List<object[]>();
                foreach (var permission in all)
                {
                    if (permission.enabled)
                    {
                        // Because only enabled scopes reach this line, the third element equals
                        // the global edit permission for every row.
                        list.Add(new object[] { permission.id, permission.role, ca && permission.enabled });
                    }
                }
                return list;
            }
        }


        /// <summary>
        /// The knowledge license flag is passed in so the controller can build the universal search
        /// workspace with or without knowledge content. tabTitle is forwarded by name.
        /// </summary>
        [WebMethod(Description = "")]
        public HEAT.ObjectMatching.Models.ObjectMatching GetUniversalSearchWorkspace(string tabTitle = "")
        {
            return HEAT.ObjectMatching.Controllers.ObjectMatchingController.GetUniversalSearch(SessionContext, Licensing.LicensedFeatures.Knowledge, tabTitle: tabTitle);
        }

        /// <summary>
        /// The three default-search methods key the stored query on definitionType, objectType and
        /// typeName. SaveDefaultSearch stores queryJSON for the current user, ResetDefaultSearch
        /// removes the stored query and LoadDefaultSearch returns it as a string.
        /// </summary>
        [WebMethod(Description = "Saves default search definition")]
        public void SaveDefaultSearch(string definitionType, string objectType, string itemName, string typeName, string queryJSON)
        {
            SessionAssert(500);
            SearchController.SaveDefaultSearch(definitionType, objectType,typeName, queryJSON, AppUser, SessionContext);
        }

        [WebMethod(Description = "Saves default search definition")]
        public void ResetDefaultSearch(string definitionType, string objectType, string itemName, string typeName)
        {
            SessionAssert(500);
            SearchController.ResetDefaultSearch(definitionType, objectType,typeName, SessionContext);
        }

        [WebMethod(Description = "Load default search definition")]
        public string LoadDefaultSearch(string definitionType, string objectType, string itemName, string typeName)
        {
            SessionAssert(500);
            return SearchController.LoadDefaultSearch(definitionType, objectType,typeName, SessionContext);
        }


        /// <summary>
        /// Runs a SharePoint query and maps each result document to a title and URL. It is
        /// available only under Windows authentication and throws otherwise.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "Search objects in sharepoint source")]
        public List<SharepointMatchingSearchResultItem> SearchSharepointObjectMatchings(string url, string sharepointConfig, string searchText,
                                               int pageSize, int pageNumber)
        {
            SessionAssert(500);
            if (!Global.WindowsAuthentication)
            {
                throw new System.Exception("SharePoint search service is not availiable in non-windows authentification mode");
            }

            var searchResults = new List<SharepointMatchingSearchResultItem>();
            using (var searchService = new SharePointSearch())
            {
                // pageNumber counts from zero and RangeStartAt counts from one. For example,
                // pageNumber 2 with pageSize 10 starts at result 21 and asks for 10 results.
                var queryParameters = new SharePointSearch.SearchQueryParameters
                {
                    LanguagePack = this.LanguagePack,
                    RangeCount = pageSize,
                    RangeStartAt = pageNumber * pageSize + 1,
                    EnableStemming = true
                };

                var documents = searchService.Query(url, null, searchText, queryParameters).Documents;

                foreach (var doc in documents)
                {
                    var item = new SharepointMatchingSearchResultItem();
                    // SERVERREDIRECTEDURL always sets Url, while PATH sets it only when Url is
                    // still empty. The redirected URL therefore wins in either order: if it comes
                    // first, PATH is skipped; if it comes second, it overwrites PATH.
                    foreach (var prop in doc.Properties)
                    {
                        switch (prop.Name)
                        {
                            case "TITLE":
                                item.Title = prop.Value;
                                break;
                            case "PATH":
                                if (!string.IsNullOrEmpty(item.Url))
                                {
                                    break;
                                }
                                else
                                {
                                    item.Url = prop.Value;
                                    break;
                                }
                            case "SERVERREDIRECTEDURL":
                                item.Url = prop.Value;
                                break;
                        }
                    }
                    // An item is added for every document, even when none of the three properties
                    // is present, leaving Title and Url unset.
                    searchResults.Add(item);
                }
            }
            return searchResults;
        }

        /// <summary>
        /// Forwards every tree argument unchanged to TreeController, together with the session
        /// context.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "Search objects in sharepoint source")]
        public List<ObjectTreeData> GetObjectDataForTree(string objectType, string field, string parentObjectType,
                                                            string relationship, bool leafNodes, List<SearchCondition> conditions, string parentFieldName, string parentFieldValue)
        {
            SessionAssert(500);
            return TreeController.GetObjectDataForTree(objectType, field, this.SessionContext, parentObjectType, relationship, leafNodes, conditions, parentFieldName, parentFieldValue);
        }



        /// <summary>
        /// Return a string[] collection. Every collection element represents one table name which has any link asocciations with given frs_business_object
        /// </summary>
        /// <param name="tableRef">Business object name</param>
        /// <returns>Collection of string[] ( Name, Label)</returns>
        [WebMethod(Description = "Return list of forms for object", EnableSession = false)]
        public IEnumerable GetRelationships(string tableRef)
        {
            // Returns whatever BusinessObjectCtrl.GetAllRelationships produces for the table, with
            // no filtering in this method.
            SessionAssert(500);
            return BusinessObjectCtrl.GetAllRelationships(tableRef, SessionContext);
        }


        /// <summary>
        /// Makes the same controller call as GetFieldsList, including the empty-ObjectId short cut
        /// and the validation-list delegate.
        /// </summary>
        [WebMethod(Description = "Return possible field's for object and base object, filtered by field name begining")]
        public List<Array> GetAllFieldsList(string ObjectId, string FieldName)
        {
            SessionAssert(500);
            return ObjectId == "" ? new List<Array>(0) : HEAT.ObjectMatching.Controllers.SearchController.GetFieldsList(ObjectId, FieldName, HEAT.ValidationList.Controllers.SCValidationListController.GetFieldsFromValidationListByFullName, SessionContext);
        }

        /// <summary>
        /// Returns the related objects for the table reference exactly as SearchController lists
        /// them.
        /// </summary>
        [WebMethod(Description = "Return list of related objects")]
        public List<Array> GetRelatedObjects(string tableRef)
        {
            SessionAssert(500);

            return HEAT.ObjectMatching.Controllers.SearchController.GetRelatedObjects(tableRef, SessionContext);
        }

        /// <summary>
        /// get list of infra objects to create group with search on client side
        /// </summary>
        [WebMethod(Description = "Return list of related objects")]
        public List<ObjectTreeData> GetUnassignedCI()
        {
            // Delegates to TreeController with the current session context and returns its result
            // without further filtering.
            SessionAssert(500);
            return TreeController.GetUnassignedCI(this.SessionContext);
        }

        /// <summary>
        /// get list of CI for the selected organizational unit
        /// </summary>
        [WebMethod(Description = "Return list of CI by OU Id")]
        public List<ObjectTreeData> GetCIForSelectedOU(string ouRecId)
        {
            // ouRecId is forwarded unchanged, and the result is returned as TreeController builds
            // it.
            SessionAssert(500);
            return TreeController.GetCIForSelectedOU(ouRecId, this.SessionContext);
        }


    } // end of Search





} // end of SaaS

/*
 * Exposes admin web methods for several jobs: designer JSON for forms, grids and other metadata;
 * field and sortable-field lookups; pick-list (validation list) create, update and delete; grid
 * search over a pick list's table; form name filtering; object matching; and field names fetched
 * from a remote Neurons service. Every web method first calls SessionAssert at the maintenance
 * access level and then AdminRightsAssert. Methods that change metadata also call
 * MetaDataChangeAssert and, before the write, ChangeLogger.SetTxIdInSessionContext, so the change
 * logger can attach one transaction id to the writes. Most work is handed to controllers, with
 * SessionContext passed through as the per-request context. Validation list writes run name,
 * ownership and metadata-permission checks before storing anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Net;
using System.Runtime.ConstrainedExecution;
using System.Xml.Serialization;
using System.Web.SessionState;
using System.Security.Policy;
using System.Security.Principal;

using SaaS.WebUI.Models;

using System.Web.Script.Services;

using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using DataLayer;

using System.Configuration;

using SaaS.WebUI.AdminUI.Controllers;
using System.IO.Compression;
using CentralConfig.Contract;
using Microsoft.Web.Administration;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.Services.Utilities;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Summary description for AdminAPI
    /// </summary>
    public partial class AdminAPI : AdminUiWebService
    {
        [WebMethod(Description = "Marks workflow version as published", EnableSession = false)]

        public updateWorkflowdefResponse updateWorkflowVersion(string wfDefRecId, string wfTypeRecId, bool markActive, bool markPublished, DateTime lastModified)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            // Limits the metadata-change check to the rules-system entry of the read-only
            // exclusion table, instead of the argument-less check the other writers use. The
            // transaction id is set next so the controller's writes share it in the change log.
            MetaDataChangeAssert(MetaDataReadOnlyExclusion.supportedComponents[MetaReadOnlyExclusionComponentKey.RulesSystem]);

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return WorkflowController.updateWorkflowVersion(wfDefRecId, wfTypeRecId, markActive, markPublished, lastModified, SessionContext);
        }

        [WebMethod(Description = "Return new form", EnableSession = false)]
        public FormDesignerData getnewform(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            // Unlike the get*json readers below, this method also requires MetaDataChangeAssert to
            // pass before any designer data is built.
            MetaDataChangeAssert();
            return AdminUIController.CreateFormDesignerData(strRef, SessionContext);
        }

        /// <summary>
        /// The get*json methods share one shape: session and admin checks only, then a controller
        /// lookup keyed by the given reference. None of them asserts metadata-change rights.
        /// </summary>
        [WebMethod]
        public JSONDefinitionData getformjson(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetFormJson(strRef, SessionContext);
        }

        [WebMethod]
        public JSONDefinitionData getgridjson(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetGridJson(strRef, SessionContext);
        }

        [WebMethod]
        public JSONDefinitionData getbolayoutjson(string layoutName, string tableRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetBOLayoutJson(layoutName, SessionContext);
        }

        [WebMethod]
        public JSONDefinitionData getobjectjson(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetObjectJson(strRef, SessionContext);
        }

        [WebMethod]
        public JSONDefinitionData getrulesjson(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetRulesJson(strRef, SessionContext);
        }

        [WebMethod]
        public JSONDefinitionData getrolewindowjson(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetRoleWindowJson(strRef, SessionContext);
        }

        [WebMethod]
        public JSONDefinitionData getaccesspolicyjson(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetAccessPolicyJson(strRef, SessionContext);
        }

        [WebMethod]
        public JSONDefinitionData getvalidationlistjson(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            return AdminUIController.GetValidationListJson(strRef, SessionContext);
        }

        /// <summary>
        /// Returns one string[3] per record, holding key, designer name and display name, sorted by
        /// designer name and optionally narrowed by whereCondition. It asserts the session but not
        /// admin rights.
        /// </summary>
        List<string[]> GetObjectList(string table, string key, string designerName, string displayName, System.Linq.Expressions.Expression<Func<Record, bool>> whereCondition)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance);
            // The query is enumerated inside this using block, so every row is copied into the
            // list before the connection is disposed.
            using (IConnection conn = new Connection(SessionContext))
            {
                Query q = new Query();
                q.AddTable(new Query.Table(table));
                if (whereCondition != null)
                    q.AddWhere(whereCondition);
                // Adds the key field only when it differs from designerName, so the same field is
                // not requested twice.
                if (key == designerName)
                    q.AddFields(designerName, displayName);
                else
                    q.AddFields(key, designerName, displayName);
                q.AddOrderBy((Record r) => r.tf[designerName]);
                q.Connection = conn;

                List<string[]> result = new List<string[]>();
                foreach (Record r in q)
                    result.Add(new string[] { (string)r.tf[key], (string)r.tf[designerName], (string)r.tf[displayName] });

                return result;
            }
        }

        [WebMethod(Description = "Return possible field's values or functions list")]
        public List<Array> GetFieldsValuesList(string ObjectId, string Field, string FieldValue, string applicationContext)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            // A value starting with "$" is treated as the start of a function name, so the caller
            // gets matching functions for the search context instead of stored field values.
            if (FieldValue.StartsWith("$"))
                return HEAT.ObjectMatching.Controllers.SearchController.GetFunctionsList(ObjectId, Field, FieldValue, DataLayer.ExpressionFunction.EvalContext.Search, null);

            // Any other value asks the search controller for stored values matching FieldValue.
            // The fixed 500 is passed as its last argument.
            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsValuesList(ObjectId, Field, FieldValue, SessionContext, null, false, null, 500);
        }

        [WebMethod(Description = "Return possible field's for object, filtered by field name begining")]
        public List<Array> GetFieldsList(string ObjectId, string FieldName)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            // An empty object id returns an empty list without querying. A null id is not equal to
            // string.Empty and is passed on.
            if (ObjectId == string.Empty)
                return new List<Array>(0);

            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsList(ObjectId, FieldName, HEAT.ValidationList.Controllers.SCValidationListController.GetFieldsFromValidationListByFullName, SessionContext);
        }

        [WebMethod(Description = "Returns Neurons fields for TicketClassification Configurations")]
        public List<string> GetNeuronsField()
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            var ctx = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
            var integration = new Integration(ctx);
            ConcurrentDictionary<string, object> concurrencyProtector = new ConcurrentDictionary<string, object>();
            string appName = SessionContext.ApplicationID();
            var appExpirationTime = Convert.ToInt32(ConfigurationManager.AppSettings["LoginAppJWTExpiration"]);
            string serviceUrl = string.Empty;
            try
            {
                // Both the service URL and the token are cached per application under the
                // ticket-classification settings type. The builder object is given to GetValue to
                // produce the value.
                var appUrlKey = new HEAT.Cache.HeatCacheKey(HEAT.Cache.HeatCacheItemType.TicketClassificationSettings, appName, "NeuronsFieldURL");
                concurrencyProtector.GetOrAdd(appName, k => new object());
                serviceUrl = HEAT.Cache.HeatCacheController.Cache.GetValue<string>(appUrlKey, new NeuronsFieldsURLBuilder());
                // An empty URL means nothing is configured. The else branch removes the cached
                // entry so the empty value is not reused, then throws.
                if (!string.IsNullOrEmpty(serviceUrl))
                {
                    var appTokenKey = new HEAT.Cache.HeatCacheKey(HEAT.Cache.HeatCacheItemType.TicketClassificationSettings, appName, "JWTKey");
                    concurrencyProtector.GetOrAdd(appName, k => new object());
                    var jwtToken = 
                        HEAT.Cache.HeatCacheController.Cache.GetValue<string>(appTokenKey, new JwtTokenBuilder(integration));
                    // The literal "Not Authorized" is handled like an empty token. The else branch
                    // drops the cached token, logs and throws.
                    if (!string.IsNullOrEmpty(jwtToken) && !jwtToken.Equals("Not Authorized"))
                    {
                        // Sends an authenticated GET with the cached token as a Bearer header.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serviceUrl);
                        request.PreAuthenticate = true;
                        request.Headers.Add("Authorization", "Bearer " + jwtToken);
                        request.ContentType = "application/json";
                        request.Method = "GET";
                        // The if below is the body of this using, so the response is disposed
                        // after the status check. A response whose status is not 200 and that does
                        // not throw skips the body and reaches the empty list at the end.
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        if (response.StatusCode == HttpStatusCode.OK)
                        {

                            using (var stream = new StreamReader(response.GetResponseStream(), new UTF8Encoding()))
                            {
                                var fields = JsonConvert.DeserializeObject(stream.ReadToEnd()) as JObject;

                                // Expects a JSON object with a "Fields" array and converts it to a
                                // list of strings.
                                return fields["Fields"].ToObject<List<string>>();
                            }
                        }
                    }
                    else
                    {
                        HEAT.Cache.HeatCacheController.Cache.Delete(appTokenKey);
                        _logAccess.LogInfo(ServiceManager.Logging.SubSystemID.WSDBMETA, ServiceManager.Logging.LoggingContext.FromSessionContext(SessionContext), S._S(String.Format("Unauthorized access to Neurons API")));
                        throw new Exceptions.UserInterfaceException(S._E(String.Format("Authentication failed. Please contact your System Administrator")));
                    }
                }
                else
                {
                    HEAT.Cache.HeatCacheController.Cache.Delete(appUrlKey);
                    _logAccess.LogInfo(ServiceManager.Logging.SubSystemID.WSDBMETA, ServiceManager.Logging.LoggingContext.FromSessionContext(SessionContext), S._S(String.Format("Neurons Fields API is not available")));
                    throw new Exceptions.UserInterfaceException(S._E(String.Format("Connection failed. URL links for Ticket Classification are not configured correctly. Please contact your System Administrator")));
                }
            }
            catch (Exception ex)
            {
                _logAccess.LogInfo(ServiceManager.Logging.SubSystemID.WSDBMETA, ServiceManager.Logging.LoggingContext.FromSessionContext(SessionContext), S._S("Unable to retrive Neurons Fields from " + serviceUrl));
                throw new Exceptions.UserInterfaceException(S._E(ex.Message));
            }
            // Reached only when a non-200 response did not throw.
            return new List<string>();
        }
        
        /// <summary>
        /// Gets the Neurons fields URL from the central configuration service
        /// </summary>
        private string GetNeuronsFieldsURL()
        {
            // Reads the ticket-classification configuration from the configuration service. It
            // returns null when either the configuration or its NeuronsFieldsURL is null.
            var service = ServiceManager.Service.Common.ServiceFactory.GetService<IConfigServiceAPI>();
            var config = service.GetTicketClassificationConfiguration();
            if (config != null && config.NeuronsFieldsURL != null)
            {
                return config.NeuronsFieldsURL;
            }
            return null;
        }

        [WebMethod(Description = "Return possible field's for object, filtered by field name begining")]
        public List<Array> GetFieldsListByType(string ObjectId, string FieldName, string ObjectType)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            if (ObjectId == string.Empty)
                return new List<Array>(0);

            int iObjectType = 0;
            // An unparsable ObjectType leaves 0, which is then cast to ValidationListSource like
            // any other number.
            int.TryParse(ObjectType, out iObjectType);

            // Bo sources list fields of a business object. ValidationProvider sources list fields
            // exposed by a validation provider, with the search controller's field-type lookup
            // passed in.
            switch ((ValidationListSource) iObjectType)
            {
                case ValidationListSource.Bo:
                    return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsList(ObjectId, FieldName, HEAT.ValidationList.Controllers.SCValidationListController.GetFieldsFromValidationListByFullName, SessionContext);
                case ValidationListSource.ValidationProvider:
                    return HEAT.ValidationList.Controllers.SCValidationListController.GetFieldsListByValidationProvider(ObjectId, FieldName, SessionContext, HEAT.ObjectMatching.Controllers.SearchController.GetSearchFieldType);
                default:
                    // Any other source value returns null, not an empty list, so callers must
                    // handle both.
                    return null;

            }            
        }

        [WebMethod(Description = "Return possible sortable field's for object, filtered by field name begining")]
        public List<Array> GetSortableFieldsList(string ObjectId, string FieldName)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            
            if (ObjectId == string.Empty)
                return new List<Array>(0);

            return HEAT.ObjectMatching.Controllers.SearchController.GetSortableFieldsList(ObjectId, FieldName, SessionContext);
        }

        [WebMethod(Description = "Return possible sortable field's for object, filtered by field name begining")]
        public List<Array> GetSortableFieldsListByType(string objectId, string fieldName, string objectType)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            if (objectId == string.Empty)
                return new List<Array>(0);

            int parsedObjectType = 0;
            // Parses the type the same way as GetFieldsListByType, and an unparsable value
            // likewise becomes 0.
            int.TryParse(objectType, out parsedObjectType);

            switch ((ValidationListSource)parsedObjectType)
            {
                case ValidationListSource.Bo:
                    return HEAT.ObjectMatching.Controllers.SearchController.GetSortableFieldsList(objectId, fieldName, SessionContext);
                case ValidationListSource.ValidationProvider:
                    return HEAT.ValidationList.Controllers.SCValidationListController.GetSortableFieldsList(objectId, fieldName, SessionContext, HEAT.ObjectMatching.Controllers.SearchController.GetSearchFieldType);
                default:
                    // Unmatched source values return null here as well.
                    return null;

            }
        }

        [WebMethod(Description = "Return possible field's for object, filtered by field name begining and by type")]
        public List<Array> GetFieldsListFilteredByType(string ObjectId, string FieldName, string[] FieldTypes)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            // Has no empty-id shortcut, unlike its siblings; ObjectId goes straight to the
            // controller.
            return HEAT.ObjectMatching.Controllers.SearchController.GetFieldsListFilteredByType(ObjectId, FieldName, FieldTypes, SessionContext);
        }

        [WebMethod]
        public List<string[]> GetValidationListProviders(string Name)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            return HEAT.ValidationList.Controllers.SCValidationListController.GetValidationListProviders(Name, SessionContext);
        }

        [WebMethod(Description = "")]
        public InsertValidationListResult InsertValidationList(string name, ValidationListDefinition def)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            MetaDataChangeAssert();
            
            // The transaction id is set before validation, so it is already in the session context
            // when Insert writes.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // The name parameter is validated here and later overwrites def.Name, so a different
            // name inside def is ignored.
            if (!ValidateValidationListName(name))
                throw new Exceptions.UserInterfaceException(S._E(nameErrorTemplate, "Pick list"));

            // Bitwise test: the request fails when ownership is requested and the SecAdmin flag is
            // missing from the session perks.
            if (def.IsBradalinOwned && (SessionContext.SessionPerks() & SessionPerks.SecAdmin) != SessionPerks.SecAdmin)
                throw new Exceptions.UserInterfaceException(S._E("Invalid ownership specified."));

            // bug 385 - Should perform metadata permissions validation for Insert/Update of validation list
            MetaDataPermissionsController.ValidateMetaPermissions(def, null, def.TableRef, Op.Insert, SessionContext);
            // Makes the stored name match the validated parameter.
            if (def.Name != name)
                def.Name = name;

            // A new list with no RecId gets a fresh id generated for this application.
            if (String.IsNullOrEmpty(def.RecId))
                def.RecId = ODB.NewGuid(SessionContext.ApplicationID());

            // A definition that arrives with no permissions gets all operations allowed.
            if (def.Permissions == null)
                def.Permissions = Permissions.AllOps;

            DataLayer.Meta.Writable.Insert(def, SessionContext);

            InsertValidationListResult result = new InsertValidationListResult();
            // Returns the id and last-modified time, as set on def after the insert, for the
            // client's next update.
            result.Id = def.Id;
            result.LastModDateTime = def.LastModified;
            return result;

        }

        [WebMethod(Description = "Deletes Validation List", EnableSession = false)]
        public void DeleteValidationList(string id)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            MetaDataChangeAssert();

            // bug 385 - Should perform metadata permissions validation for Delete of validation list
            var def = DataLayer.Meta.Readonly.Get<ValidationListDefinition>(id, SessionContext);
            // The definition is loaded first so the permission check can use its table reference
            // before anything is deleted.
            MetaDataPermissionsController.ValidateMetaPermissions(def, null, def.TableRef, Op.Delete, SessionContext);

            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            // The controller reports refusals through this callback, which turns each message into
            // a UserInterfaceException.
            HEAT.ValidationList.Controllers.SCValidationListController.Delete(id, SessionContext, message => { throw new Exceptions.UserInterfaceException(message); });
        }

        [WebMethod(Description = "")]
        public DateTime UpdateValidationList(string id, string name, ValidationListDefinition def)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            MetaDataChangeAssert();
            
            // Uses the same name rule as insert, then checks that no other list already uses the
            // name.
            if (!ValidateValidationListName(name))
                throw new Exceptions.UserInterfaceException(S._E(nameErrorTemplate, "Pick list"));

            // Calls the web method directly, so it runs its own session and admin checks again
            // before the lookup.
            if (!IsValidationListNameUnique(id, name))
                throw new Exceptions.UserInterfaceException(S._E("Cannot save your changes. Name is not unique."));
            
            // Validate that there's no composite or nonstandard conditions for table that has script-compatible associated table.
            ITableMetaData tmd = DataLayer.Meta.Readonly.Get<ITableMetaData>(def.TableRef, SessionContext);

            // A table with external data that is not synchronized accepts only script-compatible
            // conditions in the pick list query. Anything else is rejected before saving.
            if (tmd.IsExternalData && !tmd.ExternalData.IsSynchronized 
                && !DataLayer.ValidationListDataController.IsScriptCompatibleConstraint(def.Query))
                throw new Exceptions.UserInterfaceException(S._E("The type of conditions defined on pick list '{0}' is not supported.", def.Name));

            // The frontend can't supply an ownership property
            var valList = getbusobject("Bradalin_def_validation_lists", id, new string[] {"IsBradalinOwned"});
            // Reads the stored ownership flag. Only a request that turns ownership on for a list
            // not already owned needs SecAdmin. A list already owned can be saved with the flag
            // still set.
            if (def.IsBradalinOwned && ((bool)valList["IsBradalinOwned"]) == false && (SessionContext.SessionPerks() & SessionPerks.SecAdmin) != SessionPerks.SecAdmin) 
                throw new Exceptions.UserInterfaceException(S._E("Invalid ownership specified."));

            // bug 385 - Should perform metadata permissions validation for Insert/Update of validation list
            ValidationListDefinition persisted = DataLayer.Meta.Readonly.Get<ValidationListDefinition>(id, SessionContext);
            // Unlike insert, the stored definition is passed so the permission check can compare
            // the old and new versions.
            MetaDataPermissionsController.ValidateMetaPermissions(def, persisted, def.TableRef, Op.Update, SessionContext);
            if (def.Name != name)
                def.Name = name;

            // Falls back to the id from the request when def carries no RecId.
            if (String.IsNullOrEmpty(def.RecId))
                def.RecId = id;

            // The transaction id is set only after all checks have passed, just before the write.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);

            DataLayer.Meta.Writable.Update(def, SessionContext);
            // After the write, currency handling is given the list name to react to the change.
            CurrencyController.EnsureCurrencyValidationListChange(name, SessionContext);

            // For tables marked PureValidationObject, the cached pure validation lists of this
            // table are reset so the changed query takes effect.
            if (tmd.PureValidationObject)
            {
                // Need to update pure validation lists cache for the objects whose query is changed
                DataLayer.ValidationListDataController.ResetPureValidationListCache(SessionContext, new[] { def.TableRef });
            }

            // Returns the timestamp from def after Update for the client's next save.
            return def.LastModified;
        }

        [WebMethod(Description = "")]
        public Boolean IsValidationListNameUnique(string id, string name)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            IValidationListDefinition def = DataLayer.MetadataUtils.GetValidationListByName(name, SessionContext);
            // True when no list has the name, or when the match is the list being edited. Example:
            // for id "A" and a name held by list "A" the result is true; if list "B" holds the
            // name it is false.
            return def == null || def.Id == id;
        }

        [WebMethod]
        public HEAT.Form.FormServiceController.GridResultData GetValidationGridSearchData(HEAT.ValidationList.Models.SCValidationListDef def, string searchValue)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            // The grid definition is found by the pick list's table. A table with no grid throws a
            // plain Exception.
            IGridMetaData gridMeta = MetadataUtils.FindByTableRef<IGridMetaData>(def.TableRef, SessionContext, null, null);
            if (gridMeta == null)
                throw new Exception("GetObjectSearchData: list is not found for table " + def.TableRef);

            Handlers.GridSearchInfo searchInfo = null;
            // Search conditions are built only for a non-empty searchValue. Otherwise the grid
            // returns unfiltered rows.
            if (!String.IsNullOrEmpty(searchValue))
                searchInfo = new Handlers.GridSearchInfo
                                 {
                                     ObjectName = def.TableRef,
                                     Query = new List<SearchCondition>
                                                 {
                                                     new SearchCondition
                                                         {
                                                             // Searches on the pick list's display field using
                                                             // the "->" condition.
                                                             FieldName = def.DisplayValue.FieldRef,
                                                             FieldValue = searchValue,
                                                             Condition = "->"
                                                         }
                                                 }
                                 };

            // Fetches only the first page: rows 0 to 9.
            var gridParams = new Handlers.GridParams
                                 {
                                     GridDefName = gridMeta.Name,
                                     SearchInfo = searchInfo,
                                     StartRow = 0,
                                     PageSize = 10,
                                     OnBeforeQuery = 
                                         (query, objTable) =>
                                             {
                                                 // Runs on the query before it executes and turns off
                                                 // UsePureObjectCount for this grid request.
                                                 query.UsePureObjectCount = false;
                                             }

                                 };

            var data = Handlers.GridData2.GetRows(
                            gridParams,
                            SessionContext);

            return new HEAT.Form.FormServiceController.GridResultData
            {
                gridData = data
            };
        }

        [WebMethod(Description = "Return info where named validation list is being used")]
        public List<string[]> GetValidationListStats(string ValidatorRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            return HEAT.ValidationList.Controllers.SCValidationListController.GetUsages(ValidatorRef, SessionContext);
        }

        [WebMethod()]
        public List<string[]> GetFormsFilterByName(string tableRef, string Name)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            // Takes the brief form metadata for the given table, sorts it by name and makes pairs
            // of name and name.
            List<string[]> tmp = DataLayer.Meta.Readonly.GetAllBrief<IFormMetaDataBreif>(
                    SessionContext).Where(f => f.TableRef == tableRef).OrderBy(f => f.Name).Select(f => new string[2] { f.Name, f.Name }).ToList();

            // Filter forms by search term; Not using Readonly.FilterMetaBriefs-method here, because it matches whole words
            // instead of partial matching (first N characters), which is needed in the search box

            List<string[]> retVal = new List<string[]>();
            foreach (string[] s in tmp)
            {
                // Case-insensitive prefix match. Example: "inc" keeps "Incident" but not
                // "NewIncident". A null or empty Name keeps every form of the table.
                if (String.IsNullOrEmpty(Name) || s[1].ToLower().StartsWith(Name.ToLower()))
                    retVal.Add(s);
            }
            return retVal;
        }

        [WebMethod(Description = "Return object matching", EnableSession = false)]
        public HEAT.ObjectMatching.Models.ObjectMatching GetObjectMatching(string strRef)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();
            // Passes the change-logger update hook and the localization helper so the controller
            // can prepare the matching for editing.
            return HEAT.ObjectMatching.Controllers.ObjectMatchingController.GetObjectMatchingByNameForEdit(strRef, SessionContext, SaaS.WebUI.Search.ObjectMatchingChangeLoggerHelper.UpdateObjectMatching, SaaS.WebUI.localization.src.ObjectMatchingLocalizationHelper.Instance);
        }

        [WebMethod()]
        public HEAT.ObjectMatching.Models.ObjectMatchingResponse InsertObjectMathcing(HEAT.ObjectMatching.Models.ObjectMatching objectMatching)
        {
            SessionAssert(ServiceManager.Logging.LogAccess.maintenance, false);
            AdminRightsAssert();

            MetaDataChangeAssert();

            // Put transaction id to sessioncontext. Change logger will use transaction id and attach it to writings
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The insert hook given here lets the controller write change-log entries under the
            // transaction id set above.
            return HEAT.ObjectMatching.Controllers.ObjectMatchingController.InsertObjectMatching(objectMatching, SessionContext, SaaS.WebUI.Search.ObjectMatchingChangeLoggerHelper.InsertObjectMatching);            
        }

    }
}

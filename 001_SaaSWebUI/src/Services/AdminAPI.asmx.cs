/*
 * Exposes admin operations to the Admin UI as ASMX web methods. These cover a tenant or
 * validation-list cache reset, many business-object, field, filter, calendar and Gantt lookups,
 * and rebuilding of the Elastic Search index. Every web method checks the session first, and all
 * but the two enhanced-search recent-result methods also check admin rights; most then hand the
 * work to AppDesignCtrl and time it with LogHelperBlockTimer. For the index rebuild,
 * ElasticSearchUpdateIndex either posts to an external indexing service or gathers search sources
 * locally and runs UpdateESIndex, synchronously or on a background task, which pushes items per
 * source in chunks made by Batch. Tenant global constants read at call time can override the async
 * choice, the use of the external service and the chunk size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Services;
using DataLayer;
using HEAT.Cache;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.ValidationList.Controllers;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.LogHelper;
using ServiceManager.ElasticSearch;
using ServiceManager.Logging;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.Services
{
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Extra functionality specifially for Admin UI
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]

    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    [System.Web.Script.Services.GenerateScriptType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
    public partial class AdminAPI : AdminUiWebService
    {
        private const string DefaultIntegrationFilePath = "C:\\Temp\\Bradalin_Integration\\";

        /// <summary>
        /// Only the parameterless constructor, which ASP.NET uses when it creates the service for a
        /// request, flags the request as an Admin UI request; the HttpContext overload passes the
        /// context to the base class and skips that call.
        /// </summary>
        public AdminAPI()
        {
            SaaS.WebUI.RightToLeftTextCultureController.SetIsAdminUIRequestHeader("true", false);
        }

        public AdminAPI(HttpContext httpContext) : base(httpContext)
        {
        }

        private static int counter;
        private static int count;

        /// <summary>
        /// Returns whether the name matches validationListNameValidationRegex; Regex.IsMatch throws
        /// ArgumentNullException for a null name.
        /// </summary>
        private bool ValidateValidationListName(string name) => validationListNameValidationRegex.IsMatch(name);


        [WebMethod(Description = "Return list of all api keys", EnableSession = false)]
        public bool ResetCache(string cacheResetType)
        {
            // Returns true after logging, or false when a cache call throws; the session and
            // admin-rights checks run before the try, so anything they throw reaches the caller
            // instead of becoming false.
            SessionAssert();
            AdminRightsAssert();

            try
            {
                // Only "Tenant" and "PureValidationLists" are handled, matched case-sensitively;
                // any other value, including null, matches no case yet still writes the info log
                // and returns true.
                switch (cacheResetType)
                {
                    // The tenant reset uses a rule scoped only by application ID, and it also
                    // clears the cached web service proxies for the same tenant, so both caches
                    // are emptied together.
                    case "Tenant":
                        {
                            // Resetcache for current Tenant
                            HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(SessionContext.ApplicationID()) });
                            // clear cached web service proxies
                            ScriptActionAPI.Web.WebServiceProxyClient.ClearCachedProxies(SessionContext.ApplicationID());
                        }
                        break;

                    case "PureValidationLists":
                        {
                            // This is the narrower reset: the rule adds an item type, which limits
                            // it to cached pure validation list metadata for this tenant.
                            HeatCacheController.Cache.ResetCache(new[] { new HeatCacheResetRule(SessionContext.ApplicationID(), HeatCacheItemType.MetaDataValueListMetaDataPureValidationLists) });
                        }
                        break;
                }

                _logAccess.LogInfo(SubSystemID.ADMIN_UI_SETUP_PAGE, LoggingContext.FromSessionContext(SessionContext), S._S("Cache items have been deleted. Cache reset type: {0}", cacheResetType));
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.ADMIN_UI_SETUP_PAGE, LoggingContext.FromSessionContext(SessionContext), ex, S._S("Error during cache reset operation."));
                return false;
            }
            return true;
        }


        /// <summary>
        /// Gets All business objects
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Get all business objects", EnableSession = false)]
        public IEnumerable<string[]> GetAllBusinessObjects()
        {
            // Unlike ResetCache, which calls SessionAssert with no argument, this method passes
            // StatusCode.NoAccess, as do the other admin lookups below.
            SessionAssert(StatusCode.NoAccess);
            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetAllBusinessObjects");

            // Passing string.Empty as the name filter asks the controller for every business
            // object; GetObjectsList and GetObjectList make the same call with a prefix from the
            // caller.
            var returnValue = AppDesignCtrl.GetAllBusinessObjects(SessionContext, string.Empty);

            // EndTimingAndWriteLog runs only on the success path, so if the controller throws, no
            // timing entry is written; the same holds for every timed method below.
            timer.EndTimingAndWriteLog();
            return returnValue;
        }

        /// <summary>
        /// Gets All business objects with name starting with {Name}
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Get all business objects with name started with Name")]
        public IEnumerable<string[]> GetObjectsList(string Name)
        {
            SessionAssert(StatusCode.NoAccess);
            AdminRightsAssert();

            // Timed under the same label as GetAllBusinessObjects, so their log entries share one
            // name.
            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetAllBusinessObjects");

            var returnValue = AppDesignCtrl.GetAllBusinessObjects(SessionContext, Name);

            timer.EndTimingAndWriteLog();
            return returnValue;
        }

        /// <summary>
        /// Check if we can create a task interface for this business object
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public Boolean IsGanttChartAvailable(string tableRef)
        {
            SessionAssert(StatusCode.NoAccess);
            AdminRightsAssert();

            // The controller takes tableRef before the session context here, the reverse order of
            // most AppDesignCtrl calls in this class.
            return AppDesignCtrl.IsGanttChartAvailable(tableRef, SessionContext);
        }

        /// <summary>
        /// Return list of possible values for  this task interface parameter
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public IEnumerable<string[]> GetGanttChartConfigParamValues(string tableRef, string paramName)
        {
            SessionAssert(StatusCode.NoAccess);
            AdminRightsAssert();

            return AppDesignCtrl.GetGanttChartConfigParamValues(tableRef, paramName, SessionContext);
        }

        /// <summary>
        /// Returns business objects having 2 datetime field and  with relationship to current 1:N except self. 
        /// Specific to Gantt Chart Creation
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Get business objects having 2 datetime field and  with relationship to current 1:N except self. (Specific to Gantt Chart creation)")]
        public IEnumerable<string[]> GetSelfRelatedTags(string query, string tableRef)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetSelfRelatedTags");

            // query and tableRef are passed through unchanged; any matching on them is left to the
            // controller.
            var returnValue = AppDesignCtrl.GetSelfRelatedTags(SessionContext, query, tableRef);

            timer.EndTimingAndWriteLog();
            return returnValue;
        }

        /// <summary>
        /// Gets a list of business object thats referenced in forms
        /// </summary>
        /// <returns>
        /// List of business objects
        /// </returns>
        [WebMethod(Description = "Get form list for business objects")]
        public IEnumerable<string[]> GetFromsList(string query, string tableRef)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetFromsList");

            var returnValue = AppDesignCtrl.GetFromsList(SessionContext, query, tableRef);

            timer.EndTimingAndWriteLog();
            return returnValue;
        }




        /// <summary>
        /// Return list of business objects with relationship to current 1:N except self, related object should fit 'milestone' requirement
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Get business objects having relationship to current 1:N except self. Related object should fit 'milestone' requirement. (Specific to Gantt Chart creation)")]
        public IEnumerable<string[]> GetGanttMainObjectList(string query)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetGanttMainObjectList");

            // Only the query is passed; unlike the milestone and task lists, no tableRef scopes
            // this result.
            var returnValue = AppDesignCtrl.GetGanttMainObjectList(SessionContext, query);

            timer.EndTimingAndWriteLog();

            return returnValue;
        }

        /// <summary>
        /// Returns busienss objects fit 'milestone' requirement
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Get business objects fit 'milestone' requirement. (Specific to Gantt Chart creation)")]
        public IEnumerable<string[]> GetMilestoneObjectList(string query, string tableRef)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetMilestoneOrTaskObjectList");

            // Shares GetMilestoneOrTaskObjectList with GetTaskObjectList; this call passes true,
            // false for the last two arguments and the task list passes false, true, which is the
            // only difference between the two methods.
            var returnValue = AppDesignCtrl.GetMilestoneOrTaskObjectList(SessionContext, query, tableRef, true, false);

            timer.EndTimingAndWriteLog();

            return returnValue;
        }

        /// <summary>
        /// Returns busienss objects having 2 datetime field
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Get business objects having 2 datetime field and with relationship to current 1:N except self. (Specific to Gantt Chart creation)")]
        public IEnumerable<string[]> GetTaskObjectList(string query, string tableRef)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            // Uses the same timer label as GetMilestoneObjectList, so their timings are logged
            // under one name.
            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetMilestoneOrTaskObjectList");

            var returnValue = AppDesignCtrl.GetMilestoneOrTaskObjectList(SessionContext, query, tableRef, false, true);

            timer.EndTimingAndWriteLog();

            return returnValue;
        }

        /// <summary>
        /// Returns list of all business objects (Name and revRef) starting with their name = {Query}
        /// 
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [WebMethod(Description = "Get all business objects with name started with query")]
        public IEnumerable<string[]> GetObjectList(string query)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetAllBusinessObjects");

            var returnValue = AppDesignCtrl.GetAllBusinessObjects(SessionContext, query);

            timer.EndTimingAndWriteLog();
            return returnValue;
        }

        /// <summary>
        /// Returns list of all business objects(Name and revRef) filters, start with their name = {Query}
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [WebMethod(Description = "Get all business objects with name started with query, except already used in business object filters")]
        public IEnumerable<string[]> GetObjectListExceptFilter(string query)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetAllBusinessObjects");

            // The exclusion is done here rather than in the controller: every business object
            // matching the query is fetched first, then each one whose table ref is already used
            // by a business object filter is dropped.
            var allBusinessObjects = AppDesignCtrl.GetAllBusinessObjects(SessionContext, query);
            var businessObjectFilters = AppDesignCtrl.GetAllBusinessObjectFiltersTableRef(SessionContext);
            var result = new List<string[]>();
            foreach (var businessObject in allBusinessObjects)
            {
                // Element 0 of each row is compared with the filter table refs, so the
                // controller's rows must carry the table ref first. Example: rows for A and B with
                // a filter on A leave only the row for B.
                if (!businessObjectFilters.Contains(businessObject[0]))
                {
                    result.Add(businessObject);
                }
            }

            // The result is a new list; with no filters it holds every matching object, and with
            // an empty query result it is empty.
            timer.EndTimingAndWriteLog();
            return result;
        }

        /// <summary>
        /// Returns list of all business objects fields (Name and revRef) starting with their name = {Query} and with query type (date, dateall, validation or all)
        /// </summary>
        /// <param name="query"></param>
        /// <param name="tableRef"></param>
        /// <param name="fieldType"></param>

        /// <returns></returns>
        [WebMethod(Description = "Get business objects fields with name started with query, and with current type (date, dateall, validation or all)")]
        public IEnumerable<string[]> GetObjectsFields(string query, string tableRef, string fieldType)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetObjectsFields");

            // fieldType picks the field kind named in the summary (date, dateall, validation or
            // all) and is passed on without being checked here.
            var returnValue = AppDesignCtrl.GetBusinessObjectFields(SessionContext, query, tableRef, fieldType);

            timer.EndTimingAndWriteLog();

            return returnValue;
        }

        /// <summary>
        /// Returns all data for filter edit
        /// </summary>
        /// <param name="tableRef"></param>
        /// <returns></returns>
        [WebMethod(Description = "Get data for edit filters")]
        public BusinessObjectFilterEditData GetFilterEditData(string tableRef)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetFilterEditData");

            var returnValue = AppDesignCtrl.GetFilterEditData(SessionContext, tableRef);

            timer.EndTimingAndWriteLog();

            return returnValue;
        }

        [WebMethod(Description = "Get validation list name")]
        public string GetValidationListName(string tableRef, string fieldRef)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetValidationListName");

            var returnValue = AppDesignCtrl.GetValidationListName(SessionContext, tableRef, fieldRef);

            timer.EndTimingAndWriteLog();

            return returnValue;
        }

        /// <summary>
        /// Returns list of all calendar starting with their name = {Query}
        /// 
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [WebMethod(Description = "Get all calendar item with name started with query")]
        public IEnumerable<string[]> GetDataForCalendar(string query)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetDataForCalendar");

            var returnValue = AppDesignCtrl.GetDataForCalendar(SessionContext, query);

            timer.EndTimingAndWriteLog();
            return returnValue;
        }


        /// <summary>
        /// Returns list of all calendar starting with their name = {Query}
        /// 
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [WebMethod(Description = "Get all calendar item with name started with query")]
        public IEnumerable<string[]> GetWorkspaceDataNames(string query)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetWorkspaceDataNames");

            var returnValue = AppDesignCtrl.GetWorkspaceDataNames(SessionContext, query);

            timer.EndTimingAndWriteLog();
            return returnValue;
        }

        /// <summary>
        /// Returns list of all calendar starting with their name = {Query}
        /// 
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        [WebMethod(Description = "Get all calendar item with name started with query")]
        public IEnumerable<string[]> GetSearchForCalendar(string query, string roleId, string calendarName)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetSearchForCalendar");

            // roleId and calendarName are forwarded unchanged alongside the query.
            var returnValue = AppDesignCtrl.GetSearchForCalendar(SessionContext, query, roleId, calendarName);

            timer.EndTimingAndWriteLog();
            return returnValue;
        }

        /// <summary>
        /// Will update elastic search index for permission filtered by role
        /// </summary>
        /// <param name="role"></param>
        /// <param name="recreateEsIndex"></param>
        /// <returns></returns>
        [WebMethod]
        public bool ElasticSearchUpdateIndex(string role, bool? recreateEsIndex = null, bool? useAsync = false)
        {
            // Returns true when an index update succeeded or was started in the background, and
            // false after a logged failure.
            SessionAssert(StatusCode.NoAccess);
            AdminRightsAssert();

            // The request context is converted here, on the request thread, because the background
            // branch later builds a new SessionContext from it, and HttpContext.Current is null on
            // a thread-pool thread.
            var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);

            // Used only by the external-service branch; the value is joined directly with
            // "SearchIndex/", so it needs a trailing separator.
            var searchEndpoint = ConfigurationManager.AppSettings["ElasticSearch_IndexManagementEndpoint"];

            var updateAsyncSetting = GlobalConstants.getGlobalConstantByName("ElasticSearchUpdateAsync", SessionContext);
            var useExternalEsServiceSetting = GlobalConstants.getGlobalConstantByName("ElasticSearchUseExternalService", SessionContext);

            // When the tenant constant is present, it overrides the useAsync argument entirely.
            // bool.Parse accepts only true or false, ignoring case and surrounding spaces; any
            // other text throws FormatException before either try block, so it is not logged here.
            if (updateAsyncSetting != null)
            {
                useAsync = bool.Parse(updateAsyncSetting.Value);
            }

            var useExternalEsService = false;
            // Without this constant, indexing runs in this process.
            if (useExternalEsServiceSetting != null)
            {
                useExternalEsService = bool.Parse(useExternalEsServiceSetting.Value);
            }

            if (useExternalEsService)
            {
                try
                {

                    // Only the role and the tenant ID are posted, form-encoded; recreateEsIndex
                    // and useAsync are not sent to the external service.
                    var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        {"role", role},
                        {"tenantId", SessionContext.ApplicationID()},
                    });

                    using (var handler = new WebRequestHandler())
                    {
                        var client = new HttpClient(handler);

                        var endpoint = searchEndpoint + "SearchIndex/";
                        // Both the post and the body read block on .Result, so the web method
                        // waits for the service. PostAsync does not throw on HTTP error codes, so
                        // the body is deserialized whatever the status, and the response's Result
                        // flag becomes the return value.
                        var message = client.PostAsync(endpoint, content).Result;
                        return JsonConvert.DeserializeObject<UpdateIndexResponseModel>(message.Content.ReadAsStringAsync().Result).Result;

                    }

                }
                catch (Exception ex)
                {
                    _logAccess.LogError(SubSystemID.ADMIN_UI_ELASTIC_SEARCH, LoggingContext.FromSessionContext(SessionContext),
                        ex, S._S("Failed updating Search Index. \n Error Message: {0} \n StackTrace: {1}", ex.Message?.ToString(), ex.StackTrace?.ToString()));
                    return false;
                }

            }

            try
            {
                // For local indexing, search sources are fetched for the Knowledge licensed
                // feature and the role, and age and the possible-match constant come back as out
                // values for UpdateESIndex.
                var searchController = new ElasticSearchController(SessionContext);

                int age;
                GlobalConstant usePossibleMatchConstant;
                var searchSources = searchController.GetSearchSources(SessionContext, LicensedFeatures.Knowledge, role, out age, out usePossibleMatchConstant);

                // useAsync is null only when the caller passed null and no tenant constant exists;
                // null is treated like false, so the update runs inline and its result is
                // returned.
                if (useAsync == null || !useAsync.Value)
                {
                    return UpdateESIndex(searchController, searchSources, age, usePossibleMatchConstant, SessionContext, role, recreateEsIndex);
                }

                // The background task gets a fresh SessionContext built from the captured request
                // context, while the searchController created above still holds the request's
                // SessionContext.
                var sessionContext = new SaaS.WebUI.SessionContext(httpContext);

                // The task's boolean result is never observed, and the method returns true as soon
                // as the task is queued; failures inside UpdateESIndex are only logged.
                Task.Factory.StartNew(() =>
                {
                    return UpdateESIndex(searchController, searchSources, age, usePossibleMatchConstant, sessionContext, role, recreateEsIndex);
                });

            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.ADMIN_UI_ELASTIC_SEARCH, LoggingContext.FromSessionContext(SessionContext),
                    ex, S._S("Failed updating Search Index. \n Error Message: {0} \n StackTrace: {1}", ex.Message?.ToString(), ex.StackTrace?.ToString()));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false at the first failure, whether in index creation, a batch update or any
        /// exception, and true after logging per-source counts. A null or true recreateEsIndex
        /// recreates the index from the source keys first; only false skips creation and updates
        /// the existing index.
        /// </summary>
        private bool UpdateESIndex(ElasticSearchController searchController, Dictionary<string, SearchSource> searchSources, int age, GlobalConstant usePossibleMatchConstant, ISessionContext sessionContext, string role, bool? recreateEsIndex = null)
        {
            try
            {
                var fields = searchSources.Keys.ToList();

                if (recreateEsIndex == null || recreateEsIndex.Value)
                {
                    var creationResult = SearchAPI.CreateIndex(
                        sessionContext, sessionContext.ApplicationID(), role, fields, searchSources);
                    // Status is compared with "Failed" ignoring case; any other status, including
                    // null, counts as success.
                    if (string.Compare(creationResult.Status, "Failed", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        _logAccess.LogError(SubSystemID.ADMIN_UI_ELASTIC_SEARCH,
                            LoggingContext.FromSessionContext(sessionContext),
                            "Failed to create Search Index. \n Error Message: " + creationResult.Message);
                        return false;
                    }

                }

                // This default chunk size is overridden by the tenant's
                // ElasticSearchUpdateBatchSize constant. A value that int.Parse rejects is caught
                // below and returns false. With at least one item, a size of zero or less also
                // makes Batch throw, which ends the same way.
                var updateBatchSize = 500;

                var updateBatchSizeSetting = GlobalConstants.getGlobalConstantByName(
                    "ElasticSearchUpdateBatchSize", sessionContext);
                if (updateBatchSizeSetting != null)
                {
                    updateBatchSize = int.Parse(updateBatchSizeSetting.Value);
                }

                var es_success_counter_dict = new List<string>();
                // Each source is processed on its own through a one-entry dictionary, so items and
                // counts are gathered per key, and a failure in one source stops the sources after
                // it.
                foreach (var keyValue in searchSources)
                {
                    var source = new Dictionary<string, SearchSource>() { { keyValue.Key, keyValue.Value } };

                    var esSearchItems = searchController.GetESSearchItems(source, age, usePossibleMatchConstant);
                    // Records " key = count" for the success log; for example, a source X with
                    // 1201 items adds " X = 1201".
                    es_success_counter_dict.Add(string.Format(" {0} = {1}", keyValue.Key, esSearchItems.Count));

                    // ToList forces the lazy Batch iterator here, inside the try, so anything it
                    // throws is caught; 1201 items with size 500 give batches of 500, 500 and 201.
                    var batches = Batch(esSearchItems, updateBatchSize).ToList();

                    foreach (var batch in batches)
                    {
                        var updateResult = SearchAPI.UpdateIndex(
                            batch, sessionContext.ApplicationID(), role);
                        if (String.Compare(updateResult.Status, "Failed", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            _logAccess.LogError(SubSystemID.ADMIN_UI_ELASTIC_SEARCH,
                                LoggingContext.FromSessionContext(sessionContext),
                                "Failed updating Search Index. \n Error Message: " + updateResult.Message);
                            return false;
                        }
                    }
                }

                // The entries are joined with ";" and a newline, which puts one key = count line
                // per source after the heading.
                var success_message = $@"Search Index successfully updated.{Environment.NewLine} " + String.Join(";" + Environment.NewLine, es_success_counter_dict);

                _logAccess.LogInfo(SubSystemID.ADMIN_UI_ELASTIC_SEARCH, LoggingContext.FromSessionContext(sessionContext), @success_message);
            }
            catch (Exception ex)
            {
                _logAccess.LogError(SubSystemID.ADMIN_UI_ELASTIC_SEARCH, LoggingContext.FromSessionContext(sessionContext), ex,
                    S._S("Failed updating Search Index. \n Error Message: {0} \n StackTrace: {1}", ex.Message?.ToString(), ex.StackTrace?.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the sequence lazily into lists of size items, with the last list holding the
        /// remainder; an empty source yields nothing. The local count hides the static field of the
        /// same name.
        /// </summary>
        private static IEnumerable<List<ElasticSearchSearchItem>> Batch(IEnumerable<ElasticSearchSearchItem> source, int size)
        {
            ElasticSearchSearchItem[] bucket = null;
            var count = 0;

            foreach (var item in source)
            {
                if (bucket == null)
                    bucket = new ElasticSearchSearchItem[size];

                // Post-increment stores the item and then advances, so the bucket is full when
                // count reaches size.
                bucket[count++] = item;
                if (count != size)
                    continue;

                // ToList copies the full array, so the bucket can be dropped and a new array
                // started for the next batch.
                yield return bucket.ToList();

                bucket = null;
                count = 0;
            }

            // Take(count) trims the unused tail of the last array, which would otherwise hold null
            // slots; for example, 201 items left in a 500-slot array give a 201-item list.
            if (bucket != null && count > 0)
                yield return bucket.Take(count).ToList();
        }

        /// <summary>
        /// Returns "1" when the search index button is enabled for the tenant and search is enabled, otherwise "0"
        /// </summary>
        [WebMethod]
        public string IsElasticSearchEnabled()
        {
            SessionAssert(StatusCode.NoAccess);
            AdminRightsAssert();
            // Looks up the active tenant in the central config service by application ID; the
            // tenant flag is checked before search itself.
            var tenantInstance = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().GetActiveTenantById(SessionContext.ApplicationID());

            if (tenantInstance.EnhancedSearchIndexButton)
            {
                // Returns the strings "1" and "0", not a boolean; "1" comes back only when the
                // tenant's EnhancedSearchIndexButton is set and search is enabled for the tenant.
                return !SearchAPI.IsEnabled(SessionContext.ApplicationID()) ? "0" : "1";
            }

            return "0";
        }

        [WebMethod]
        public List<ElasticSearchRecentItem> EnhancedSearchRecentSearchResults()
        {
            // Only the session is checked here, with no admin-rights check, and the results are
            // scoped to the tenant and the current role.
            SessionAssert();

            if (SearchAPI.IsEnabled(SessionContext.ApplicationID()))
            {
                var result =
                    SearchAPI.GetRecentResults(SessionContext, SessionContext.ApplicationID(), SessionContext.CurrentRole());
                return result;
            }

            // When search is disabled, a plain Exception is raised rather than an empty list
            // returned.
            throw new Exception("EnhancedSearch is disabled");
        }

        [WebMethod]
        public void EnhancedSearchUpdateRecentResults(string query)
        {
            SessionAssert();

            // Stores the query in the recent results for this tenant and the current role, with
            // the same session-only check and the same exception when search is disabled.
            if (SearchAPI.IsEnabled(SessionContext.ApplicationID()))
            {
                SearchAPI.UpdateRecentResults(query, SessionContext, SessionContext.ApplicationID(),
                 SessionContext.CurrentRole());
                return;
            }

            throw new Exception("EnhancedSearch is disabled");
        }
        /// <summary>
        /// Returns list of validation with color associated with a "validationFieldRef" field and depending on the "tableRef" filter type
        /// </summary>
        /// <param name="tableRef">Truned filter type</param>
        /// <param name="validationFieldRef">validation field</param>
        /// <returns></returns>
        [WebMethod(Description = "Get validation field values with a color")]
        public IEnumerable<string[]> GetValidationListValueWithColors(string tableRef, string validationFieldRef)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetValidationListValueWithColors");

            var returnValue = AppDesignCtrl.GetValidationListValueWithColors(SessionContext, tableRef, validationFieldRef);

            timer.EndTimingAndWriteLog();

            return returnValue;
        }

        /// <summary>
        /// Gets a list of business object that have a layout
        /// </summary>
        /// <param name="query">Filter for the object </param>
        /// <returns>
        /// List of business objects
        /// </returns>
        [WebMethod(Description = "Return list of business objects that have layout", EnableSession = false)]
        public IEnumerable<string[]> GetBusinessObjectsWithLayouts(string query)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            var timer = new LogHelperBlockTimer(SessionContext, "AppDesign:GetBusinessObjectsWithLayouts");

            var returnValue = AppDesignCtrl.GetBusinessObjectsWithLayouts(SessionContext, query);

            timer.EndTimingAndWriteLog();


            return returnValue;
        }


        /// *****************************************************
        /// <summary>
        /// Returns list of Fields name and type for a given object id
        /// </summary>
        /// *****************************************************
        [WebMethod(Description = "Return possible field's for object, filtered by field name begining")]
        public List<Array> GetAllowedFieldsList(string objectId, string fieldName, string objectType)
        {
            SessionAssert(StatusCode.NoAccess);

            AdminRightsAssert();

            // Only an exact empty string returns an empty list early; a null objectId goes on to
            // the parse and the lookup.
            if (objectId == string.Empty)
                return new List<Array>(0);

            // Enum.Parse ignores case and also accepts numeric text as the underlying value; it
            // throws ArgumentException for any other name that is not a ValidationListSource
            // member, and ArgumentNullException for null.
            var listType = (ValidationListSource)Enum.Parse(typeof(ValidationListSource), objectType, true);
            var fieldsList = new List<Array>();
            // Only the two listed sources fill the list; any other ValidationListSource value
            // leaves it empty, so an empty list is returned.
            switch (listType)
            {
                case ValidationListSource.StaticValidationDefinition:
                    {
                        // For a static definition, the general SearchController lookup receives
                        // the validation-list field resolver as a delegate; the provider branch
                        // turns this around and calls the validation-list controller with
                        // SearchController's field-type function.
                        fieldsList = SearchController.GetFieldsList(objectId, fieldName, SCValidationListController.GetFieldsFromValidationListByFullName, SessionContext);
                    }
                    break;
                case ValidationListSource.ValidationProvider:
                    {
                        fieldsList = SCValidationListController.GetFieldsListByValidationProvider(objectId, fieldName, SessionContext, SearchController.GetSearchFieldType);
                    }
                    break;
            }

            // Each row is tested on its element at index 2 against six type names: string, list,
            // boolean, number, float and currency; rows that fail every test are dropped.
            return fieldsList.Where(r => (r.GetValue(2) == "string") || (r.GetValue(2) == "list") || (r.GetValue(2) == "boolean") || (r.GetValue(2) == "number") || (r.GetValue(2) == "float") || (r.GetValue(2) == "currency")).ToList();
        }
    }
}

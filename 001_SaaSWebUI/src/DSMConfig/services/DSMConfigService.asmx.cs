/*
 * Exposes script-callable web methods that let a browser page inspect and drive the DSM
 * integration: probing the integration endpoint, creating sync request records, listing CI
 * computers with filters and paging, and assembling activity timelines for a request or a
 * computer. The timeline methods send rows from several tables through BuildQuery and
 * DoQueryToActionResult, where ProcessRecord picks a per-table mapping into the shared
 * ActionResult shape, so the client gets one uniform list. Query fields are qualified with an
 * alias through GetQFN. Request creation goes through NewBusinessObject, which starts from default
 * values before saving. The only instance state is the converted HTTP context used to build each
 * SessionContext and a lazily filled cache of DSM CI type names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.Services;
using System.Web.Script.Serialization;
using SaaS.WebUI.Services;
using DataLayer;
using System.Net;
using System.Net.Security;
using ServiceManager.Service.Common;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.DSMConfig.services
{
    [WebService(Namespace = "SaaS.WebUI.DSMConfig.services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public partial class DSMConfigService : AppWebService
    {
        /// <summary>
        /// Core HttpContext converted from the classic System.Web context; methods build a fresh
        /// SessionContext, connection or Save object from it on each call.
        /// </summary>
        private HttpContext httpContextCore;
        /// <summary>
        /// Backing cache for DSMCITypes; it stays null until first read and is refilled whenever it
        /// is null or empty.
        /// </summary>
        private string[] _DsmCiTypes;
        /// <summary>
        /// Both constructors convert System.Web.HttpContext.Current, so the service needs a live
        /// classic request context when it is constructed.
        /// </summary>
        public DSMConfigService() : base() { this.httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current); }
        /// <summary>
        /// The httpContext argument goes only to the base constructor; the local field is still
        /// taken from System.Web.HttpContext.Current.
        /// </summary>
        public DSMConfigService(HttpContext httpContext) : base(httpContext)
        {
            this.httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
        }

        /// <summary>
        /// CI type names relevant to DSM, read from the DSM CI type definition table with the "CI#"
        /// prefix removed, e.g. "CI#Computer" becomes "Computer". QueryCIComputer uses them as the
        /// type filter when the caller selects no types.
        /// </summary>
        private string[] DSMCITypes
        {
            get
            {
                // An empty result is not kept as a cached answer, so a table with no rows is
                // queried again on every read.
                if (_DsmCiTypes == null || _DsmCiTypes.Length == 0)
                {
                    // No where clause is added, so the DSMCITypes value of every row is read;
                    // Replace removes every "CI#" occurrence in the value, not only a leading one.
                    var types = this.DoQuery(TableDefine.T_DSMCITypes,
                        new string[] { DSMConst.RecId, DSMConst.DSMCITypesField },
                        query => { },
                        r => r.tf[GetQFN(DSMConst.DSMCITypesField)].FetchString(),
                        0, 1000, null, null, null, "").data
                        .Select(r => r.ToString().Replace(TableDefine.CI, ""));
                    _DsmCiTypes = types.ToArray();
                }
                return _DsmCiTypes;
            }
        }

        #region WebMethods
        /// <summary>
        /// Probes each configured DSM integration URL with a plain request and reports the outcome
        /// as a single ActionResult. Status and Event describe the last URL tried, and the loop
        /// stops at the first 200 OK. For URLs A and B, where A fails and B answers 200, Event is
        /// "Verify B" and Status is Completed.
        /// </summary>
        [WebMethod]
        public Object CheckDSMIntegrationWebService()
        {
            this.SessionAssert(500);
            ActionResult actionResult = new ActionResult();
            actionResult.Action = "Integration Service connectivity";

            List<string> lstUrls = GetDSMServiceUrl();
            // An empty list means neither the SCW state table nor the config API yielded a URL.
            if (lstUrls.Count == 0)
            {
                actionResult.Status = "Failed";
                actionResult.Message = "Can not find url from SCWStates table, also can not got it from GetDSMIntegrationConfig API.";
            }
            else
            {
                foreach (var url in lstUrls)
                {
                    actionResult.Event = "Verify " + url;
                    try
                    {
                        // ServicePointManager is process-wide, so this callback governs every
                        // later HTTPS request in the application domain, not just this probe; it
                        // accepts only certificates with no policy errors.
                        ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                        // GetResponse raises WebException for error statuses such as 404 or 500,
                        // so those end in the catch branch; the else branch only sees non-error
                        // codes other than 200.
                        HttpWebResponse httpres = (HttpWebResponse)((HttpWebRequest)WebRequest.Create(url)).GetResponse();
                        if (httpres.StatusCode == HttpStatusCode.OK)
                        {
                            httpres.Close();
                            actionResult.Status = "Completed";
                            break;
                        }
                        else
                        {
                            actionResult.Status = "Failed";
                            actionResult.Message = httpres.StatusDescription + " " + httpres.StatusCode.ToString();
                            httpres.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        actionResult.Status = "Failed";
                        actionResult.Message = ex.Message;
                    }
                }
            }
            // The timestamp is the server's local time, set once after all URLs were tried.
            actionResult.Date = DateTime.Now;
            return actionResult;
        }
        /// <summary>
        /// Creates one DSM sync request record of the given type. The type must appear in the
        /// request table's SyncRequestType validation list: column 0 of each list row is compared
        /// with requestType, and column 2 supplies the value stored in SyncRequestType_Valid. An
        /// unknown type throws instead of returning a Failed result.
        /// </summary>
        [WebMethod]
        public object CreatDSMRequest(string requestType)
        {
            this.SessionAssert(500);
            var sessionContext = new SessionContext(httpContextCore);
            DataLayer.ValidationListClientDataContainer validationListContainer = DataLayer.ValidationListDataController.GetValidationListDataWithoutCondition(TableDefine.DsmRequest, DSMConst.SyncRequestTypeField, "%", string.Empty, sessionContext);

            string fieldValue = null;
            if (validationListContainer != null)
            {
                // There is no break, so if several rows share the type name, column 2 of the last
                // matching row wins.
                foreach (object[] row in validationListContainer.Data)
                {
                    if (row[0].ToString() == requestType)
                    {
                        fieldValue = row[2].ToString();
                    }
                }
            }
            if (String.IsNullOrEmpty(fieldValue))
            {
                throw new Exception("Can not find DSM Request type " + requestType);
            }
            // Only these two values are supplied; NewBusinessObject takes every other field from
            // the table's default values.
            Dictionary<string, object> dicValues = new Dictionary<string, object>();
            dicValues.Add(DSMConst.SyncRequestTypeField, requestType);
            dicValues.Add(DSMConst.SyncRequestType_Valid, fieldValue);
            DataLayer.SaveAndActionResponse rsCreateRequest = this.NewBusinessObject(TableDefine.DsmRequest, dicValues);
            var action = new ActionResult();
            action.Date = DateTime.Now;
            // Status is preset to Completed and then overwritten by the save outcome below.
            action.Status = ActionStatus.Completed;
            action.Action = "Create " + requestType;
            action.Event = "Lauch DSM Request";

            // Success needs a non-null response, the saved flag set and no reported errors; if any
            // of these is missing, the request counts as failed.
            if (rsCreateRequest != null && rsCreateRequest.saved && (rsCreateRequest.errors == null || !rsCreateRequest.errors.HasErrors()))
            {
                action.Status = ActionStatus.Completed;
                if (rsCreateRequest.newObjectIds != null && rsCreateRequest.newObjectIds.Count > 0)
                {
                    // Only the first new id is returned, since exactly one object was inserted.
                    action.recid = rsCreateRequest.newObjectIds.First().Value;
                }
            }
            else
            {
                action.Status = ActionStatus.Failed;
                if (rsCreateRequest != null && rsCreateRequest.errors != null && rsCreateRequest.errors.HasErrors() && (rsCreateRequest.errors.errorMessages != null))
                {
                    foreach (string errmsg in rsCreateRequest.errors.errorMessages)
                    {
                        // Messages are joined with trailing semicolons, e.g. errors "A" and "B"
                        // give "A;B;"; appending to the initially null Message works because
                        // string concatenation treats null as empty.
                        action.Message += errmsg + ";";
                    }
                }
            }
            return action;
        }

        /// <summary>
        /// Builds the activity timeline for a sync request. It adds either the request's
        /// provisioning tasks or the request record itself, then workflow history, DSM integration
        /// operations, and service log entries since startTime, in that order. The result is a flat
        /// ActionResult list and is not sorted here.
        /// </summary>
        [WebMethod]
        public object QuerySyncDetail(string requestRecid, DateTime startTime, bool isTaskProvision)
        {
            string parentRequestRecid = requestRecid;
            var listActions = new List<ActionResult>();
            // This connection is shared by the history, integration and log lookups; the
            // request-record branch opens its own through the shorter DoQueryToActionResult
            // overload.
            using (var cnn = new DataLayer.Connection(new SessionContext(httpContextCore)))
            {
                if (isTaskProvision)
                {
                    // Provisioning tasks are matched on ProvisionRequestID equal to requestRecid.
                    List<ActionResult> lstTask = GetTaskIntoActionResult(parentRequestRecid);
                    if (lstTask != null && lstTask.Count > 0)
                    {
                        listActions.AddRange(lstTask);
                    }
                }
                else
                {
                    // processRecord is null, so ProcessRecord maps each row through its case for
                    // the bare sync request table name.
                    DoQueryToActionResult(TableDefine.T_DsmRequest,
                            new string[] { DSMConst.DSMStatusField, DSMConst.DSMStatus_ValidField, DSMConst.LastModDateTime, DSMConst.SyncRequestTypeField, DSMConst.RecId, DSMConst.ExceptionMessageField },
                            q => q.AddWhere(GetQFN(DSMConst.RecId) + "=" + DataLayer.ClientDataController.GetSQLStringEncode(requestRecid)),
                            null,
                            ref listActions);
                }
                // The order of these three calls fixes the order of the sections in the returned
                // list.
                this.AddWfHistory(requestRecid, cnn, ref listActions);
                AddOpsDsmIntegration(parentRequestRecid, null, cnn, ref listActions);
                this.AddLogs(startTime, cnn, ref listActions);
            }
            return listActions;
        }

        /// <summary>
        /// Returns the validation list for one field wrapped in a list, so the client receives an
        /// array. Returns null when the table has no metadata or no validated fields, and an empty
        /// list when the validation data itself comes back null.
        /// </summary>
        [WebMethod]
        public List<object> GetValidationData(string tableRef, string fieldRef)
        {
            List<object> lstValidation = new List<object>();
            var sessionContext = new SessionContext(httpContextCore);
            MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, sessionContext);
            if (null == tableMetaData || tableMetaData.ValidatedFields == null)
            {
                return null;
            }

            DataLayer.ValidationListClientDataContainer validationListContainer = DataLayer.ValidationListDataController.GetValidationListDataWithoutCondition(tableRef, fieldRef, "%", string.Empty, sessionContext);
            if (validationListContainer != null)
            {
                lstValidation.Add(validationListContainer);
            }
            return lstValidation;
        }

        /// <summary>
        /// Pages through CI computers of DSM-relevant types and joins the platform and
        /// organizational unit names. page is 1-based, so page 3 with limit 20 gives offset 40.
        /// condition is read as the dictionary that JSON deserialization produces from an object;
        /// each recognized key narrows the query, and unknown keys are ignored.
        /// </summary>
        [WebMethod]
        public QueryResult QueryCIComputer(object condition, int page, int limit, string sort)
        {
            var sessionContext = new SessionContext(httpContextCore);
            var offset = limit * (page - 1);
            string[] ciAllTypes = this.DSMCITypes;
            string[] selectedTypes = null;
            string ciName = null;
            List<string> selectedUnit = new List<string>();
            List<string> selectedOwners = new List<string>();
            List<string> keys = new List<string>();
            bool? isDSMManageable = null;
            string macAddress = null;

            if (condition != null)
            {
                var dic = condition as Dictionary<string, object>;
                foreach (var key in dic.Keys)
                {
                    switch (key)
                    {
                        case DSMConst.Condition_CITypes:
                            // A null value skips the key, and the later defaults apply: all DSM CI
                            // types, or no filter for the other keys.
                            if (dic[key] == null)
                            {
                                continue;
                            }
                            object[] types = dic[key] as object[] ?? (dic[key] as System.Collections.ArrayList)?.ToArray(); // Mono's JSON reads an array as ArrayList
                            selectedTypes = new string[types.Length];
                            for (int i = 0; i < types.Length; i++)
                            {
                                var type = types[i].ToString();
                                // Types may arrive with the "CI#" prefix; Substring(3) drops those
                                // three characters, so "CI#Computer" and "Computer" both become
                                // "Computer".
                                if (type.StartsWith(TableDefine.CI))
                                {
                                    type = type.Substring(3);
                                }
                                selectedTypes[i] = type;
                            }
                            break;
                        case DSMConst.Condition_Owners:
                            if (dic[key] == null)
                            {
                                continue;
                            }
                            object[] owners = dic[key] as object[] ?? (dic[key] as System.Collections.ArrayList)?.ToArray();
                            for (int i = 0; i < owners.Length; i++)
                            {
                                var c = owners[i];
                                // Entries that are not strings become null through the as cast.
                                selectedOwners.Add(c as string);
                            }
                            break;
                        case DSMConst.Condition_Units:
                            if (dic[key] == null)
                            {
                                continue;
                            }
                            object[] units = dic[key] as object[] ?? (dic[key] as System.Collections.ArrayList)?.ToArray();
                            for (int i = 0; i < units.Length; i++)
                            {
                                var c = units[i];
                                selectedUnit.Add(c as string);
                            }
                            break;
                        case DSMConst.Condition_MacAddress:
                            // A null or blank MAC means no filter; separators are stripped later
                            // by FormatMacAddress.
                            macAddress = dic[key] as string;
                            break;
                        case DSMConst.Condition_IscomboManageable:
                            if (dic[key] == null)
                            {
                                continue;
                            }
                            // The value must be a boxed bool; any other type throws
                            // InvalidCastException here.
                            isDSMManageable = (bool)dic[key];
                            break;
                        // The name filter uses the plain field name "Name" as its key rather than
                        // a Condition_ constant.
                        case DSMConst.NameField:
                            ciName = dic[key] as string;
                            break;
                        case DSMConst.Condition_Keys:
                            if (dic[key] == null)
                            {
                                continue;
                            }
                            object[] recIds = dic[key] as object[] ?? (dic[key] as System.Collections.ArrayList)?.ToArray();
                            for (int i = 0; i < recIds.Length; i++)
                            {
                                var c = recIds[i];
                                keys.Add(c as string);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            using (var cnn = new DataLayer.Connection(sessionContext))
            {
                // The CI table name also serves as the main alias, so the CI columns come back
                // qualified as "CI.<field>".
                string strCI = TableDefine.T_CI;
                string strPlatfomTable = TableDefine.T_DsmPlatform;
                string strOrganizationalUnit = TableDefine.T_OrganizationalUnit;

                // BuildQuery qualifies fields without a dot with the CI alias; the last two are
                // already qualified with the joined tables' names and are kept as they are.
                string[] fields = new string[] { DSMConst.RecId, DSMConst.CIType, DSMConst.NameField, DSMConst.CIOwner, DSMConst.OrgUnitLink_RecIDField, DSMConst.CIMacAddressField, DSMConst.DSMPlatformLink_RecIDField, DSMConst.DiscoveryMethodField, DSMConst.IsDSMManageableField, DSMConst.DSMIdField, DSMConst.CIFQDNField, DSMConst.CIBiosField,
                        GetQFN(strPlatfomTable, DSMConst.NameField),GetQFN(strOrganizationalUnit, DSMConst.NameField) };
                DataLayer.PagingQuery pagingQuery = new DataLayer.PagingQuery(BuildQuery(strCI, fields, q =>
                {
                    // Left joins keep CIs that have no platform or no organizational unit; their
                    // joined Name columns are then empty.
                    q.AddJoin(strCI, new DataLayer.QuerySyntax.Table(strPlatfomTable, strPlatfomTable), MetaDataDefinition.QueryJoinKind.Left, r => r.tf[GetQFN(strCI, DSMConst.DSMPlatformLink_RecIDField)] == r.tf[GetQFN(strPlatfomTable, DSMConst.RecId)]);
                    q.AddJoin(strCI, new DataLayer.QuerySyntax.Table(strOrganizationalUnit, strOrganizationalUnit), MetaDataDefinition.QueryJoinKind.Left, r => r.tf[GetQFN(strCI, DSMConst.OrgUnitLink_RecIDField)] == r.tf[GetQFN(strOrganizationalUnit, DSMConst.RecId)]);
                    if (selectedTypes != null)
                    {
                        // Each value becomes a query parameter through CreateQueryParameter
                        // instead of being written into the SQL text.
                        q.AddWhere(GetQFN(strCI, DSMConst.CIType) + " in (" + String.Join(",", selectedTypes.Select(t => DataLayer.Command.CreateQueryParameter(t))) + ")");
                    }
                    else
                    {
                        // With no type filter, the query is still limited to the cached DSM CI
                        // types, so CIs of other types are never returned.
                        q.AddWhere(GetQFN(strCI, DSMConst.CIType) + " in (" + String.Join(",", ciAllTypes.Select(t => DataLayer.Command.CreateQueryParameter(t))) + ")");
                    }
                    // Empty unit or owner lists add no filter at all.
                    if (selectedUnit != null && selectedUnit.Count > 0)
                    {
                        q.AddWhere(GetQFN(strCI, DSMConst.OrgUnitLink_RecIDField) + " in (" + String.Join(",", selectedUnit.Select(u => DataLayer.Command.CreateQueryParameter(u))) + ")");
                    }
                    if (selectedOwners != null && selectedOwners.Count > 0)
                    {
                        q.AddWhere(GetQFN(strCI, DSMConst.CIOwner) + " in (" + String.Join(",", selectedOwners.Select(o => DataLayer.Command.CreateQueryParameter(o))) + ")");
                    }
                    if (!String.IsNullOrWhiteSpace(macAddress))
                    {
                        // The MAC filter is a LIKE on the CI's MAC field after trimming and
                        // stripping separators, e.g. " 00:1A:2B " becomes "001A2B".
                        string formattedMac = macAddress.Trim();
                        formattedMac = FormatMacAddress(formattedMac);
                        q.AddLike(GetQFN(strCI, DSMConst.CIMacAddressField), formattedMac);
                    }
                    if (!String.IsNullOrWhiteSpace(ciName))
                    {
                        q.AddLike(GetQFN(strCI, DSMConst.NameField), ciName.Trim());
                    }
                    if (isDSMManageable != null)
                    {
                        // The manageable flag is compared as the encoded string "1" or "0".
                        q.AddWhere(GetQFN(strCI, DSMConst.IsDSMManageableField) + "=" + DataLayer.ClientDataController.GetSQLStringEncode(isDSMManageable.Value ? "1" : "0"));
                    }
                    // The keys filter restricts results to exact RecIds; PreHandleCIdata relies on
                    // it to fetch specific CIs.
                    if (keys != null && keys.Count > 0)
                    {
                        q.AddWhere(GetQFN(strCI, DSMConst.RecId) + " in (" + String.Join(",", keys.Select(k => DataLayer.Command.CreateQueryParameter(k))) + ")");
                    }
                    if (!String.IsNullOrWhiteSpace(sort))
                    {
                        // sort is a JSON array of objects with property and direction; each entry
                        // adds an order-by in array order.
                        var sortFields = new JavaScriptSerializer().Deserialize<List<SortParams>>(sort);
                        if (sortFields != null)
                        {
                            sortFields.ForEach(sortField =>
                            {
                                MetaDataDefinition.OrderByDirection direction = default(MetaDataDefinition.OrderByDirection);
                                // If direction does not parse, the enum's default value is used.
                                Enum.TryParse(sortField.direction, out direction);
                                string queryFN = GetQFN(strCI, sortField.property);
                                // Platform and OrgUnit are output keys for the joined names, so
                                // sorting by them is redirected to the joined tables' Name
                                // columns.
                                if (sortField.property == DSMConst.Platform)
                                {
                                    queryFN = GetQFN(strPlatfomTable, DSMConst.NameField);
                                }
                                else if (sortField.property == DSMConst.OrgUnit)
                                {
                                    queryFN = GetQFN(strOrganizationalUnit, DSMConst.NameField);
                                }
                                q.AddOrderBy(r => r.tf[queryFN], direction);
                            });
                        }
                    }

                }, cnn, strCI), offset, limit);
                var result = new QueryResult();
                result.total = pagingQuery.TotalRows;
                result.success = true;
                result.data = new List<object>();
                foreach (Record record in pagingQuery)
                {
                    var row = new Dictionary<string, object>();
                    for (var i = 0; i < record.GetFieldCount(); i++)
                    {
                        //'CI.RecId' -> RecId, the platform's and org unit's Name -> Platform, OrgUnit
                        var queryFieldNameArray = record.GetQueryFieldName(i).Split('.');
                        // The table part of the qualified name picks the key, e.g. "CI.Name" gives
                        // "Name", "frs_def_dsm_platform.Name" gives "Platform" and
                        // "OrganizationalUnit.Name" gives "OrgUnit".
                        var key = queryFieldNameArray[0] == strPlatfomTable ? DSMConst.Platform : queryFieldNameArray[0] == strOrganizationalUnit ? DSMConst.OrgUnit : queryFieldNameArray[1];
                        // If a key repeats, the first column with that key wins.
                        if (!row.ContainsKey(key))
                        {
                            row.Add(key, record.tf[i].GetValue());
                        }
                    }
                    if (row != null)
                    {
                        result.data.Add(row);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Timeline for one CI computer. It lists DSM integration operations whose RecId matches,
        /// integration log entries whose parent link is the CI, and, when startTime is given,
        /// service logs from then on. startTime is typed object so the client can omit it;
        /// Convert.ToDateTime accepts a date or a parseable string.
        /// </summary>
        [WebMethod]
        public object QueryComputerSyncDetail(string requestRecid, object startTime)
        {
            // requestRecid here holds a CI RecId, not a sync request id.
            string ciRecid = requestRecid;
            var listActions = new List<ActionResult>();
            using (var cnn = new DataLayer.Connection(new SessionContext(httpContextCore)))
            {
                // A null parent id makes AddOpsDsmIntegration filter by RecId only.
                AddOpsDsmIntegration(null, ciRecid, cnn, ref listActions);
                List<ActionResult> lstFrsIpLog = GetFrsOpIntegrstionLog(ciRecid);
                if (lstFrsIpLog.Count > 0)
                {
                    listActions.AddRange(lstFrsIpLog);
                }

                if (startTime != null)
                {
                    DateTime dtStart = Convert.ToDateTime(startTime);
                    AddLogs(dtStart, cnn, ref listActions);
                }
            }
            return listActions;
        }

        #endregion WebMethods

        #region Helper Methods
        /// <summary>
        /// Returns defaultValue for a missing or null key, otherwise the value's ToString().
        /// </summary>
        private string GetDicValueOrDefault(Dictionary<string, object> dic, string key, string defaultValue = null)
        {
            if (!dic.ContainsKey(key) || dic[key] == null)
            {
                return defaultValue;
            }
            else
            {
                return dic[key].ToString();
            }
        }

        /// <summary>
        /// Certificate callback installed by CheckDSMIntegrationWebService; returns true only when
        /// the platform's own validation reported no policy errors.
        /// </summary>
        private static bool ValidateServerCertificate(
             object sender,
             System.Security.Cryptography.X509Certificates.X509Certificate certificate,
             System.Security.Cryptography.X509Certificates.X509Chain chain,
             SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Asks ObjectSave for a data model holding default values for a new object of tableRef
        /// under objectId; info is passed on only when it names a master object.
        /// </summary>
        private object GetNewObject(string tableRef, string objectId, List<string> fields, DataLayer.DependentInfo info)
        {
            var sessionContext = new SessionContext(httpContextCore);
            var newObjects = DataLayer.ObjectSave.GetDefaultValues(sessionContext, tableRef, objectId, fields, info != null && !string.IsNullOrEmpty(info.MasterObjectId) ? info : null);
            return newObjects;
        }

        /// <summary>
        /// Appends workflow history rows selected through a subquery on workflow instances whose
        /// ReferenceLink_RecID is the request; ProcessRecord's workflow history case maps them.
        /// </summary>
        private void AddWfHistory(string requestRecid, DataLayer.IConnection cnn, ref List<ActionResult> listResult)
        {
            //History
            string tableRef = "Frs_data_workflow_history";
            string[] fields = new string[] { "LastModDateTime", "RecId", DSMConst.IsExecutingField, DSMConst.IsExecutingField,
                DSMConst.BlockNameField, DSMConst.BlockTitleField, DSMConst.BlockExceptionField, GetQFN("Frs_data_workflow_instance", "RecId") };
            this.DoQueryToActionResult(tableRef, fields, q => q.AddWhere("RecId in (select RecId from Frs_data_workflow_instance where ReferenceLink_RecID=" + DataLayer.Command.CreateQueryParameter(requestRecid) + ")"),
                null, cnn, ref listResult);
        }

        /// <summary>
        /// Appends log entries of the services in LogServiceNames whose LogTime lies between
        /// startTime and the database's current time; sysdate is evaluated by the database, not on
        /// the web server.
        /// </summary>
        private void AddLogs(DateTime startTime, DataLayer.IConnection cnn, ref List<ActionResult> listResult)
        {
            //Logs
            string tableRef = TableDefine.T_Logs;
            var fields = new string[] { DSMConst.ServiceNameField, DSMConst.MessageField,
                            DSMConst.LogTimeField, DSMConst.LogEntryIdField, DSMConst.SubSystemIdField, DSMConst.ExceptionField, DSMConst.LogSeverityField };

            this.DoQueryToActionResult(tableRef, fields,
                 q => q.AddWhere(GetQFN(DSMConst.LogTimeField) + ">=" + DataLayer.Command.CreateQueryParameter(startTime) + " and LogTime<=sysdate and "
                 + GetQFN(DSMConst.ServiceNameField) + " in ( '" + String.Join("','", DSMConst.LogServiceNames) + "' )"),
                 null, cnn, ref listResult);
        }

        /// <summary>
        /// Appends DSM integration operation rows selected by parent request, by the row's own
        /// RecId, or by either of them joined with "or". Callers in this file pass exactly one of
        /// the two ids. Every stored field from the table metadata is selected, so ProcessRecord
        /// finds the columns it reads.
        /// </summary>
        private void AddOpsDsmIntegration(string parentRequestRecid, string recId, DataLayer.IConnection cnn, ref List<ActionResult> listResult)
        {
            var strDsmClassMeta = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("FRS_ops_dsm_integration#", new SessionContext(httpContextCore));
            // Fields not marked Stored are left out of the select list.
            var fields = strDsmClassMeta.Fields.Where((score) => { return score.Value.Stored; }).Select((score) => { return score.Value.FieldName; }).ToArray();
            this.DoQueryToActionResult(TableDefine.T_FRS_ops_dsm_integration, fields,
                 q =>
                 {
                     string where = "";
                     if (!String.IsNullOrWhiteSpace(parentRequestRecid))
                     {
                         where += GetQFN("ParentRecId") + "=" + DataLayer.Command.CreateQueryParameter(parentRequestRecid) + " ";
                     }
                     if (!String.IsNullOrWhiteSpace(recId))
                     {
                         if (!String.IsNullOrWhiteSpace(where))
                         {
                             where += "or ";
                         }
                         where += GetQFN(DSMConst.RecId) + "=" + DataLayer.Command.CreateQueryParameter(recId) + " ";
                     }
                     q.AddWhere(where);
                 }, null, cnn, ref listResult);
        }

        /// <summary>
        /// Collects DSM integration URLs: every SCW state with key DSMIntegrationUrl, or, when
        /// there is none, the Url from the config API's DSM integration settings. A failing config
        /// API call is swallowed and yields an empty list, which CheckDSMIntegrationWebService
        /// reports as Failed.
        /// </summary>
        private List<string> GetDSMServiceUrl()
        {
            List<string> lstUrl = new List<string>();
            var configService = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
            var scStates = configService.GetSCWStates().Where(a => a.Key == "DSMIntegrationUrl");
            if (scStates != null && scStates.Count() > 0)
            {
                foreach (var item in scStates)
                {
                    lstUrl.Add(item.Value);
                }
            }
            else
            {
                try
                {
                    var apiDsmConfig = configService.GetDSMIntegrationConfig();
                    if (apiDsmConfig != null && !String.IsNullOrEmpty(apiDsmConfig.Url))
                    {
                        lstUrl.Add(apiDsmConfig.Url);
                    }
                }
                catch
                {

                }
            }
            return lstUrl;
        }

        /// <summary>
        /// Reads integration log entries whose ParentLink_RecID is the given id and maps them
        /// through ProcessRecord's integration log case, which is keyed on the same "#"-suffixed
        /// table name used here.
        /// </summary>
        private List<ActionResult> GetFrsOpIntegrstionLog(string requestId)
        {
            var listStatus = new List<ActionResult>();
            QueryResult result = this.DoQuery("Frs_data_integration_log#",
                new string[]{DSMConst.Logtype,DSMConst.SourceID,DSMConst.MessageField,DSMConst.EndTimeField,DSMConst.ParentLink_RecID,DSMConst.ParentLink_Category},
                q => q.AddWhere(GetQFN(DSMConst.ParentLink_RecID) + "=" + DataLayer.Command.CreateQueryParameter(requestId)),
                    r => this.ProcessRecord(r, "Frs_data_integration_log#"),
                    0, 10000, null, null, null, "");
            // A missing or unsuccessful result yields an empty list rather than null, so callers
            // can read Count directly.
            if (result != null && result.success && result.data != null && result.data.Count > 0)
            {
                foreach (var item in result.data)
                {
                    // The projection returns ActionResult objects or null, so the cast holds for
                    // every data item.
                    listStatus.Add((ActionResult)(item));
                }
            }
            return listStatus;
        }

        /// <summary>
        /// Lists provisioning tasks for a request and maps them inline rather than through
        /// ProcessRecord. A missing LastModDateTime falls back to the current time, and Event shows
        /// ProvisionRequestID formatted as a decimal.
        /// </summary>
        private List<ActionResult> GetTaskIntoActionResult(string requestId)
        {
            var listStatus = new List<ActionResult>();
            QueryResult result = this.DoQuery("Task#ComputerProvisioning",
                new string[]{DSMConst.RecId,DSMConst.StatusField,DSMConst.TaskType,DSMConst.DSMStatusField,DSMConst.RequestTypeField,DSMConst.ProvisionRequestID,
                    DSMConst.LastModDateTime,DSMConst.Subject},
                q => q.AddWhere(GetQFN("Task#ComputerProvisioning", "ProvisionRequestID") + "="
                    + DataLayer.Command.CreateQueryParameter(requestId)),
                r => new ActionResult()
                {
                    recid = r.of[TableDefine.Task_ComputerProvisioning, DSMConst.RecId].FetchString(),
                    Action = r.of[TableDefine.Task_ComputerProvisioning, DSMConst.Subject].FetchString(),
                    Event = "ProvisionRequestID:" + r.of[TableDefine.Task_ComputerProvisioning, DSMConst.ProvisionRequestID].FetchDecimal().ToString(),
                    Date = r.of[TableDefine.Task_ComputerProvisioning, DSMConst.LastModDateTime].FetchDateTime() ?? DateTime.Now,
                    Status = (string)r.of[TableDefine.Task_ComputerProvisioning, DSMConst.StatusField],
                    Message = "DSMStatus:" + r.of[TableDefine.Task_ComputerProvisioning, DSMConst.DSMStatusField].FetchString(),
                    TableRef = TableDefine.Task_ComputerProvisioning
                },
                0, 10000, null, null, null, "");
            if (result != null && result.success && result.data != null && result.data.Count > 0)
            {
                foreach (var item in result.data)
                {
                    listStatus.Add((ActionResult)(item));
                }
            }
            return listStatus;
        }

        /// <summary>
        /// Inserts one object of tableRef. It starts from the default values for every field,
        /// overwrites only those keys of dicValues that exist among the defaults, and saves the
        /// object as an insert under the temporary id "newObject". Keys missing from the defaults
        /// are dropped without notice.
        /// </summary>
        private SaveAndActionResponse NewBusinessObject(string tableRef, Dictionary<string, object> dicValues)
        {
            var sessionContext = new SessionContext(httpContextCore);
            var tableMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, sessionContext);
            var fields = tableMetaData.Fields.Keys.ToList();
            string objectId = "newObject";
            // info is null, so the defaults are built without a master object.
            var datamodel = this.GetNewObject(tableRef, objectId, fields, null);
            var objects = new SaaS.Shared.SerializableDictionary<string, SaveDataItem>();
            var saveDataItem = new SaveDataItem
            {
                op = OP.Insert,
                objectId = objectId,
                objectType = tableRef,
                forceAutoFill = new SaaS.Shared.SerializableDictionary<string, bool>(),
                values = new SaaS.Shared.SerializableDictionary<string, object>(),
                pureOriginalValues = new SaaS.Shared.SerializableDictionary<string, object>(),
                originalValues = new SaaS.Shared.SerializableDictionary<string, object>()
            };
            // The empty values dictionary is replaced by the default-valued dictionary of the
            // model's "newObject" entry, so the defaults and the overrides travel together.
            saveDataItem.values = (((DataLayer.DataModel)datamodel).Objects as SaaS.Shared.SaasDictionary<string, DataObject>)[objectId].Values;
            foreach (var kv in dicValues)
            {
                if (saveDataItem.values.ContainsKey(kv.Key))
                {
                    (saveDataItem.values as SaaS.Shared.SaasDictionary<string, object>)[kv.Key] = kv.Value;
                }
            }

            // The same objectId keys the save batch, matching the id used when requesting the
            // defaults.
            objects.Add(objectId, saveDataItem);

            var saveObject = new Save(httpContextCore);
            DataLayer.SaveAndActionResponse response = saveObject.SaveDataExecuteAction(true, objects, null, null);
            return response;
        }

        /// <summary>
        /// Joins alias and field with a dot, e.g. ("t", "RecId") gives "t.RecId"; a null or empty
        /// alias returns the bare field name.
        /// </summary>
        private string GetQFN(string alias, string fieldName)
        {
            if (!string.IsNullOrEmpty(alias))
            {
                return alias + "." + fieldName;
            }
            return fieldName;
        }

        /// <summary>
        /// Qualifies with the default alias "t", which BuildQuery uses unless another alias is
        /// passed.
        /// </summary>
        private string GetQFN(string fieldName)
        {
            return GetQFN(DSMConst.Default_Alias, fieldName);
        }

        private DataLayer.DataValue GetTFValue(Record r, string fieldName)
        {
            return r.tf[GetQFN(fieldName)];
        }
        /// <summary>
        /// Opens and disposes its own connection for a single query run.
        /// </summary>
        private void DoQueryToActionResult(string tableName, string[] fields, Action<DataLayer.Query> customizeQuery, Func<DataLayer.Record, ActionResult> processRecord, ref List<ActionResult> listResult)
        {
            using (var cnn = new DataLayer.Connection(new SessionContext(httpContextCore)))
            {
                DoQueryToActionResult(tableName, fields, customizeQuery, processRecord, cnn, ref listResult);
            }
        }

        /// <summary>
        /// Runs the built query and appends one ActionResult per row. Without a processRecord, the
        /// table name selects a ProcessRecord mapping. Rows mapped to null, such as rows from a
        /// table ProcessRecord has no case for, are skipped.
        /// </summary>
        private void DoQueryToActionResult(string tableName, string[] fields, Action<DataLayer.Query> customizeQuery, Func<DataLayer.Record, ActionResult> processRecord, DataLayer.IConnection conn, ref List<ActionResult> listResult)
        {
            DataLayer.Query query = BuildQuery(tableName, fields, customizeQuery, conn);
            foreach (Record r in query)
            {
                ActionResult action = processRecord != null ? processRecord.Invoke(r) : ProcessRecord(r, tableName);
                if (action != null)
                {
                    listResult.Add(action);
                }
            }
        }

        /// <summary>
        /// Creates a query over one aliased table and adds each field, qualified with the alias
        /// unless it already contains a dot. It then lets customizeQuery add joins, filters and
        /// ordering. customizeQuery is invoked without a null check, so every caller must supply
        /// one.
        /// </summary>
        private DataLayer.Query BuildQuery(string tableName, string[] fields, Action<DataLayer.Query> customizeQuery, DataLayer.IConnection conn, string alias = DSMConst.Default_Alias)
        {
            var table = new DataLayer.QuerySyntax.Table(tableName, alias);
            DataLayer.Query query = new DataLayer.Query();
            query.Connection = conn;
            query.AddTable(table);
            foreach (var field in fields)
            {
                if (!field.Contains("."))
                {
                    query.AddField(GetQFN(alias, field));
                }
                else
                {
                    query.AddField(field);
                }
            }
            customizeQuery(query);
            return query;
        }

        /// <summary>
        /// Maps one row to an ActionResult by table name; unknown names yield null. Most cases read
        /// fields qualified with the default alias, so they depend on BuildQuery having used it;
        /// the integration log case reads by table name instead.
        /// </summary>
        private ActionResult ProcessRecord(Record r, string tableName)
        {
            ActionResult result = null;
            switch (tableName)
            {
                case "Frs_data_workflow_history":
                    // An IsExecuting value of true shows Running; false or null shows Completed.
                    result = new ActionResult()
                    {
                        recid = GetTFValue(r, "RecId").FetchString(),
                        Date = (DateTime)GetTFValue(r, "LastModDateTime"),
                        Action = "[Workflow]" + GetTFValue(r, "BlockName").FetchString(),
                        Event = (string)GetTFValue(r, "BlockTitle"),
                        Message = (string)GetTFValue(r, "BlockException"),
                        Status = GetTFValue(r, DSMConst.IsExecutingField).FetchBool() ?? false ? "Running" : "Completed",
                        wfRecid = r.tf[GetQFN("Frs_data_workflow_instance", "RecId")].FetchString(),
                        TableRef = tableName + "#"
                    };
                    break;
                case "Logs":
                    result = new ActionResult()
                    {
                        recid = (string)GetTFValue(r, "LogEntryId"),
                        Date = (DateTime)GetTFValue(r, "LogTime"),
                        Action = (string)GetTFValue(r, "SubSystemId"),
                        Event = (string)GetTFValue(r, "Message"),
                        Message = (string)GetTFValue(r, "Exception"),
                        Status = (string)GetTFValue(r, "LogSeverity"),
                        TableRef = tableName + "#"
                    };
                    break;
                case TableDefine.T_DsmRequest:
                    // A null LastModDateTime falls back to now, and Event reads like "<type>
                    // Recid:<id>".
                    result = new ActionResult()
                    {
                        recid = r.tf[GetQFN(DSMConst.RecId)].FetchString(),
                        Date = r.tf[GetQFN(DSMConst.LastModDateTime)].FetchDateTime() ?? DateTime.Now,
                        Action = TableDefine.T_DsmRequest,
                        Event = (r.tf[GetQFN(DSMConst.SyncRequestTypeField)].GetValue() == null ? null : r.tf[GetQFN(DSMConst.SyncRequestTypeField)].GetValue().ToString()) + " Recid:" + r.tf[GetQFN(DSMConst.RecId)].FetchString(),
                        Message = (string)r.tf[GetQFN(DSMConst.ExceptionMessageField)],
                        Status = (string)r.tf[GetQFN(DSMConst.DSMStatusField)],
                        TableRef = TableDefine.DsmRequest
                    };
                    break;
                case TableDefine.T_FRS_ops_dsm_integration:
                    // Message combines the response details and the exception text into one
                    // string.
                    result = new ActionResult()
                    {
                        recid = (string)r.tf[GetQFN(DSMConst.RecId)],
                        Date = (DateTime)(r.tf[GetQFN(DSMConst.LastModDateTime)]),
                        Action = (string)r.tf[GetQFN(DSMConst.RequestTypeField)],
                        Event = r.tf[GetQFN(DSMConst.RequestDetailsField)].GetString(),
                        Message = "ResponseDetails:" + r.tf[GetQFN(DSMConst.ResponseDetailsField)].GetString() + " Exception: " + r.tf[GetQFN(DSMConst.ExceptionMessageField)].GetString(),
                        Status = r.tf[GetQFN(DSMConst.DSMStatusField)].GetString()
                    };
                    break;
                case TableDefine.Frs_data_integration_log:
                    // recid here is the parent CI's id, not the log entry's own id.
                    result = new ActionResult()
                    {
                        recid = r.of[TableDefine.Frs_data_integration_log, DSMConst.ParentLink_RecID].FetchString(),
                        Action = r.of[TableDefine.Frs_data_integration_log, DSMConst.SourceID].FetchString(),
                        Status = (string)r.of[TableDefine.Frs_data_integration_log, DSMConst.Logtype],
                        Message = (string)r.of[TableDefine.Frs_data_integration_log, DSMConst.MessageField],
                        TableRef = r.of[TableDefine.Frs_data_integration_log, DSMConst.ParentLink_Category].FetchString(),
                        Event = "CI record [id:" + r.of[TableDefine.Frs_data_integration_log, DSMConst.ParentLink_RecID].FetchString() + "]"
                    };
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Fills in CI fields on client rows that lack them. Only the first row is checked for
        /// Name, FQDN, BIOS GUID, CI type and MAC. If any of these is missing, the RecIds of all
        /// rows are looked up through QueryCIComputer. Each returned field is added to the matching
        /// row only where that row lacks the key, so values from the client are never overwritten.
        /// </summary>
        private void PreHandleCIdata(object[] data)
        {
            var obj0 = data[0] as Dictionary<string, object>;
            if (!obj0.ContainsKey(DSMConst.NameField) || !obj0.ContainsKey(DSMConst.CIFQDNField)
               || !obj0.ContainsKey(DSMConst.CIBiosField) || !obj0.ContainsKey(DSMConst.CIType)
               || !obj0.ContainsKey(DSMConst.CIMacAddressField))
            {
                // Rows without a RecId are left out of the lookup.
                var lstRecIds = data.Where((score) =>
                {
                    var obj = score as Dictionary<string, object>;
                    return obj.ContainsKey(DSMConst.RecId);
                }).Select((score) =>
                {
                    var obj = score as Dictionary<string, object>;
                    return obj[DSMConst.RecId].ToString();
                });
                Dictionary<string, object> ciCondition = new Dictionary<string, object>();
                ciCondition.Add(DSMConst.Condition_Keys, lstRecIds.ToArray());
                var result = QueryCIComputer(ciCondition, 0, 1000, null);
                if (result != null && result.success && result.data.Count > 0)
                {
                    foreach (var ciitm in result.data)
                    {
                        var obj = ciitm as Dictionary<string, object>;
                        String recid = obj[DSMConst.RecId].ToString();
                        var temp = data.Where((score) =>
                        {
                            // Every row must carry a RecId at this point, because the indexer is
                            // read without a check.
                            return ((Dictionary<string, object>)score)[DSMConst.RecId].ToString() == recid;
                        }).Select((score) =>
                        {
                            return (Dictionary<string, object>)score;
                        });
                        if (temp != null && temp.Count() > 0)
                        {
                            var row = temp.First();
                            foreach (var fd in obj)
                            {
                                if (!row.ContainsKey(fd.Key))
                                {
                                    row.Add(fd.Key, fd.Value);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Removes every character outside A–Z, a–z and 0–9, e.g. "00-1a:2B" becomes "001a2B";
        /// letter case is kept.
        /// </summary>
        private string FormatMacAddress(string macAddress)
        {
            string formattedMac = Regex.Replace(macAddress, "[^A-Za-z0-9]", "");
            return formattedMac;
        }
        #endregion Helper Methods
        #region Class Definitions
        /// <summary>
        /// Paged result shape sent to the client: total row count, success flag and row
        /// dictionaries.
        /// </summary>
        public class QueryResult
        {
            public long total;
            public bool success;
            public List<object> data = new List<object>();
        }
        /// <summary>
        /// Uniform timeline entry that every mapping fills; fields a mapping does not set stay
        /// null, and Date then stays DateTime.MinValue.
        /// </summary>
        public class ActionResult
        {
            public string Status;
            public string Action;
            public string Event;
            public string Message;
            public DateTime Date;
            public string wfRecid;
            public string recid;
            public string TableRef;
            public string parentID;
        }
        /// <summary>
        /// Status strings; Failed and Completed match the literals written in
        /// CheckDSMIntegrationWebService.
        /// </summary>
        public class ActionStatus
        {
            public const string Succeed = "succeed";
            public const string Failed = "Failed";
            public const string Completed = "Completed";
            public const string Runing = "Running";
            public const string Error = "Error";
        }
        /// <summary>
        /// Names ending in "#" are used for metadata, validation lists and saves; the bare names
        /// are SQL table names used in queries and as ProcessRecord keys.
        /// </summary>
        private class TableDefine
        {
            public const string DsmRequest = "FRS_data_dsm_sync_request#";
            public const string DSMCITypes = "Frs_def_dsm_citypes#";
            public const string CI = "CI#";
            public const string FRS_ops_dsm_integration = "FRS_ops_dsm_integration#";
            public const string Frs_data_integration_log = "Frs_data_integration_log#";
            public const string Task_ComputerProvisioning = "Task#ComputerProvisioning";
            public const string T_DsmRequest = "FRS_data_dsm_sync_request";
            public const string T_Logs = "Logs";
            public const string T_DSMCITypes = "Frs_def_dsm_citypes";
            public const string T_CI = "CI";
            public const string T_DsmPlatform = "frs_def_dsm_platform";
            public const string T_OrganizationalUnit = "OrganizationalUnit";
            public const string T_FRS_ops_dsm_integration = "FRS_ops_dsm_integration";
        }

        /// <summary>
        /// Target type for each element of QueryCIComputer's sort JSON.
        /// </summary>
        public class SortParams
        {
            public string property
            {
                get;
                set;
            }
            public string direction
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Field names, condition keys and output keys shared by the queries and the record
        /// mappings.
        /// </summary>
        private class DSMConst
        {
            /// <summary>
            /// Service names inlined into the AddLogs filter.
            /// </summary>
            public static string[] LogServiceNames = { "DSMIntegrationService", "WorkflowService" };
            public const string NameField = "Name";
            public const string CIFQDNField = "FullyQualifiedDomainName";
            public const string CIBiosField = "BIOSGUID";
            public const string CIMacAddressField = "MACAddress";
            public const string CIIPAddressField = "IPAddress";
            public const string CICurrentStatusDescField = "CurrentStatusDescription";

            public const string IdentifiedByTaskID = "IdentifiedByTaskID";
            public const string RecId = "RecId";
            public const string CIType = "CIType";
            public const string CIOwner = "Owner";
            public const string OrgUnitLink_RecIDField = "OrgUnitLink_RecID";
            public const string DSMPlatformLink_RecIDField = "DSMPlatformLink_RecID";
            public const string DiscoveryMethodField = "DiscoveryMethod";
            public const string IsDSMManageableField = "IsDSMManageable";
            public const string DSMIdField = "DSMId";
            public const string OrgUnitLink_CategoryField = "OrgUnitLink_Category";
            public const string IndentityRequestType = "Welneria.BrideRaIntegration.WebService.MessageDefinitions.IdentifyComputerRequest";
            public const string RequestTypeField = "RequestType";
            public const string RequestDetailsField = "RequestDetails";
            public const string DSMStatusField = "DSMStatus";
            public const string DSMStatus_ValidField = "DSMStatus_Valid";

            public const string ParentLink_Category = "ParentLink_Category";
            public const string ParentLink_RecID = "ParentLink_RecID";
            public const string Logtype = "LogType";
            public const string SourceID = "SourceID";
            public const string TargetID = "TargetID";
            public const string MessageField = "Message";
            public const string EndTimeField = "EndTime";
            public const string ResponseDetailsField = "ResponseDetails";
            public const string StatusField = "Status";
            public const string Subject = "Subject";
            public const string ProvisionRequestID = "ProvisionRequestID";
            public const string LastModDateTime = "LastModDateTime";
            public const string TaskType = "TaskType";
            public const string SyncRequestTypeField = "SyncRequestType";
            public const string SyncRequestType_Valid = "SyncRequestType_Valid";
            public const string ExceptionMessageField = "ExceptionMessage";
            public const string IsExecutingField = "IsExecuting";
            public const string BlockNameField = "BlockName";
            public const string BlockTitleField = "BlockTitle";
            public const string BlockExceptionField = "BlockException";
            public const string WorkflowInstanceLink_RecIDField = "WorkflowInstanceLink_RecID";
            public const string ServiceNameField = "ServiceName";
            public const string LogTimeField = "LogTime";
            public const string LogEntryIdField = "LogEntryId";
            public const string SubSystemIdField = "SubSystemId";
            public const string ExceptionField = "Exception";
            public const string LogSeverityField = "LogSeverity";

            /// <summary>
            /// Alias that BuildQuery gives the main table by default and that the one-argument
            /// GetQFN uses.
            /// </summary>
            public const string Default_Alias = "t";
            public const string DSMCITypesField = "DSMCITypes";
            /// <summary>
            /// Keys read from QueryCIComputer's condition dictionary; PreHandleCIdata builds its
            /// condition with the keys entry.
            /// </summary>
            public const string Condition_CITypes = "CITypes";
            public const string Condition_Keys = "keys";
            public const string Condition_IscomboManageable = "iscomboManageable";
            public const string Condition_MacAddress = "MacAddress";
            public const string Condition_Units = "Units";
            public const string Condition_Owners = "Owners";
            /// <summary>
            /// Output keys for the joined platform and organizational unit names, also accepted as
            /// sort properties.
            /// </summary>
            public const string Platform = "Platform";
            public const string OrgUnit = "OrgUnit";
            public const string DATA = "data";
        }
        /// <summary>
        /// Operation name set on SaveDataItem.op by NewBusinessObject.
        /// </summary>
        private class OP
        {
            public const string Insert = "insert";
        }
        private class RequestStatus
        {
            public const string Requested = "Requested";
            public const string Submitted = "Submitted";
            public const string Responded = "Responded";
            public const string Completed = "Completed";
        }
        #endregion Class Definitions
    }
}

/*
 * Reads, checks and saves the current tenant's DSM integration configuration along with the
 * integration records tied to it. The single config row is read and written through object queries
 * and one object transaction. Columns that older schemas lack are probed first and left out. A
 * save first rejects a web service address already used by another tenant. It then writes the
 * config row in one transaction, adds a trusted-host entry for the server's IP when no range
 * covers it, and points the DSM connection settings at the new addresses. Further helpers list
 * teams, API keys and DSM connections, test a URL and switch all DSM connections on or off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using ServiceManager.Logging;

using DataLayer;
using DataLayer.Security;
using MetaDataDefinition;
using DataLayer.Security.APIKeys;
using SaaS.WebUI.Controllers;
using SaaS.WebUI.Services;
using SaaS.WebUI.Action;
using Authorization = DataLayer.Security.Authorization;

namespace SaaS.WebUI.ServiceAPI.DSM
{
    public partial class DSMConfigController
    {
        /// <summary>
        /// Object refs end in '#', and every schema check here strips it with TrimEnd('#') to get
        /// the plain table name.
        /// </summary>
        private const string DSMConfigTableRef = "Bradalin_def_integration_dsm_config#";
        private const string StandardUserTeamRef = "StandardUserTeam#";
        private const string IntegrationTrustedHostRef = "Bradalin_def_integration_trusted_host#";

        /// <summary>
        /// Connection names the config screen expects; any name not found among the DSM connections
        /// is reported with the status "Missing".
        /// </summary>
        private static readonly string[] DSM_Script_Service_Names = {
            "BRADALIN_WS_DSM_Software", "BRADALIN_WS_DSM_SoftwareRevision", "BRADALIN_WS_DSM_PolicyInstance",
            "BRADALIN_WS_DSM_OptionalSoftware", "DSM Track Status"
        };

        private const string DSMIntegrationApiGroupName = "DSM Integration";
        private const string CommonConnectionSettingRef = "Bradalin_def_Common_Connection_Setting#";
        /// <summary>
        /// Connections of this type receive the DSM web service address as their address when the
        /// config is saved.
        /// </summary>
        private const string TYPE_ExternalBO = "ExternalBO";

        // get DSM connection config
        public static DSMIntegrationConfigResponse GetDSMIntegrationConfig(ISessionContext sessionContext) {
            // When the config table is absent, only the flag is set and the other response members
            // keep their defaults. Reading the API keys can insert a default DSM key as a side
            // effect.
            if (IsDSMConfigTableExist(sessionContext)) {
                return new DSMIntegrationConfigResponse {
                    DsmConfig = GetDSMConfiguration(sessionContext),
                    APIKeyList = GetAPIKeys(sessionContext),
                    NewConfigTableExist = true,
                    ListScriptServices = GetConnectionScriptResponse(sessionContext)
                };
            }
            else {
                return new DSMIntegrationConfigResponse {
                    NewConfigTableExist = false
                };
            }
        }

        // get DSM configuration
        public static DSMConfiguration GetDSMConfiguration(ISessionContext sessionContext) {
            // The optional columns are added to the query only when the schema has them, and they
            // read back as an empty string when the column is absent.
            using (Connection conn = new Connection(sessionContext)) {
                ObjectQuery query = new ObjectQuery(sessionContext);
                query.Connection = conn;
                query.AddTable(DSMConfigTableRef);
                query.AddFields(DSMConfigTableRef, new string[] {
                    "RecId", "DSMWebServiceAddress", "DSMUserID", "DSMPassword", "DefaultDSMIntegrationTeam","DefaultDSMIntegrationTeam_Valid"
                });

                // since this column did not exist in old databases, a check was necessary
                string secondaryUrlFieldName = "HEATStatusUpdateURL";
                bool secondaryUrlFieldExists = SchemaQuery.ColumnExists(conn, DSMConfigTableRef.TrimEnd('#'), secondaryUrlFieldName);
                if (secondaryUrlFieldExists)
                    query.AddField(DSMConfigTableRef, secondaryUrlFieldName);

                string apiKeyFieldName = "CurrentAPIKey";
                bool apiKeyFieldExists = SchemaQuery.ColumnExists(conn, DSMConfigTableRef.TrimEnd('#'), apiKeyFieldName);
                if (apiKeyFieldExists)
                    query.AddField(DSMConfigTableRef, apiKeyFieldName);

                // This stays null when the query yields no rows, and SaveDSMConfig relies on that
                // to choose an insert over an update.
                DSMConfiguration result = null;
                foreach (Record rec in query) {
                    result = new DSMConfiguration();
                    result.RecId = (string)rec.of[DSMConfigTableRef, "RecId"];
                    result.DSMWebServiceAddress = (string)rec.of[DSMConfigTableRef, "DSMWebServiceAddress"];
                    result.DSMUserID = (string)rec.of[DSMConfigTableRef, "DSMUserID"];
                    result.DSMPassword = (string)rec.of[DSMConfigTableRef, "DSMPassword"];
                    result.DefaultDSMIntegrationTeam = (string)rec.of[DSMConfigTableRef, "DefaultDSMIntegrationTeam"];
                    result.DefaultDSMIntegrationTeam_Valid = (string)rec.of[DSMConfigTableRef, "DefaultDSMIntegrationTeam_Valid"];
                    result.HEATStatusUpdateURL = secondaryUrlFieldExists ? (string)rec.of[DSMConfigTableRef, secondaryUrlFieldName] : "";
                    result.CurrentAPIKey = apiKeyFieldExists ? (string)rec.of[DSMConfigTableRef, apiKeyFieldName] : "";
                    break;  // only take the first one
                }
                return result;
            }
        }

        /// <summary>
        /// Returns [RecId, Team] pairs for every standard user team, sorted by team name ascending,
        /// or an empty list when there are none.
        /// </summary>
        public static List<string[]> GetStanderTeamList(ISessionContext sessionContext) {
            List<string[]> list = new List<string[]>();
            using (Connection conn = new Connection(sessionContext)) {
                ObjectQuery query = new ObjectQuery(sessionContext);
                query.Connection = conn;
                query.AddTable(StandardUserTeamRef);
                query.AddFields(StandardUserTeamRef, new string[] { "RecId", "Team" });
                query.AddOrderBy((Record r) => r["Team"], MetaDataDefinition.OrderByDirection.Ascending);

                foreach (Record rec in query) {
                    var item = new string[] {
                        (string)rec.of[StandardUserTeamRef, "RecId"],
                        (string)rec.of[StandardUserTeamRef, "Team"]
                    };
                    list.Add(item);
                }

                return list;
            }
        }

        // save DSM configuration
        public static void SaveDSMConfig(DSMConfiguration config, ISessionContext sessionContext) {
            // DSM web service address cannot be the same as any other tenant's
            string urlUsedByOtherTenant;
            // The cross-tenant check runs before any connection or transaction is opened, so a
            // duplicate address aborts the save with nothing queued.
            if (IsUrlUsedByOtherTenants(config.DSMWebServiceAddress, sessionContext, out urlUsedByOtherTenant)) {
                throw new DSMDuplicateWebServiceUrlAddress("The web service is already being used by another tenant", urlUsedByOtherTenant);
            }

            // Keys are column names. The two optional ones are removed below when their column
            // doesn't exist, so the insert or update names only columns the table has.
            var fieldValues = new Dictionary<string, object> {
                { "DSMWebServiceAddress", config.DSMWebServiceAddress },
                { "DSMUserID", config.DSMUserID },
                { "DSMPassword", config.DSMPassword },
                { "HEATStatusUpdateURL", config.HEATStatusUpdateURL },
                { "CurrentAPIKey", config.CurrentAPIKey }
            };

            using (Connection conn = new Connection(sessionContext)) {
                // these columns did not exist in old databases
                if (!SchemaQuery.ColumnExists(conn, DSMConfigTableRef.TrimEnd('#'), "HEATStatusUpdateURL"))
                    fieldValues.Remove("HEATStatusUpdateURL");
                if (!SchemaQuery.ColumnExists(conn, DSMConfigTableRef.TrimEnd('#'), "CurrentAPIKey"))
                    fieldValues.Remove("CurrentAPIKey");
                using (ObjectTransaction transaction = new ObjectTransaction(sessionContext, conn)) {
                    var errors = new SaveResponseErrors();
                    var response = new SaveAndActionResponse();

                    // Save DSM config record
                    DSMConfiguration currentConfig = GetDSMConfiguration(sessionContext);
                    if (currentConfig == null) {
                        //recid is auto generated
                        string recId = "NewDSMConfig";
                        // With no existing row, a new one is inserted with field initialisation;
                        // otherwise the first row found is updated in place.
                        transaction.AddInsert(initializeFields: true, tableRef: DSMConfigTableRef, objectId: recId, values: fieldValues, errors: errors);
                    }
                    else {
                        string recId = currentConfig.RecId;
                        transaction.AddUpdate(DSMConfigTableRef, recId, fieldValues, errors);
                    }

                    // The trusted-host insert is queued in the same transaction. Lookup failures
                    // inside it are only logged, so they don't stop the save.
                    AddUpdateForTrustedHost(transaction, errors, sessionContext, config.DSMWebServiceAddress);

                    // ExternalBO connections take the web service address. The track-status
                    // connection, matched by name case-insensitively, takes the status update URL,
                    // but only when that URL isn't blank. The type test comes first, so an
                    // ExternalBO connection never reaches the name branch.
                    foreach (var con in GetDSMConnectionInfos(sessionContext)) {
                        if (con.Type == TYPE_ExternalBO) {
                            AddUpdateForConnectionUrl(transaction, errors, config.DSMWebServiceAddress, con.ServiceId);
                        }
                        else if (con.IntegrationName.ToLower() == "dsm track status" && !string.IsNullOrWhiteSpace(config.HEATStatusUpdateURL)) {
                            string[] urlParts = config.HEATStatusUpdateURL.TrimEnd('/').Split('/');
                            var address = urlParts[urlParts.Length - 1].EndsWith(".asmx")
                                ? config.HEATStatusUpdateURL
                                : config.HEATStatusUpdateURL.TrimEnd('/') + "/UpdateDSMPolicyInstance.asmx";
                            AddUpdateForConnectionUrl(transaction, errors, address, con.ServiceId);
                        }
                    }

                    // Commit is reached only when Execute reports no errors; otherwise the
                    // collected messages are thrown and the queued changes are not committed.
                    transaction.Execute(response.errors, new ExecuteAction(), response);
                    if (response.errors.HasErrors()) {
                        throw new Exception(S._S("Error saving DSM Configuration. {0}", response.errors.GetMessageText()));
                    }
                    transaction.Commit();
                }
            }
        }

        // test if we can connect to the url
        public static DSMUrlTestResult TestUrlConnection(string webAddress) {
            // Empty input, and absolute URLs with a scheme other than http or https, are rejected
            // without sending a request. A string that doesn't parse as an absolute URI passes
            // this check, but then WebRequest.Create throws and the catch returns a failure.
            if (string.IsNullOrEmpty(webAddress)) {
                return new DSMUrlTestResult { success = false, message = "Invalid Url: empty" };
            }
            // The address is unescaped first, so a percent-encoded URL is parsed and requested in
            // its decoded form.
            string url = Uri.UnescapeDataString(webAddress);
            Uri parsedUrl;
            if (Uri.TryCreate(url, UriKind.Absolute, out parsedUrl)
                && parsedUrl.Scheme != Uri.UriSchemeHttp && parsedUrl.Scheme != Uri.UriSchemeHttps) {
                return new DSMUrlTestResult { success = false, message = "Invalid Url: only http and https are supported" };
            }
            try {
                var request = WebRequest.Create(url);
                // The timeout is 20000 ms, that is 20 seconds. The whole body is read, so a
                // response that fails partway through also counts as a failure.
                request.Timeout = 20000;
                request.Method = "GET";

                using (var response = request.GetResponse())
                using (var stream = new StreamReader(response.GetResponseStream()))
                    stream.ReadToEnd();

                return new DSMUrlTestResult { success = true, message = "Successfully connected." };
            }
            catch (Exception ex) {
                // Any exception, including a timeout or an HTTP error status raised by
                // GetResponse, becomes a failure result carrying its message instead of
                // propagating.
                return new DSMUrlTestResult { success = false, message = "Failed to connect due to: " + ex.Message };
            }
        }
      
        /// <summary>
        /// Only connections whose connection flag or service flag differs from the target are
        /// touched. A connection without an integration id is switched through its common
        /// connection record, and one with an id is switched through the integration. In both cases
        /// its common service is switched afterwards.
        /// </summary>
        public static void DSMActiveAllConnectionService(bool active, ISessionContext sessionContext) {
            var cons = GetDSMConnectionInfos(sessionContext);
            foreach (var con in cons) {
                if (con.IsActive != active || con.IsServiceActive != active) {
                    if (string.IsNullOrEmpty(con.IntId)) {
                        IntegrationController.updateCommonConnection(con.RecId, active, sessionContext);
                    }
                    else {
                        IntegrationController.ActivateIntegrationByCommonId(con.RecId, con.IntId, active, sessionContext);
                    }
                    IntegrationController.ActivateCommonService(con.ServiceId, active, sessionContext);
                }
            }
        }

        #region private methods

        private static List<string[]> GetAPIKeys(ISessionContext sessionContext) {
            // Element 4 of each key row holds its group name. When no key belongs to the DSM
            // group, a default key is created and returned in the list.
            var keys = APIKeysManagement.GetAPIKeysByGroup(sessionContext)
                                        .Where(a => a[4] == DSMIntegrationApiGroupName)
                                        .ToList();
            // If none exists, create a pre defined external api key for this usage..
            if (keys.Count() == 0) {
                string[] defaultKey = NewDefaultAPIKey(sessionContext);
                keys.Add(defaultKey);
            }
            return keys;
        }

        private static string[] NewDefaultAPIKey(ISessionContext sessionContext) {
            // Group rows hold the group name at element 0. A missing group is created first so the
            // new key can be placed in it.
            var keyGroup = APIKeysManagement.GetAPIKeyGroups(sessionContext)
                                            .Where(a => a[0] == DSMIntegrationApiGroupName)
                                            .FirstOrDefault();
            if (keyGroup == null) {
                APIKeysManagement.SaveAPIKeyGroup(null, DSMIntegrationApiGroupName,
                    "DSM Integration API Key Group", sessionContext);
            }

            var description = "DSM Integration API Key";
            var recId = "00000000000000000000000000000000";

            // The key is bound to the role and user of the fixed admin login, and if either lookup
            // fails an InvalidOperationException is thrown before the key is inserted.
            var defaultRole = SecurityAdministration.GetAdminRoleName(sessionContext, "bradalin.admin");
            if (defaultRole == null)
                throw new InvalidOperationException("Admin role not found.");

            var defaultUserRecId = Authorization.GetUserBusinessObjectID("bradalin.admin", sessionContext);
            if (string.IsNullOrEmpty(defaultUserRecId))
                throw new InvalidOperationException("Admin user not found.");

            var apiKeyData = new APIKeyData {
                GroupName = DSMIntegrationApiGroupName,
                RecId = recId,
                Activated = true,
                InternalCodeTag = "DSMIntegrationAPIGroup",
                Description = description,
                RoleRecId = defaultRole.RecId,
                UserRecId = defaultUserRecId
            };
            APIKeysManagement.InsertAPIKey(apiKeyData, sessionContext);

            // The returned row puts the group name at element 4, which is the element the
            // GetAPIKeys filter reads.
            return new string[] { recId, description, "", "True", DSMIntegrationApiGroupName };
        }

        private static bool IsTheSameUrl(string url1, string url2) {
            try {
                url1 = url1.ToLower();
                url2 = url2.ToLower();

                if (url1.Trim() == url2.Trim())
                    return true;

                Uri uri1 = new Uri(url1);
                Uri uri2 = new Uri(url2);

                if (uri1.LocalPath == uri2.LocalPath && uri1.Port == uri2.Port) {
                    if (uri1.Host == uri2.Host) {
                        return true;
                    }
                    else {
                        IPHostEntry entry1 = Dns.GetHostEntry(uri1.Host);
                        IPHostEntry entry2 = Dns.GetHostEntry(uri2.Host);

                        if (entry1 != null && entry2 != null) {
                            if (entry2.HostName.Equals(entry1.HostName)) {
                                return true;
                            }
                            else if (entry1.AddressList.Length > 0 && entry2.AddressList.Length > 0) {
                                foreach (var ip in entry1.AddressList) {
                                    if (entry2.AddressList.Where(a => a.ToString() == ip.ToString()).Count() > 0) {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool IsDSMConfigTableExist(ISessionContext sessionContext) {
            using (Connection conn = new Connection(sessionContext)) {
                bool result = SchemaQuery.TableExists(conn, DSMConfigTableRef.TrimEnd('#'));
                return result;
            }
        }

        /// <summary>
        /// Rows are [RecId, IntegrationName, "Active" or "Inactive", ServiceId, Type], and a
        /// repeated name keeps only its first row, compared case-sensitively. Each expected service
        /// name that has no row, compared case-insensitively, is appended as a placeholder with the
        /// status "Missing" and empty other fields.
        /// </summary>
        private static List<string[]> GetConnectionScriptResponse(ISessionContext sessionContext) {

            var response = new List<string[]>();
            var scripts = GetDSMConnectionInfos(sessionContext);
            if (scripts != null) {
                foreach (var scriptsObj in scripts) {
                    var ac = scriptsObj.IsActive ? "Active" : "Inactive";
                    var tuple = new string[] {
                        scriptsObj.RecId, scriptsObj.IntegrationName, ac, scriptsObj.ServiceId, scriptsObj.Type
                    };
                    if (!response.Any(a => a[1] == scriptsObj.IntegrationName))
                        response.Add(tuple);
                }
            }

            foreach (var name in DSM_Script_Service_Names) {
                if (!response.Any(a => a[1].ToLower() == name.ToLower())) {
                    response.Add(new string[] { "", name, "Missing", "", "" });
                }
            }
            return response;
        }

        /// <summary>
        /// Keeps the connections whose name contains "DSM", case-sensitively, and never returns
        /// null, so callers can iterate over the result directly.
        /// </summary>
        private static List<CommonConnectionGridInfo> GetDSMConnectionInfos(ISessionContext sessionContext) {
            var cons = IntegrationController.getCommonConnectionGrid(sessionContext);

            if (cons != null) {
                return cons.Where(a => a.IntegrationName.Contains("DSM")).ToList();
            }
            return new List<CommonConnectionGridInfo>();
        }

        /// <summary>
        /// The address is parsed outside the try, so an address that doesn't parse throws to the
        /// caller, while resolution and lookup errors are logged and swallowed. "localhost" is
        /// resolved through the machine's own host name. When no resolved address falls in a
        /// trusted range, one single-address range (StartIP equal to EndIP) named after the host is
        /// queued, using the last IPv4 address found or else the first address.
        /// </summary>
        public static void AddUpdateForTrustedHost(ObjectTransaction transaction, SaveResponseErrors errors,
       ISessionContext sessionContext, string DSMWebservice) {

            var result = new DSMUrlTestResult();
            result.success = true;
            result.message = "Successfully connected.";

            string host = "";
            if (result.success) {
                Uri uri = new Uri(DSMWebservice);
                host = uri.Host;
                try {
                    IPAddress[] ips = host.ToLower() == "localhost" ? Dns.GetHostAddresses(Dns.GetHostName()) : Dns.GetHostAddresses(host);
                    if (ips != null && ips.Length > 0) {
                        var trustedIPs = ListTrusetedIPs(sessionContext);
                        bool isMatch = false;

                        //get the last IPv4 address
                        string IPv4 = "";

                        foreach (IPAddress ip in ips) {
                            if (IPInRange(ip, trustedIPs)) {
                                isMatch = true;
                            }
                            if (ip.AddressFamily.ToString() == "InterNetwork") {
                                IPv4 = ip.ToString();
                            }
                        }

                        if (!isMatch) {
                            string recId = ODB.NewGuid(sessionContext.ApplicationID());
                            var address = !string.IsNullOrEmpty(IPv4) ? IPv4 : ips[0].ToString();
                            var fieldValues = new Dictionary<string, object> {
                                        { "Name", host },
                                        { "StartIP", address },
                                        { "EndIP", address }};
                            transaction.AddInsert(initializeFields: true, tableRef: IntegrationTrustedHostRef,
                                objectId: recId, values: fieldValues, errors: errors);
                        }
                    }
                }
                catch (Exception ex) {
                    LogAccess logAccess = new LogAccess();
                    logAccess.LogInfo(SubSystemID.HEATSM_Administrator, LoggingContext.FromParameters("SystemLog"),
                        ex, "Exception on check whether DSM server IP address is in Integration Trusted Host. server name:" + host);
                }
            }
        }

        static long IPtoInt(string IPaddress) {
            if (string.IsNullOrEmpty(IPaddress) || !IPaddress.Contains("."))
                return -1;

            string[] bytes = IPaddress.Split('.');
            long multiplyValue = 1000000000;
            long result = 0;
            foreach (string val in bytes) {
                result = result + (multiplyValue * Convert.ToInt32(val));
                multiplyValue = multiplyValue / 1000;
            }
            return result;
        }

        /// <summary>
        /// Ranges are checked in order and the first hit wins. An exact match with either end
        /// counts. When only the start or only the end is set, that value is used as a regular
        /// expression against the address text, and a bad pattern is logged and skipped. When both
        /// are set, an IPv4 address is compared numerically through IPtoInt, so an IPv6 address can
        /// match only exactly or through a pattern.
        /// </summary>
        static bool IPInRange(IPAddress ipAddress, List<Tuple<string, string>> ranges) {
            var ipAdd = ipAddress.ToString();
            var isIPv4 = (ipAddress.AddressFamily.ToString() == "InterNetwork");
            foreach (Tuple<string, string> range in ranges) {
                string start = range.Item1;
                string end = range.Item2;

                if (start == ipAdd || end == ipAdd)
                    return true;
                if (end == null && start != null) {
                    try {
                        // IgnorePatternWhitespace makes unescaped whitespace in the stored pattern
                        // ignored.
                        if (Regex.IsMatch(ipAdd, start, RegexOptions.IgnorePatternWhitespace))
                            return true;
                    }
                    catch (Exception ex) {
                        new LogAccess().LogInfo(SubSystemID.HEATSM_Administrator, LoggingContext.FromParameters("SystemLog"),
                            ex, "HEATSM regular expression in Integration trusted host issue.");
                    }
                }
                else if (start == null && end != null) {
                    try {
                        if (Regex.IsMatch(ipAdd, end, RegexOptions.IgnorePatternWhitespace))
                            return true;
                        else
                            continue;
                    }
                    catch (Exception ex) {
                        new LogAccess().LogInfo(SubSystemID.HEATSM_Administrator, LoggingContext.FromParameters("SystemLog"),
                            ex, "regular expression in Integration trusted host issue.");
                        continue;
                    }
                }
                else if (isIPv4) {//start and end are not null
                    if (IPtoInt(ipAdd) >= IPtoInt(start) && IPtoInt(ipAdd) <= IPtoInt(end)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the (StartIP, EndIP) pair of every trusted-host row without filtering. Either
        /// value may be null, and IPInRange uses that to choose between pattern matching and
        /// numeric matching.
        /// </summary>
        static List<Tuple<string, string>> ListTrusetedIPs(ISessionContext sessionContext) {
            var result = new List<Tuple<string, string>>();
            using (Connection conn = new Connection(sessionContext)) {
                ObjectQuery query = new ObjectQuery(sessionContext);
                query.Connection = conn;
                query.AddTable(IntegrationTrustedHostRef);
                query.AddFields(IntegrationTrustedHostRef, new string[] { "StartIP", "EndIP" });

                foreach (Record rec in query) {
                    var address = new Tuple<string, string>((string)rec.of[IntegrationTrustedHostRef, "StartIP"],
                        (string)rec.of[IntegrationTrustedHostRef, "EndIP"]);
                    result.Add(address);
                }
                return result;
            }
        }

        /// <summary>
        /// Queues an update of the Address field on the connection setting whose record id is the
        /// service id; an empty service id queues nothing.
        /// </summary>
        private static void AddUpdateForConnectionUrl(ObjectTransaction transaction, SaveResponseErrors errors,
            string address, string serviceId) {
            if (!string.IsNullOrEmpty(serviceId)) {
                var fieldValues = new Dictionary<string, object> { { "Address", address } };
                transaction.AddUpdate(tableRef: CommonConnectionSettingRef, objectId: serviceId,
                    values: fieldValues, errors: errors);
            }
        }

        private static string GetAdminRoleRecId(ISessionContext sessionContext, string userId) {
            var roles = Authorization.GetUserRoleIdRecIdNamesByUserRecId(sessionContext, userId);
            var anotherAdminRecId = (string)null;

            foreach (RoleDataNameDisplayPair role in roles) {
                if (string.Compare(role.Name, "Admin", true) == 0)
                    return role.RecId;
                if (SecurityAdministration.IsAdminRole(role.Name))
                    anotherAdminRecId = role.RecId;
            }
            if (!string.IsNullOrEmpty(anotherAdminRecId))
                return anotherAdminRecId;

            throw new InvalidOperationException("Admin role not found.");
        }

        private static string GetAdminUserRecId(ISessionContext sessionContext) {
            var userRecId = Authorization.GetUserBusinessObjectID("bradalin.admin", sessionContext);
            if (!string.IsNullOrEmpty(userRecId))
                return userRecId;

            throw new InvalidOperationException("Admin user not found.");
        }

        #endregion
    }

    /// <summary>
    /// Holds one config row's fields. HEATStatusUpdateURL and CurrentAPIKey are an empty string
    /// when read from a schema without those columns.
    /// </summary>
    public class DSMConfiguration
    {
        public string RecId { get; set; }
        public string DSMWebServiceAddress { get; set; }
        public string DSMUserID { get; set; }
        public string DSMPassword { get; set; }
        public string DefaultDSMIntegrationTeam { get; set; }
        public string DefaultDSMIntegrationTeam_Valid { get; set; }
        public string HEATStatusUpdateURL { get; set; }
        public string CurrentAPIKey { get; set; }
    }
}

/*
 * Backs the integration screens: it reads and writes integration definitions, their source and
 * target connections, mappings, shared common connections with their child service settings,
 * repository entries, run-queue entries and schedule lists. Reads build an ObjectQuery over one or
 * more joined tables, bind it to a Connection opened in a using block, and flatten each Record
 * into a grid or info object, merging or flagging records that share a RecId. Most writes start a
 * transaction, fill an Insert with a RecId from ODB.NewGuid plus audit fields, commit only when
 * exactly one row is affected, then pass a ChangeLogState to ChangeLogger. Many public methods
 * only forward fixed flags or empty strings to shared workers elsewhere in the partial class. The
 * remote connection test checks the host against configured server lists before asking the
 * integration service to run a test script.
 */
using ActionShared.ClientData;
using ActionShared.Helpers.Integration;
using ActionShared.IntegrationService;
using DataLayer;
using BRADALIN.Integration.Connection;
using IntegrationConnector.DataContract;
using MetaDataDefinition;
using SaaS.WebUI.MetadataServices;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        /// <summary>
        /// Table names are used in two forms: with a trailing "#" when passed to
        /// ObjectQuery.AddTable, AddRelatedTable, AddJoin or ChangeLogHelper, and bare when passed
        /// to Insert or written into the *_Category column of a link.
        /// </summary>
        private const string integrationTable = "Bradalin_def_integration";
        private const string connectionTable = "Bradalin_def_integration_connection";
        private const string mappingTable = "Bradalin_def_integration_mapping";
        private const string ScheduleTable = "ScheduleEntry";
        private const string QueueTable = "Bradalin_ops_integration_queue";
        private const string HistoryTable = "Bradalin_data_integration_history";
        private const string logTable = "Bradalin_data_integration_log";

        /// <summary>
        /// The common connection, its settings rows and the repository are separate from the
        /// per-integration connection table above; a connection points back to its common
        /// connection through CommonLink_RecID.
        /// </summary>
        private const string commonConnectionTable = "Bradalin_def_Common_Connection";
        private const string commonConnectionSettingTable = "Bradalin_def_Common_Connection_Setting";
        private const string commonRepositoryTable = "Bradalin_def_Common_Repository";

        /// <summary>
        /// Builds one grid row per connection, excluding target-side types. The related integration
        /// table can yield several records for one connection, one per linked integration, and
        /// addConnectionInfo folds those into the first row. Every flag is read through FetchBool
        /// and compared with true, so a connection with no linked integration shows "no" for both
        /// flags and "0" as its integration id.
        /// </summary>
        public static List<ConnectionGridInfo> getConnectionGrid(ISessionContext context)
        {
            List<ConnectionGridInfo> items = new List<ConnectionGridInfo>();

            ObjectQuery q = new ObjectQuery(context);

            ObjectTable t = q.AddTable(connectionTable + "#");
            ObjectTable tInt = q.AddRelatedTable("ConnectionLink_RecID", integrationTable + "#", t);

            q.AddFields(t.TableKey, "RecId", "Name", "Type", "Server", "DB", "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime", "Settings");
            q.AddFields(tInt.TableKey, "Active", "Published", "RecId", "Name");

            using (Connection connection = new Connection(context))
            {
                q.Connection = connection;
                foreach (Record r in q)
                {
                    string connectionType = r.of[t.TableKey, "Type"].GetString();
                    // Keeps only the text after the last dot, so a namespace-qualified name
                    // reduces to its class name; with no dot LastIndexOf returns -1, the start
                    // index becomes 0 and the whole string is kept.
                    connectionType = connectionType.Substring(connectionType.LastIndexOf('.') + 1);
                    // These are the kinds of connection that getTargetConnectionType returns or
                    // creates as targets, so they are not listed as user connections.
                    if (!(connectionType.Contains("FRSIMConnectionDef") || connectionType.Contains("BRADALINConnectionDef") || connectionType.Contains("Heat")))
                    {
                        bool? isActive = r.of[tInt.TableKey, "Active"].FetchBool();
                        bool? isPublished = r.of[tInt.TableKey, "Published"].FetchBool();
                        // Export is detected by a plain substring test on the serialized Settings
                        // text, so the key must appear in exactly this form, followed directly by
                        // a comma, for a connection to count as export.
                        bool isExportFlag = r.of[t.TableKey, "Settings"].GetString().Contains("\"Key\":\"isExport\",");
                        // Declared nullable but never null: it is true for the message-queue
                        // adapter type or for a connection named "email xml with xslt" in any
                        // letter case, and such rows show "Email Import" as their Type.
                        bool? isEmailImport = connectionType.Contains("MsgQueueAdapterConnectionDef") || r.of[t.TableKey, "Name"].GetString().ToLower() == "email xml with xslt";
                        // Settings without the hxml marker append "Simple" to the reported Type.
                        // For example, a full type name ending in FooConnectionDef with no hxml
                        // marker and the export key becomes ...FooConnectionDefSimple_Export,
                        // while one with the hxml marker and no export key keeps its plain type
                        // name.
                        var modeOfSchema = r.of[t.TableKey, "Settings"].GetString().Contains(":\"hxml\"") ? "" : "Simple";
                        ConnectionGridInfo info = new ConnectionGridInfo
                        {
                            RecId = r.of[t.TableKey, "RecId"].GetString(),
                            Name = r.of[t.TableKey, "Name"].GetString(),
                            Type = isEmailImport == true ? "Email Import" : r.of[t.TableKey, "Type"].GetString() + modeOfSchema + (isExportFlag ? "_Export" : ""),
                            TypeDisplay = "Created: _CDT_<br>Last Modified: _LDT_<br>by " + r.of[t.TableKey, "LastModBy"].GetString(),
                            Server = r.of[t.TableKey, "Server"].GetString() + "<br>" + r.of[t.TableKey, "DB"].GetString(),
                            IsActive = isActive == true ? "yes" : "no",
                            IsPublished = isPublished == true ? "yes" : "no",
                            IntegrationId = (isPublished == true ? r.of[tInt.TableKey, "RecId"].GetString() : "0"),
                            IntegrationName = r.of[tInt.TableKey, "Name"].GetString(),
                            CreatedDateTime = (DateTime)r.of[t.TableKey, "CreatedDateTime"],
                            LastModDateTime = (DateTime)r.of[t.TableKey, "LastModDateTime"]
                        };
                        // Merges rather than adds, so the returned list holds one entry per
                        // connection RecId, in the order each connection was first seen.
                        addConnectionInfo(ref items, info);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Linear search by RecId. On a match, the flags are joined with "&lt;br&gt;" and the ids
        /// and names with ",", in record order. For example, a connection linked to a published
        /// active integration and then to an unpublished one ends up with IsActive
        /// "yes&lt;br&gt;no" and IntegrationId "id1,0". A new RecId is appended unchanged.
        /// </summary>
        private static void addConnectionInfo(ref List<ConnectionGridInfo> list, ConnectionGridInfo info)
        {
            foreach (ConnectionGridInfo item in list)
            {
                if (item.RecId.Equals(info.RecId))
                {
                    item.IsActive = item.IsActive + "<br>" + info.IsActive;
                    item.IsPublished = item.IsPublished + "<br>" + info.IsPublished;
                    item.IntegrationId = item.IntegrationId + "," + info.IntegrationId;
                    item.IntegrationName = item.IntegrationName + "," + info.IntegrationName;
                    return;
                }
            }
            list.Add(info);
        }

        /// <summary>
        /// Grid of common connections and their services. The temporary QA-package cleanup runs
        /// before the read. Left outer joins chain common connection to setting rows, then to
        /// connections whose CommonLink_RecID points at it, then to integrations of those
        /// connections. A common connection therefore appears once with empty child fields when
        /// nothing is linked, or once per combination of linked rows.
        /// </summary>
        public static List<CommonConnectionGridInfo> getCommonConnectionGrid(ISessionContext context)
        {
            cleanupTemporaryScriptQAPackageImport(context);

            List<CommonConnectionGridInfo> items = new List<CommonConnectionGridInfo>();

            ObjectQuery q = new ObjectQuery(context);

            ObjectTable ccTable = q.AddTable(commonConnectionTable + "#");
            ObjectTable ccsTable = q.AddJoin("info", commonConnectionSettingTable + "#", ccTable, QueryJoinKind.LeftOuterJoin, r => r.tf["info.ParentLink_RecID"] == r.of[ccTable.TableKey, "RecId"]);
            ObjectTable icTable = q.AddJoin("conn", connectionTable + "#", ccTable, QueryJoinKind.LeftOuterJoin, r => r.tf["conn.CommonLink_RecID"] == r.of[ccTable.TableKey, "RecId"]);
            ObjectTable intTable = q.AddJoin("int", integrationTable + "#", icTable, QueryJoinKind.LeftOuterJoin, r => r.tf["int.ConnectionLink_RecID"] == r.of[icTable.TableKey, "RecId"]);

            q.AddFields(ccTable.TableKey, "RecId", "Type", "Name", "Description", "Active", "ResponseXml");
            q.AddFields(ccsTable.TableKey, "RecId", "Name", "Address", "Login", "IsInternal", "UseGlobal", "Active", "LastModDateTime", "LatestJsonData");
            q.AddFields(icTable.TableKey, "RecId", "XSLT");
            q.AddFields(intTable.TableKey, "RecId", "Published");

            // Sorting by Name and then RecId keeps all records of one common connection adjacent,
            // which the IsChild loop after the read depends on.
            q.AddOrderBy(r => r.of[ccTable.TableKey, "Name"], OrderByDirection.Asc, true);
            q.AddOrderBy(r => r.of[ccTable.TableKey, "RecId"], OrderByDirection.Asc, true);

            using (Connection connection = new Connection(context))
            {
                q.Connection = connection;

                foreach (Record r in q)
                {
                    bool? isActive = r.of[ccTable.TableKey, "Active"].FetchBool();
                    bool? isPublished = r.of[intTable.TableKey, "Published"].FetchBool();
                    bool? isInternal = r.of[ccsTable.TableKey, "IsInternal"].FetchBool();
                    bool? useGlobal = r.of[ccsTable.TableKey, "UseGlobal"].FetchBool();
                    string svcId = r.of[ccsTable.TableKey, "RecId"].GetString();
                    bool? isServiceActive = r.of[ccsTable.TableKey, "Active"].FetchBool();

                    string type = r.of[ccTable.TableKey, "Type"].GetString();
                    // A common connection counts as active only when its own Active flag is true
                    // and the joined integration is published; a missing integration yields a null
                    // Published flag and so false.
                    bool isChildActive = isActive == true && isPublished == true;
                    // Request-type common connections have no integration, so for them only the
                    // Active flag decides.
                    if (type.Equals("Request"))  //request will not have integration
                        isChildActive = isActive == true;
                    // The service timestamp is reported only when the setting row has
                    // LatestJsonData and a LastModDateTime; otherwise DateTime.MinValue is
                    // returned.
                    DateTime ldt = DateTime.MinValue;
                    DateTime? oldT = r.of[ccsTable.TableKey, "LastModDateTime"].FetchDateTime();
                    if (!string.IsNullOrEmpty(r.of[ccsTable.TableKey, "LatestJsonData"]) && oldT != null)
                    {
                        ldt = oldT.Value;
                    }

                    CommonConnectionGridInfo info = new CommonConnectionGridInfo
                    {
                        RecId = r.of[ccTable.TableKey, "RecId"].GetString(),
                        IsChild = false,
                        HasChild = !string.IsNullOrEmpty(svcId),
                        Type = type,
                        IntegrationName = r.of[ccTable.TableKey, "Name"].GetString(),
                        Description = r.of[ccTable.TableKey, "Description"].GetString(),
                        IsActive = isChildActive,
                        ResponseXml = r.of[ccTable.TableKey, "ResponseXml"].GetString(),

                        ServiceId = svcId,
                        ServiceName = r.of[ccsTable.TableKey, "Name"].GetString(),
                        ServiceAddress = r.of[ccsTable.TableKey, "Address"].GetString(),
                        IsInternal = isInternal == true,
                        Login = r.of[ccsTable.TableKey, "Login"].GetString(),
                        UseGlobal = useGlobal == true,

                        ConnId = r.of[icTable.TableKey, "RecId"].GetString(),
                        Script = r.of[icTable.TableKey, "XSLT"].GetString(),

                        IntId = r.of[intTable.TableKey, "RecId"].GetString(),
                        IsServiceActive = isServiceActive == true,
                        LastModDateTime = ldt
                    };
                    items.Add(info);
                }

                // Marks every record after the first of each RecId run as a child. For rows with
                // RecIds A, A, B the flags become false, true, false. This only groups adjacent
                // records, so it depends on the RecId ordering added to the query.
                string current_id = string.Empty;
                foreach (CommonConnectionGridInfo item in items)
                {
                    if (item.RecId.Equals(current_id))
                    {
                        item.IsChild = true;
                    }
                    else
                    {
                        current_id = item.RecId;
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Lookup by name always includes the password field.
        /// </summary>
        public static CommonServiceInfo getCommonServiceInfoByName(string name, ISessionContext context)
        {
            return getCommonServiceInfo(string.Empty, name, PasswordFieldBehavior.Include, context);
        }

        /// <summary>
        /// The password is excluded only when the service does not use the global constant and the
        /// caller passes getPassword false; the other two branches both include it.
        /// </summary>
        public static CommonServiceInfo getCommonServiceInfoById(string id, ISessionContext context, bool getPassword = true)
        {
            PasswordFieldBehavior getFlag = PasswordFieldBehavior.Include;
            if (useGlobalConstant(id, context))
                getFlag = PasswordFieldBehavior.Include;
            else if (getPassword)
                getFlag = PasswordFieldBehavior.Include;
            else
                getFlag = PasswordFieldBehavior.Exclude;

            return getCommonServiceInfo(id, string.Empty, getFlag, context);
        }

        /// <summary>
        /// Returns the first repository entry with that name, or a new empty CommonRepositoryInfo
        /// when the list is empty.
        /// </summary>
        public static CommonRepositoryInfo getCommonRepositoryByName(ISessionContext context, string name)
        {
            var items = getCommonRepository(context, "", name);
            if (!items.Any())
            {
                return new CommonRepositoryInfo();
            }

            return items[0];
        }

        /// <summary>
        /// All connections, unfiltered by type, with the password field excluded.
        /// </summary>
        public static List<ConnectionInfo> getConnections(ISessionContext context)
        {
            return getConnections(context, string.Empty, PasswordFieldBehavior.Exclude);
        }

        /// <summary>
        /// Filters connections by type using case-insensitive substring matches. An empty
        /// connectionType returns every connection. A type containing "Def_Export" is rewritten to
        /// the plain "Def" form and, unless it already names an adapter, an adapter form is also
        /// built by inserting "Adapter" before the first "Connection". For example,
        /// ...FooConnectionDef_Export gives ...FooConnectionDef and ...FooAdapterConnectionDef, and
        /// a record matching either is kept.
        /// </summary>
        public static List<ConnectionInfo> getConnections(ISessionContext context, string connectionType, PasswordFieldBehavior passwordFieldBehavior = PasswordFieldBehavior.Exclude)
        {
            List<ConnectionInfo> items = new List<ConnectionInfo>();

            ObjectTable connTable;
            ObjectQuery q = IntegrationHelper.createConnectionQuery(context, out connTable, passwordFieldBehavior);

            using (Connection connection = new Connection(context))
            {
                q.Connection = connection;

                var requestConnType = connectionType;
                // For an export request, records also need the isExport key in their Settings,
                // using the same substring test as the connection grid.
                var isExport = connectionType.Contains("Def_Export");
                if (isExport)
                {
                    connectionType = connectionType.Replace("Def_Export", "Def");
                    requestConnType = connectionType;
                    if (!connectionType.Contains("Adapter"))
                    {
                        int ind = connectionType.IndexOf("Connection", StringComparison.InvariantCultureIgnoreCase);
                        requestConnType = connectionType.Substring(0, ind) + "Adapter" + connectionType.Substring(ind);
                    }
                }
                foreach (Record r in q)
                {
                    // For non-export requests requestConnType equals connectionType, so the two
                    // Contains checks below are the same single test.
                    if (!string.IsNullOrEmpty(connectionType))
                    {
                        if (isExport)
                        {
                            var settings = r.of[connTable.TableKey, "Settings"].GetString();
                            if (string.IsNullOrEmpty(settings) || !settings.Contains("\"Key\":\"isExport\","))
                                continue;
                        }

                        var tmpType = r.of[connTable.TableKey, "Type"].GetString();
                        if (!tmpType.ToLower().Contains(connectionType.ToLower()) && !tmpType.ToLower().Contains(requestConnType.ToLower()))
                        {
                            continue;
                        }
                    }
                    var item = IntegrationHelper.readConnectionRecord(r, connTable);
                    // When passwords are requested, the stored password is cleared unless the
                    // Settings text is empty or contains the useGlobal true marker.
                    if (passwordFieldBehavior == PasswordFieldBehavior.Include)
                    {
                        string settings = r.of[connTable.TableKey, "Settings"].GetString();
                        if (!string.IsNullOrEmpty(settings) && !settings.Contains("\"Key\":\"useGlobal\",\"Value\":\"true\""))
                            item.Password = "";
                    }
                    items.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// Without a context only the type name is computed, and no target connection is ever
        /// created.
        /// </summary>
        public static string getTargetConnectionType(string connectionType)
        {
            return getTargetConnectionType(connectionType, null);
        }

        /// <summary>
        /// Maps a source connection type to the full type name of the connection that integrations
        /// of that source write into. Types in the adapter connection namespace are matched with
        /// Contains; the listed connection types must equal a type's FullName exactly; anything
        /// else gets the default target. targetName is only the display name used if a target
        /// connection has to be created.
        /// </summary>
        public static string getTargetConnectionType(string connectionType, ISessionContext context)
        {
            string target = typeof(BRADALINConnectionDef).FullName;
            string targetName = "BRADALIN DB";

            if (connectionType.Contains("BrideRa.Integration.Adapter.Connection"))
            {
                target = "BrideRa.Integration.Adapter.Connection.HeatAdapterConnectionDef";
                targetName = "HEAT DB";
            }
            else if (connectionType.Equals(typeof(SCCMConnectionDef).FullName) ||
                connectionType.Equals(typeof(DiscoveryConnectionDef).FullName) ||
                connectionType.Equals(typeof(EPMConnectionDef).FullName) ||
                connectionType.Equals(typeof(DeviceODataConnectionDef).FullName) ||
                connectionType.Equals(typeof(SpendIntelligenceODataConnectionDef).FullName) ||
                connectionType.Equals(typeof(SpendIntelligenceOutgoingODataConnectionDef).FullName))
            {
                target = typeof(FRSIMConnectionDef).FullName;
                targetName = "BRADALIN IM";
            }
            else if (connectionType.Equals(typeof(ODataConnectionDef).FullName) ||
                connectionType.Equals(typeof(RBVMODataConnectionDef).FullName))
            {
                target = typeof(FRSISMConnectionDef).FullName;
                targetName = "ISM Integration";
            }

            // With a context, this lookup can insert a connection: if none of the target type
            // exists, one is created with the display name, null settings and version 0, so later
            // lookups by type find it.
            if (context != null)
            {
                if (getConnectionId(target, context).Equals(string.Empty))
                {
                    //don't find the target connection, then create the target connection
                    createConnection(targetName, target, null, null, null, null, false, null, 0, null, context);
                }
            }
            return target;
        }

        /// <summary>
        /// Resolves the connection's stored type and maps it to its target, which can create the
        /// target connection as a side effect.
        /// </summary>
        private static string getTargetConnectionTypeById(string connectionId, ISessionContext context)
        {
            string connectionType = getConnectionType(connectionId, context);
            return getTargetConnectionType(connectionType, context);
        }

        /// <summary>
        /// Looks up the connection's own stored type and returns the id of a connection with that
        /// same type; the type is not passed through getTargetConnectionType.
        /// </summary>
        private static string getTargetConnectionId(string connectionId, ISessionContext context)
        {
            string type = getConnectionType(connectionId, context);
            return getConnectionId(type, context);
        }

        /// <summary>
        /// Public entry point that forwards all arguments unchanged to the shared update worker.
        /// </summary>
        public static void updateConnection(string connectionId, string connectionName, string serverName, string DBName, string login, string password, bool SSL, string settings, int version, string xslt, ISessionContext context)
        {
            updateConnectionWithCommon(connectionId, connectionName, serverName, DBName, login, password, SSL, settings, version, xslt, context);
        }

        /// <summary>
        /// The script is replaced only when replaceScript is true, and an empty old service name is
        /// passed.
        /// </summary>
        private static string updateConnectionFromCommonConnection(string commonId, string connectionName, ISessionContext context, bool replaceScript = false)
        { 
            return updateConnectionFromCommon(commonId, connectionName, context, replaceScript, "");
        }

        /// <summary>
        /// Service renames always replace the script and pass the old service name so the worker
        /// can match on it.
        /// </summary>
        private static string updateConnectionFromCommonService(string commonId, string oldServiceName, string serviceName, ISessionContext context)
        { 
            return updateConnectionFromCommon(commonId, serviceName, context, true, oldServiceName);
        }

        /// <summary>
        /// Always updates the common connection record first, passing active true. The linked
        /// connection and integration are updated only when integrationId is non-empty and not "0",
        /// the grid value for an unpublished integration. With an empty type their names get "_con"
        /// and "_job" suffixes, the script is replaced and the connection update result is
        /// returned; otherwise both are renamed to the common name and an empty string is returned.
        /// </summary>
        public static string updateCommonConnection(string id, string name, string description, string type, string responseXml, string integrationId, ISessionContext context)
        {
            updateCommonConnection(id, name, description, responseXml, true, context);

            string ret = string.Empty;
            if (!string.IsNullOrEmpty(integrationId) && !integrationId.Equals("0"))
            {
                if (string.IsNullOrEmpty(type))
                {
                    ret = updateConnectionFromCommonConnection(id, name + "_con", context, true);
                    updateIntegrationFromCommon(integrationId, name + "_job", context);
                }
                else
                {
                    updateConnectionFromCommonConnection(id, name, context);
                    updateIntegrationFromCommon(integrationId, name, context);
                }
            }

            return ret;
        }

        /// <summary>
        /// Changes only the active flag, passing empty strings for name, description and response
        /// XML.
        /// </summary>
        public static void updateCommonConnection(string id, bool active, ISessionContext context)
        {
            updateCommonConnection(id, string.Empty, string.Empty, string.Empty, active, context);
        }

        /// <summary>
        /// Passes no service info and an empty script, so only the activate flag is supplied to the
        /// worker.
        /// </summary>
        public static void ActivateCommonService(string serviceId, bool activateFlag, ISessionContext context)
        {
            updateCommonServiceCommon(serviceId, null, string.Empty, activateFlag, string.Empty, context);
        }

        /// <summary>
        /// Passes the script with active true and no service info.
        /// </summary>
        public static string updateCommonService(string serviceId, string script, ISessionContext context)
        {
            return updateCommonServiceCommon(serviceId, null, string.Empty, true, script, context);
        }

        /// <summary>
        /// Passes the service info and old name with active true and an empty script.
        /// </summary>
        public static string updateCommonService(string id, CommonServiceInfo serviceInfo, string oldServiceName, ISessionContext context)
        {
            return updateCommonServiceCommon(id, serviceInfo, oldServiceName, true, string.Empty, context);
        }

        /// <summary>
        /// Clones the given connection while linking the copy to the common connection id.
        /// </summary>
        private static string cloneConnectionFromCommon(string commonId, string connectionId, ISessionContext context)
        {
            return cloneConnection(connectionId, context, commonId);
        }

        /// <summary>
        /// Server, database, login, password and settings are left empty and SSL false; the new
        /// connection is linked to the common connection through commonId.
        /// </summary>
        public static string createConnectionFromCommon(string commonId, string connectionName, string connectionType, int version, string xslt, ISessionContext context)
        {
            return createConnection(connectionName, connectionType, string.Empty, string.Empty, string.Empty, string.Empty, false, string.Empty, version, xslt, commonId, context);
        }

        /// <summary>
        /// Same as the common-linked overload but with an empty common id, so the connection is not
        /// tied to a common connection.
        /// </summary>
        public static string createConnection(string connectionName, string connectionType, string serverName, string DBName, string login, string password, bool SSL, string settings, int version, string xslt, ISessionContext context)
        {
            return createConnection(connectionName, connectionType, serverName, DBName, login, password, SSL, settings, version, xslt, string.Empty, context);
        }

        /// <summary>
        /// Inserts a common connection that starts active and returns its new RecId, or an empty
        /// string when the insert does not affect exactly one row or throws.
        /// </summary>
        public static string createCommonConnection(string name, string description, string type, string responseXml, ISessionContext context)
        {
            string recId = "";
            using (Connection connection = new Connection(context))
            {
                ITransaction transaction = connection.StartTransaction();

                string loginId = context.LoginID();
                DateTime utcNowDt = DateTime.UtcNow;

                Insert insert = new Insert(commonConnectionTable) { Connection = connection };
                // The RecId is generated before the insert so the change-log state can be looked
                // up for the same object id.
                recId = ODB.NewGuid(context.ApplicationID());
                var dataAccess = new DataAccess();
                var changeLogState = ChangeLogHelper.IsChangeLogRequired(context, "insert", recId, commonConnectionTable + "#");

                insert.SetValue("RecId", recId);
                insert.SetValue("Type", type);
                insert.SetValue("Name", name);
                insert.SetValue("Description", description);
                // ResponseXml is written only when non-empty, so otherwise the column keeps its
                // database default.
                if (!string.IsNullOrEmpty(responseXml))
                {
                    insert.SetValue("ResponseXml", responseXml);
                }
                insert.SetValue("Active", true);

                insert.SetValue("CreatedBy", loginId);
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("CreatedDateTime", utcNowDt);
                insert.SetValue("LastModDateTime", utcNowDt);

                try
                {
                    // Any row count other than one rolls the transaction back, so nothing is
                    // committed.
                    if (insert.Execute() != 1)
                    {
                        transaction.Rollback();
                        return "";//Let the caller handle unsucessfuly operation
                    }
                    transaction.Commit();

                    // NewXml is read back from the committed row only when logging is required;
                    // LogChangeLog is called in either case with the state as computed.
                    if (changeLogState.ToLog) changeLogState.NewXml = dataAccess.Get(connection, changeLogState.Bo, changeLogState.ObjectId);
                    ChangeLogger.LogChangeLog(context, connection, changeLogState);
                }
                catch (Exception)
                {
                    transaction.Rollback();
                    return "";//Let the caller handle unsucessfuly operation
                }
            }

            return recId;
        }

        /// <summary>
        /// Inserts a service setting row as a child of the common connection through
        /// ParentLink_RecID and ParentLink_Category and returns its RecId, or an empty string on
        /// failure. It starts active. Description, LatestJsonData, Script, ResponseXml and Type are
        /// written only when non-empty.
        /// </summary>
        public static string createCommonService(string commonId, CommonServiceInfo serviceInfo, ISessionContext context)
        {
            string recId = "";
            using (Connection connection = new Connection(context))
            {
                ITransaction transaction = connection.StartTransaction();

                string loginId = context.LoginID();
                DateTime utcNowDt = DateTime.UtcNow;

                Insert insert = new Insert(commonConnectionSettingTable) { Connection = connection };
                recId = ODB.NewGuid(context.ApplicationID());
                var dataAccess = new DataAccess();
                var changeLogState = ChangeLogHelper.IsChangeLogRequired(context, "insert", recId, commonConnectionSettingTable + "#");

                insert.SetValue("RecId", recId);
                insert.SetValue("Name", serviceInfo.Name);
                insert.SetValue("Address", serviceInfo.Address);
                insert.SetValue("IsInternal", serviceInfo.IsInternal);
                insert.SetValue("UseGlobal", serviceInfo.UseGlobal);

                insert.SetValue("CreatedBy", loginId);
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("CreatedDateTime", utcNowDt);
                insert.SetValue("LastModDateTime", utcNowDt);

                insert.SetValue("ParentLink_RecID", commonId);
                insert.SetValue("ParentLink_Category", commonConnectionTable);
                insert.SetValue("IsRequest", serviceInfo.IsRequest);
                insert.SetValue("Active", true);
                if (!string.IsNullOrEmpty(serviceInfo.Description))
                {
                    insert.SetValue("Description", serviceInfo.Description);
                }
                if (!string.IsNullOrEmpty(serviceInfo.LatestJsonData))
                {
                    insert.SetValue("LatestJsonData", serviceInfo.LatestJsonData);
                }
                if (!string.IsNullOrEmpty(serviceInfo.Script))
                {
                    insert.SetValue("Script", serviceInfo.Script);
                }

                if (!string.IsNullOrEmpty(serviceInfo.ResponseXml))
                {
                    insert.SetValue("ResponseXml", serviceInfo.ResponseXml);
                }

                if (!string.IsNullOrEmpty(serviceInfo.Type))
                {
                    insert.SetValue("Type", serviceInfo.Type);
                }

                try
                {
                    if (insert.Execute() != 1)
                    {
                        transaction.Rollback();
                        return "";//Let the caller handle unsucessfuly operation
                    }
                    transaction.Commit();

                    if (changeLogState.ToLog) changeLogState.NewXml = dataAccess.Get(connection, changeLogState.Bo, changeLogState.ObjectId);
                    ChangeLogger.LogChangeLog(context, connection, changeLogState);

                    // Credentials are stored after the commit by a separate call, and the call is
                    // skipped only when both login and password are empty.
                    if (!(string.IsNullOrEmpty(serviceInfo.Login) && string.IsNullOrEmpty(serviceInfo.Password)))
                        updateConnectionCredential(commonConnectionSettingTable, recId, serviceInfo.Login, serviceInfo.Password, context);
                }
                catch (Exception)
                {
                    transaction.Rollback();
                    return "";//Let the caller handle unsucessfuly operation
                }
            }

            return recId;
        }

        /// <summary>
        /// Inserts a repository entry with every field written as given, including null or empty
        /// values, and returns the RecId, or an empty string when the insert does not affect
        /// exactly one row.
        /// </summary>
        public static string createCommonRepository(CommonRepositoryInfo info, ISessionContext context)
        {
            string recId = "";
            using (Connection connection = new Connection(context))
            {
                ITransaction transaction = connection.StartTransaction();

                string loginId = context.LoginID();
                DateTime utcNowDt = DateTime.UtcNow;

                Insert insert = new Insert(commonRepositoryTable) { Connection = connection };
                recId = ODB.NewGuid(context.ApplicationID());
                var dataAccess = new DataAccess();
                var changeLogState = ChangeLogHelper.IsChangeLogRequired(context, "insert", recId, commonRepositoryTable + "#");

                insert.SetValue("RecId", recId);
                insert.SetValue("Name", info.Name);
                insert.SetValue("Type", info.Type);
                insert.SetValue("Module", info.Module);
                insert.SetValue("Reference", info.Reference);
                insert.SetValue("Description", info.Description);
                insert.SetValue("IsSystem", info.IsSystem);
                insert.SetValue("ContentType", info.ContentType);
                insert.SetValue("Content", info.Content);
                insert.SetValue("CreatedDateTime", utcNowDt);
                insert.SetValue("CreatedBy", loginId);
                insert.SetValue("LastModDateTime", utcNowDt);
                insert.SetValue("LastModBy", loginId);

                try
                {
                    if (insert.Execute() != 1)
                    {
                        transaction.Rollback();
                        return "";//Let the caller handle unsucessfuly operation
                    }
                    transaction.Commit();

                    if (changeLogState.ToLog) changeLogState.NewXml = dataAccess.Get(connection, changeLogState.Bo, changeLogState.ObjectId);
                    ChangeLogger.LogChangeLog(context, connection, changeLogState);
                }
                catch (Exception)
                {
                    transaction.Rollback();
                }
            }

            return recId;
        }

        /// <summary>
        /// Forwards to the shared integration update worker without the trailing flag that the
        /// common-driven update passes as true.
        /// </summary>
        public static void updateIntegration(string integrationId, string integrationSettings, string batchSize, string maxSize, string mappingDefinition, string Name, string connectionType, int version, ISessionContext context)
        {
            updateIntegrationWithCommon(integrationId, integrationSettings, batchSize, maxSize, mappingDefinition, Name, connectionType, version, context);
        }

        /// <summary>
        /// Only the name is meaningful here: settings, sizes, mapping and type are empty, version
        /// is 0 and the trailing flag is true.
        /// </summary>
        public static void updateIntegrationFromCommon(string integrationId, string Name, ISessionContext context)
        {
            updateIntegrationWithCommon(integrationId, string.Empty, string.Empty, string.Empty, string.Empty, Name, string.Empty, 0, context, true);
        }

        /// <summary>
        /// Inserts an integration linked to its source connection and to the resolved target
        /// connection, then one mapping row linked to the new integration, all on the same
        /// connection, and returns the integration RecId. isExport always starts at 0.
        /// </summary>
        public static string createIntegration(string connectionId, string integrationSettings, string batchSize, string maxSize, string mappingDefinition, string Name, int version, ISessionContext context)
        {
            string integrationRecId = "";
            using (Connection connection = new Connection(context))
            {
                string loginId = context.LoginID();
                DateTime utcNowDt = DateTime.UtcNow;

                Insert insert = new Insert(integrationTable) { Connection = connection };
                integrationRecId = ODB.NewGuid(context.ApplicationID());
                insert.SetValue("RecId", integrationRecId);
                insert.SetValue("Name", Name);
                insert.SetValue("BatchSize", batchSize);
                insert.SetValue("MaxSize", maxSize);
                insert.SetValue("Settings", integrationSettings);
                insert.SetValue("isExport", 0);

                insert.SetValue("ConnectionLink_RecID", connectionId);
                insert.SetValue("ConnectionLink_Category", connectionTable);

                insert.SetValue("CreatedBy", loginId);
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("CreatedDateTime", utcNowDt);
                insert.SetValue("LastModDateTime", utcNowDt);
                insert.SetValue("Version", version);

                // The target type is resolved before the integration row is executed. This can
                // create the target connection, which getConnectionId then resolves to the RecId
                // stored in TargetConnectionLink_RecID.
                string targetType = getTargetConnectionTypeById(connectionId, context);
                insert.SetValue("TargetConnectionLink_Category", connectionTable);
                insert.SetValue("TargetConnectionLink_RecID", getConnectionId(targetType, context));

                insert.Execute();

                string mappingRecId = "";

                Insert insert1 = new Insert(mappingTable) { Connection = connection };
                mappingRecId = ODB.NewGuid(context.ApplicationID());
                insert1.SetValue("RecId", mappingRecId);
                // MappingDefinition is written only when non-empty, unlike createMapping, which
                // always writes it.
                if (!string.IsNullOrEmpty(mappingDefinition))
                {
                    insert1.SetValue("MappingDefinition", mappingDefinition);
                }
                insert1.SetValue("IntegrationLink_RecID", integrationRecId);
                insert1.SetValue("IntegrationLink_Category", integrationTable);
                insert1.SetValue("CreatedBy", loginId);
                insert1.SetValue("LastModBy", context.LoginID());
                insert1.SetValue("CreatedDateTime", utcNowDt);
                insert1.SetValue("LastModDateTime", utcNowDt);
                insert1.Execute();

                // Change-log states for both new rows go into one dictionary keyed by RecId and
                // are logged in one call. NewXml for both rows is read when the integration's
                // state requires logging.
                var stateDict = new Dictionary<string, ChangeLogState>();
                var dataAccess = new DataAccess();
                var changeLogState = ChangeLogHelper.IsChangeLogRequired(context, "insert", integrationRecId, integrationTable + "#");
                stateDict.Add(integrationRecId, changeLogState);
                var changeLogState1 = ChangeLogHelper.IsChangeLogRequired(context, "insert", mappingRecId, mappingTable + "#");
                stateDict.Add(mappingRecId, changeLogState1);
                if (changeLogState.ToLog)
                {
                    changeLogState.NewXml = dataAccess.Get(connection, changeLogState.Bo, changeLogState.ObjectId);
                    changeLogState1.NewXml = dataAccess.Get(connection, changeLogState1.Bo, changeLogState1.ObjectId);
                }
                ChangeLogger.LogChangeLog(context, connection, stateDict);
            }

            return integrationRecId;
        }
        /// <summary>
        /// Inserts a single mapping row for an existing integration inside a transaction and
        /// returns its RecId, or an empty string when the insert does not affect exactly one row or
        /// throws.
        /// </summary>
        public static string createMapping(string mappingDefinition, string integrationId, ISessionContext context)
        {
            string mappingRecId = "";
            using (Connection connection = new Connection(context))
            {
                ITransaction transaction = connection.StartTransaction();
                string loginId = context.LoginID();
                DateTime utcNowDt = DateTime.UtcNow;

                Insert insert = new Insert(mappingTable) { Connection = connection };
                mappingRecId = ODB.NewGuid(context.ApplicationID());
                insert.SetValue("RecId", mappingRecId);
                insert.SetValue("MappingDefinition", mappingDefinition);
                insert.SetValue("IntegrationLink_RecID", integrationId);
                insert.SetValue("IntegrationLink_Category", integrationTable);
                insert.SetValue("CreatedBy", loginId);
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("CreatedDateTime", utcNowDt);
                insert.SetValue("LastModDateTime", utcNowDt);

                try
                {
                    if (insert.Execute() != 1)
                    {
                        transaction.Rollback();
                        return "";//Let the caller handle unsucessfuly operation
                    }

                    transaction.Commit();

                    // Unlike the create methods above, the change-log state here is computed after
                    // the commit.
                    var changeLogState = ChangeLogHelper.IsChangeLogRequired(context, "insert", mappingRecId, mappingTable + "#");
                    if (changeLogState.ToLog)
                    {
                        var dataAccess = new DataAccess();
                        changeLogState.NewXml = dataAccess.Get(connection, changeLogState.Bo, changeLogState.ObjectId);
                    }
                    ChangeLogger.LogChangeLog(context, connection, changeLogState);
                }
                catch (Exception)
                {
                    transaction.Rollback();
                    return "";//Let the caller handle unsucessfuly operation
                }
            }

            return mappingRecId;
        }

        /// <summary>
        /// Publishing passes true for the final flag to both calls, so the connection's integration
        /// link is always updated to true as well.
        /// </summary>
        public static void PublishIntegration(string integrationId, ISessionContext context)
        {
            PublishActivateIntegration(integrationId, context, false, true);
            updateConnectionIntegration(integrationId, context, true);
        }

        /// <summary>
        /// Activation passes the caller's flag to both calls, so deactivating also updates the
        /// connection link with false.
        /// </summary>
        public static void ActivateIntegration(string integrationId, bool activateFlag, ISessionContext context)
        {
            PublishActivateIntegration(integrationId, context, true, activateFlag);
            updateConnectionIntegration(integrationId, context, activateFlag);
        }

        /// <summary>
        /// Common-connection variants pass the same flag pairs as PublishIntegration and
        /// ActivateIntegration, with the common id added.
        /// </summary>
        public static void PublishIntegrationByCommonId(string commonId, string integrationId, ISessionContext context)
        {
            PublishActivateIntegrationByCommonId(commonId, integrationId, context, false, true);
        }

        public static void ActivateIntegrationByCommonId(string commonId, string integrationId, bool activateFlag, ISessionContext context)
        {
            PublishActivateIntegrationByCommonId(commonId, integrationId, context, true, activateFlag);
        }

        /// <summary>
        /// Queues an immediate run. A queue row with Status "Queued" is written for the
        /// integration, plus a history row linked to it through QueueLink_RecID that carries the
        /// source and mapping names. Both go in one transaction. A test run is marked by
        /// "BatchTest" in Comments. Returns the queue RecId, or an empty string when either insert
        /// affects no row or throws.
        /// </summary>
        public static string ScheduleNow(string integrationId, ISessionContext context, string sourceName, string mappingName, bool runTest)
        {
            string qRecId = "";
            using (Connection connection = new Connection(context))
            {
                ITransaction transaction = connection.StartTransaction();
                string loginId = context.LoginID();
                DateTime utcNowDt = DateTime.UtcNow;

                Insert insert = new Insert(QueueTable) { Connection = connection };
                qRecId = ODB.NewGuid(context.ApplicationID());
                insert.SetValue("RecId", qRecId);

                insert.SetValue("CreatedBy", loginId);
                insert.SetValue("CreatedDateTime", utcNowDt);
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("LastModDateTime", utcNowDt);
                insert.SetValue("Status", "Queued");
                insert.SetValue("IntegrationObjectRecID", integrationId);

                if (runTest)
                {
                    insert.SetValue("Comments", "BatchTest");
                }

                Insert insert1 = new Insert(HistoryTable) { Connection = connection };
                insert1.SetValue("RecId", ODB.NewGuid(context.ApplicationID()));

                insert1.SetValue("QueueLink_RecID", qRecId);

                insert1.SetValue("CreatedBy", loginId);
                insert1.SetValue("CreatedDateTime", utcNowDt);
                insert1.SetValue("LastModBy", context.LoginID());
                insert1.SetValue("LastModDateTime", utcNowDt);
                insert1.SetValue("QueueStatus", "Queued");
                insert1.SetValue("ConnectionName", mappingName);
                insert1.SetValue("SourceName", sourceName);

                try
                {
                    int nRow = insert.Execute();
                    // The history insert runs only after the queue insert affected a row; nRow
                    // then holds the history count, so a zero from either insert causes the
                    // rollback.
                    if (nRow >= 1)
                    {
                        nRow = insert1.Execute();
                    }

                    if (nRow < 1)
                    {
                        transaction.Rollback();
                        return "";//Let the caller handle unsucessfuly operation
                    }
                    transaction.Commit();
                }
                catch (Exception)
                {
                    transaction.Rollback();
                    return "";//Let the caller handle unsucessfuly operation
                }
            }

            return qRecId;
        }
        /// <summary>
        /// Schedule dropdown items ordered by name. The caller's connection is used as given and is
        /// not opened or disposed here.
        /// </summary>
        public static List<DropdownItem> GetSchedules(IConnection conn)
        {
            List<DropdownItem> items = new List<DropdownItem>();

            Query q = new Query();
            q.Connection = conn;

            q.AddTable(new QuerySyntax.Table(ScheduleTable, "t"));
            q.AddFields("t.RecId", "t.Name");

            q.AddOrderBy(r => r.tf["Name"]);
            foreach (Record r in q)
            {
                items.Add(new DropdownItem
                {
                    RecId = r.tf["t.RecId"].GetString(),
                    Name = r.tf["t.Name"].GetString()
                });
            }

            return items;
        }

        /// <summary>
        /// Returns null, not an empty list, when no ids are given. The comma-separated ids are
        /// split without trimming. The SQL IN filter is repeated by an exact in-memory check, so a
        /// value such as "a, b" yields " b", which matches no RecId.
        /// </summary>
        public static List<ScheduleGridInfo> GetScheduleGrid(ISessionContext context, string scheduleIds)
        {
            if (scheduleIds == null || scheduleIds.Equals(string.Empty))
            {
                return null;
            }
            bool isValidScheduleIds = scheduleIds != null && !scheduleIds.Equals(string.Empty);
            string[] idList = null;
            if (isValidScheduleIds)
            {
                idList = scheduleIds.Split(new char[] { ',' });
            }

            List<ScheduleGridInfo> items = new List<ScheduleGridInfo>();

            ObjectQuery q = new ObjectQuery(context);

            ObjectTable schTable = q.AddTable(ScheduleTable + "#");
            q.AddFields(schTable.TableKey, "RecId", "Name", "ScheduleEntryType", "StartTime", "EndTime", "AllDayEvent", "StartDate", "EndDate", "NoEndDate");
            if (isValidScheduleIds)
            {
                q.AddWhere(r => SQLFunctions.In(r.of[schTable.TableKey, "RecId"], idList));
            }

            using (Connection connection = new Connection(context))
            {
                q.Connection = connection;
                foreach (Record r in q)
                {
                    string schId = r.of[schTable.TableKey, "RecId"].GetString();
                    if (isValidScheduleIds && !idList.Contains(schId))
                    {
                        continue;
                    }
                    string schType = r.of[schTable.TableKey, "ScheduleEntryType"].GetString();
                    bool isNoEndTime = false;
                    // The _SDT_ and _EDT_ placeholders are put into the text as they stand and are
                    // not replaced with times here.
                    string schTime = "Start: _SDT_";
                    bool? isAllDayEvent = r.of[schTable.TableKey, "AllDayEvent"].FetchBool();
                    // All-day events show no end-time line. Otherwise an empty EndTime gives "No
                    // End Time" and sets isNoEndTime, which later avoids casting the empty value.
                    if (isAllDayEvent == true)
                    {
                        schTime += "<br>All Day Event";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(r.of[schTable.TableKey, "EndTime"].GetString()))
                        {
                            schTime += "<br>End: _EDT_";
                        }
                        else
                        {
                            schTime += "<br>No End Time";
                            isNoEndTime = true;
                        }
                    }

                    string schDate = "Start: ";
                    // StartDate is converted with ToLocalTime, so the shown date depends on the
                    // server's time zone and its short date format on the current culture.
                    schDate += ((DateTime)r.of[schTable.TableKey, "StartDate"]).ToLocalTime().ToShortDateString();
                    bool? isNoEndDate = r.of[schTable.TableKey, "NoEndDate"].FetchBool();
                    // With NoEndDate the text says so. Otherwise the end date is appended only
                    // when present, so a schedule with neither shows only its start line.
                    if (isNoEndDate == true)
                    {
                        schDate += "<br>No End Date";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(r.of[schTable.TableKey, "EndDate"].GetString()))
                        {
                            schDate += "<br>End: " + ((DateTime)r.of[schTable.TableKey, "EndDate"]).ToLocalTime().ToShortDateString();
                        }
                    }

                    ScheduleGridInfo info = new ScheduleGridInfo
                    {
                        RecId = schId,
                        Name = r.of[schTable.TableKey, "Name"].GetString(),
                        Type = schType,
                        SchTime = schTime,
                        SchDate = schDate,
                        Description = ScheduleService.GetScheduleDescription(context, schId, schType),
                        StartTime = (DateTime)r.of[schTable.TableKey, "StartTime"],
                        EndTime = isNoEndTime ? DateTime.MinValue : (DateTime)r.of[schTable.TableKey, "EndTime"]
                    };
                    items.Add(info);
                }
            }

            return items;
        }

        /// <summary>
        /// Forwards with the trailing flag set to true.
        /// </summary>
        public static void SaveUploadFile(string connectionId, byte[] fileBytes, ISessionContext context)
        {
            SaveUploadFile(connectionId, fileBytes, context, true);
        }

        /// <summary>
        /// Tests a remote host connection and returns "Success" or an error text in which a '|'
        /// separates the headline from the detail. The host, port, certificate options, timeout, ID
        /// and PW are joined with commas into the script parameters. Host validation runs first,
        /// and a name that cannot be resolved is reported before the integration service is
        /// contacted.
        /// </summary>
        public static string TestRemoteConnection(RemoteConnectionDef ConnectionDef, string sessionKey)
        {
            ScriptResultDef scriptResult = new ScriptResultDef();

            string parms = ConnectionDef.RemoteHost + "," + ConnectionDef.PortNumber + "," +
                                        ConnectionDef.SSL + "," + ConnectionDef.SelfSigned + "," + ConnectionDef.MismatchedName + "," + ConnectionDef.BypassRevocation + "," +
                                        ConnectionDef.TimeoutSync + "," +
                                        ConnectionDef.ID + "," + ConnectionDef.PW;
            ScriptDef script = new ScriptDef(ConnectionDef.TenantID, string.Empty, string.Empty, string.Empty, "777", ScriptDef.Mode.Job, true, "Test Connection", parms);
            try
            {
                // ValidateRemoteServer resolves the host through DNS, and a failed lookup throws,
                // which is reported by the catch below as an unreachable host.
                if (!ValidateRemoteServer(ConnectionDef.TenantID, ConnectionDef.RemoteHost))
                {
                    return "This server cannot be used as Remote Host.|Server is in the Blocked Lists (TrustedIP, WebServers, DBServers, ReportServer, RemoteHostBlockedList). Please contact System Administrator for help.";
                }
            }
            catch (Exception e1)
            {
                return "Could not access Remote Host. Check if name is correct.|" + e1.Message;
            }
            try
            {
                // Errors raised inside the script come back in scriptResult.Exception and are
                // returned with a "[svc]" prefix rather than thrown.
                new IntegrationServiceClient().ExecuteScript(sessionKey, script, ref scriptResult);

                if (scriptResult.Exception != null)
                    return "[svc]" + scriptResult.Exception.Message;
                else
                    return "Success";
            }
            catch (Exception ex)
            {
                // Order matters: FaultException derives from CommunicationException, so it must be
                // tested first or every fault would be reported as a communication error.
                if (ex is TimeoutException)
                    return string.Format("A timeout error occurred|{0}", ex.Message);
                else if (ex is FaultException)
                    return string.Format("A fault exception occurred|{0}", ex.Message);
                else if (ex is CommunicationException)
                    return string.Format("A communication error occurred. Integration Service is not available or not ready|{0}", ex.Message);
                else
                    return S._S("Error|{0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the host may be used. A per-tenant bypass in central configuration
        /// allows any host, and an empty host is refused. Otherwise the host is refused when its
        /// name, its DNS-resolved host name or any resolved address matches an entry in the
        /// configured server list.
        /// </summary>
        public static bool ValidateRemoteServer(string tenantId, string remoteHost)
        {
            var cfg = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();

            if (cfg.BypassRemoteHostExecution(tenantId))
                return true;

            if (string.IsNullOrEmpty(remoteHost))
                return false;

            string[] servers = cfg.GetServers();

            // DNS Name?
            if (servers.Any(item => item.ToLower() == remoteHost.ToLower()))
                return false;

            // IP Address?
            IPHostEntry hostEntry = Dns.GetHostEntry(remoteHost);

            // Comparing the resolved host name also catches an alias or an address literal that
            // resolves to a listed server name.
            if (servers.Any(item => item.ToLower() == hostEntry.HostName.ToLower()))
                return false;

            // Addresses are compared as exact strings against the list entries, so a listed
            // address blocks any host name that resolves to it.
            foreach (IPAddress ip in hostEntry.AddressList)
                if (!string.IsNullOrEmpty(ip.ToString()) && servers.Any(item => item == ip.ToString()))
                    return false;

            return true;
        }
    }
}

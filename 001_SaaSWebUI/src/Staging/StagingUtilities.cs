/*
 * Static helpers for staging tenant metadata. They parse and rewrite SQL connection strings,
 * derive the target server, database and backup file names, build a session context for a staging
 * tenant, turn changed metadata rows into Insert objects, and answer per-table questions. Those
 * questions are answered from fixed dictionaries keyed by table name, plus a schema cache that is
 * filled on first use. The schema lookups (GetSchemaColumns and the three methods built on it)
 * open a Connection from the shared StagingTenantSessionContext, so that property should hold the
 * staging tenant's context before a table is first looked up. Table names not found in the
 * dictionaries fall back to "none" or false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.Web.UI;
using System.Web;
using System.Text.RegularExpressions;

using ServiceManager.Shared;
using DataLayer;
using ServiceManager.DataLayer.Contract;
using ServiceManager.Logging;
using ServiceManager.StandardizedMetadata;

namespace SaaS.WebUI.Staging {
    /// <summary>
    /// Holds only static members, so the lookup tables, the schema cache and the session context
    /// property are shared by every caller in the process.
    /// </summary>
    public class StagingUtilities {

        #region Private Properties

        /// <summary>
        /// Maps a table name to the name of its date column, read through
        /// getColumnRequiredForTable. "none" marks tables without one, and "ops" marks the two ops
        /// tables. Keys use the default case-sensitive comparer, so a name such as "frs_def_forms"
        /// is not found and yields "none".
        /// </summary>
        private static Dictionary<string, string> dateColumnRequiredForTable = new Dictionary<string, string>()
        {
            {"Frs_def_backup_tables","BackupDateTime"}, 
            {"Frs_def_businessrules","none"}, 
            {"Frs_def_counters","LastModified"}, 
            {"Frs_def_DashboardPart","LastModDateTime"}, 
            {"Frs_def_dashboards","LastModDateTime"}, 
            {"Frs_def_DBDashboardPart","LastModDateTime"}, 
            {"Frs_def_DBPartObjGrid","none"}, 
            {"Frs_def_default_dashboards","none"}, 
            {"Frs_def_escalation_clock_ctrl","LastModDateTime"}, 
            {"Frs_def_escalation_clock_state","LastModDateTime"}, 
            {"Frs_def_escalation_schedule","LastModDateTime"}, 
            {"Frs_def_escalation_setting","LastModDateTime"}, 
            {"Frs_def_forms","LastModified"}, 
            {"Frs_def_grids","LastModified"}, 
            {"Frs_def_groups","LastModified"}, 
            {"Frs_def_hours_of_operation","none"}, 
            {"Frs_def_metarevision","none"}, 
            {"Frs_def_metatypes","none"}, 
            {"Frs_def_object_matching","none"}, 
            {"Frs_def_quick_actions","LastModDateTime"}, 
            {"Frs_def_role_assignment","none"}, 
            {"Frs_def_rules","LastModified"}, 
            {"Frs_def_rulesoverride","LastModified"}, 
            {"Frs_def_searches","LastModDateTime"}, 
            {"Frs_def_tables","LastModified"}, 
            {"Frs_def_toolbars","none"}, 
            {"Frs_def_validation_lists","LastModDateTime"}, 
            {"Frs_def_workflow_definition","LastModDateTime"}, 
            {"Frs_def_workflow_type","LastModDateTime"}, 
            {"Frs_ops_metadata_history","ops"}, 
            {"Frs_ops_staging_history","ops"}
        };
        /// <summary>
        /// Maps a table name to the column that supplies the entity name of its rows, read through
        /// getEntityNameMappingColumnForTable. It uses the same "none" and "ops" markers and the
        /// same case-sensitive keys as the date column map.
        /// </summary>
        private static Dictionary<string, string> entityNameMappingColumnForTable = new Dictionary<string, string>()
        {
            {"Frs_def_backup_tables","none"}, 
            {"Frs_def_businessrules","Name"}, 
            {"Frs_def_counters","Name"}, 
            {"Frs_def_DashboardPart","none"}, 
            {"Frs_def_dashboards","none"}, 
            {"Frs_def_DBDashboardPart","none"}, 
            {"Frs_def_DBPartObjGrid","none"}, 
            {"Frs_def_default_dashboards","none"}, 
            {"Frs_def_escalation_clock_ctrl","none"}, 
            {"Frs_def_escalation_clock_state","none"}, 
            {"Frs_def_escalation_schedule","none"}, 
            {"Frs_def_escalation_setting","none"}, 
            {"Frs_def_forms","Name"}, 
            {"Frs_def_grids","Name"}, 
            {"Frs_def_groups","Name"}, 
            {"Frs_def_hours_of_operation","none"}, 
            {"Frs_def_metarevision","none"}, 
            {"Frs_def_metatypes","none"}, 
            {"Frs_def_object_matching","none"}, 
            {"Frs_def_quick_actions","Id"}, 
            {"Frs_def_role_assignment","none"}, 
            {"Frs_def_rules","TableRef"}, 
            {"Frs_def_rulesoverride","TableRef"}, 
            {"Frs_def_searches","none"}, 
            {"Frs_def_tables","TableRef"}, 
            {"Frs_def_toolbars","none"}, 
            {"Frs_def_validation_lists","none"}, 
            {"Frs_def_workflow_definition","none"}, 
            {"Frs_def_workflow_type","none"}, 
            {"Frs_ops_metadata_history","ops"}, 
            {"Frs_ops_staging_history","ops"}
        };
        /// <summary>
        /// Flags the tables treated as carrying a TableRef, read through checkForTableRefTable.
        /// Tables not listed here report false.
        /// </summary>
        private static Dictionary<string, bool> tablesWithTableRef = new Dictionary<string,bool>()
        {
            {"Frs_def_backup_tables",false}, 
            {"Frs_def_businessrules",true}, 
            {"Frs_def_counters",false}, 
            {"Frs_def_DashboardPart",false}, 
            {"Frs_def_dashboards",false}, 
            {"Frs_def_DBDashboardPart",false}, 
            {"Frs_def_DBPartObjGrid",false}, 
            {"Frs_def_default_dashboards",false}, 
            {"Frs_def_escalation_clock_ctrl",false}, 
            {"Frs_def_escalation_clock_state",false}, 
            {"Frs_def_escalation_schedule",false}, 
            {"Frs_def_escalation_setting",false}, 
            {"Frs_def_forms",true}, 
            {"Frs_def_grids",true}, 
            {"Frs_def_groups",false}, 
            {"Frs_def_hours_of_operation",false}, 
            {"Frs_def_metarevision",false}, 
            {"Frs_def_metatypes",false}, 
            {"Frs_def_object_matching",false}, 
            {"Frs_def_quick_actions",false}, 
            {"Frs_def_role_assignment",false}, 
            {"Frs_def_rules",true}, 
            {"Frs_def_rulesoverride",true}, 
            {"Frs_def_searches",false}, 
            {"Frs_def_tables",true}, 
            {"Frs_def_toolbars",false}, 
            {"Frs_def_validation_lists",true}, 
            {"Frs_def_workflow_definition",false}, 
            {"Frs_def_workflow_type",false}, 
            {"Frs_ops_metadata_history",false}, 
            {"Frs_ops_staging_history",false}
        };
        /// <summary>
        /// used to determine if methods to pull tables or query on the passed in table are supported before anything is done with the table
        /// </summary>
        private static Dictionary<string, bool> tablesImplementedForStagingActions = new Dictionary<string, bool>()
        {
            {"Frs_def_backup_tables",false}, 
            {"Frs_def_businessrules",true}, 
            {"Frs_def_counters",true}, 
            {"Frs_def_DashboardPart",false}, 
            {"Frs_def_dashboards",false}, 
            {"Frs_def_DBDashboardPart",false}, 
            {"Frs_def_DBPartObjGrid",false}, 
            {"Frs_def_default_dashboards",false}, 
            {"Frs_def_escalation_clock_ctrl",false}, 
            {"Frs_def_escalation_clock_state",false}, 
            {"Frs_def_escalation_schedule",false}, 
            {"Frs_def_escalation_setting",false}, 
            {"Frs_def_forms",true}, 
            {"Frs_def_grids",true}, 
            {"Frs_def_groups",true}, 
            {"Frs_def_hours_of_operation",false}, 
            {"Frs_def_metarevision",false}, 
            {"Frs_def_metatypes",false}, 
            {"Frs_def_object_matching",false}, 
            {"Frs_def_quick_actions",true}, 
            {"Frs_def_role_assignment",false}, 
            {"Frs_def_rules",true}, 
            {"Frs_def_rulesoverride",true}, 
            {"Frs_def_searches",false}, 
            {"Frs_def_tables",true}, 
            {"Frs_def_toolbars",false}, 
            {"Frs_def_validation_lists",false}, 
            {"Frs_def_workflow_definition",false}, 
            {"Frs_def_workflow_type",false}, 
            {"Frs_ops_metadata_history",true}, 
            {"Frs_ops_staging_history",true}

        };

        /// <summary>
        /// Schema cache keyed by table name. Each entry is one string[] per column: {column name,
        /// empty string, SQL type, nullable as "True"/"False"}. Entries are only ever added, so a
        /// table's schema is read from the database once per process and later schema changes are
        /// not seen.
        /// </summary>
        private static Dictionary<string, List<string[]>> columnSchemaPerTable = new Dictionary<string, List<string[]>>();

        #endregion


        #region Properties

        /// <summary>
        /// Process-wide session context used by GetSchemaColumns to open its connection.
        /// createStagingTenantSessionContext returns a new context but does not assign it here, so
        /// the caller must set it.
        /// </summary>
        internal static ISessionContext StagingTenantSessionContext { get; set; }

        #endregion



        #region Static Methods

        /// <summary>
        /// take database connection string parts and put them in a dictionary keyed by the lower-cased keyword.
        /// the below expects the standard way of writing each keyword=value chunk in between semi-colons.
        /// </summary>
        /// <param name="ConnectionStringToParse"></param>
        internal static Dictionary<string, object> GetConnStringParts(string ConnectionStringToParse) {
            // Keys are the lower-cased keywords and values are kept exactly as written. For
            // example, "Data Source=srv;Initial Catalog=Db;" gives {"data source":"srv","initial
            // catalog":"Db"}. Spaces around keywords are not trimmed, so "a=1; b=2" gives the key
            // " b".
            Dictionary<string, object> stagingConnectionStringParts = new Dictionary<string, object>();

            //check for ending semi-colon, prevent unneccessary empty pair.
            if (ConnectionStringToParse.EndsWith(";")) {
                // Only one trailing semicolon is removed. Any empty chunk left over after that
                // reaches the split below.
                ConnectionStringToParse = ConnectionStringToParse.Substring(0, ConnectionStringToParse.Length - 1);
            }

            string[] tempConnStringPartPairs = ConnectionStringToParse.Split(';');

            foreach (string tempConnStringPartPair in tempConnStringPartPairs) {
                // A limit of 2 keeps any further '=' inside the value, so "Password=a=b" yields
                // "a=b". A chunk with no '=' produces a one-element array, and reading index 1
                // then throws IndexOutOfRangeException.
                string[] tempConnStringPart = tempConnStringPartPair.Split(new char[] { '=' }, 2);
                // Dictionary.Add throws ArgumentException when a keyword appears twice, even when
                // the two differ only in case, because keys are lower-cased first.
                stagingConnectionStringParts.Add(tempConnStringPart[0].ToLower(), tempConnStringPart[1]);
            }

            return stagingConnectionStringParts;
        }


        /// <summary>
        /// Replaces "Integrated Security=false" (any letter case, but exactly this spacing) with
        /// true, points the Initial Catalog value at ConfigDB, and then cuts out the User ID and
        /// Password pairs. Example: "Data Source=s;Initial Catalog=Prod;User ID=u;Password=p"
        /// becomes "Data Source=s;Initial Catalog=ConfigDB;". The trailing semicolon stays because
        /// the final pair had none of its own.
        /// </summary>
        internal static string turnOnIntegratedSecurity(string integratedEqualsFalse) {
            //remove user and password keywords and values from connection string, change integrated security keyword to true from false and point the initial catalog at ConfigDB
            string connStringWithIntegratedSecurityTrue = Regex.Replace(integratedEqualsFalse, "Integrated Security=false", "Integrated Security=true", RegexOptions.IgnoreCase);

            // Searches run on a lower-cased copy so the keywords match in any case. ToLower keeps
            // the length, so every index found in the copy also points at the same character in
            // the original string.
            string lowerCasedConnString = connStringWithIntegratedSecurityTrue.ToLower();
            int indexOfInitialCatalog = lowerCasedConnString.IndexOf("initial catalog");
            if (indexOfInitialCatalog != -1) {
                int indexOfEndOfInitialCatalogPair = lowerCasedConnString.IndexOf(';', indexOfInitialCatalog);
                if (indexOfEndOfInitialCatalogPair == -1) {
                    // When the catalog pair is last, its end is the string length, so the
                    // Substring on the following lines appends nothing after "ConfigDB".
                    indexOfEndOfInitialCatalogPair = lowerCasedConnString.Length;
                }
                // Assumes the keyword is written exactly as "Initial Catalog=" with no spaces
                // around '='. The value is then taken to start 16 characters after the keyword.
                int indexOfInitialCatalogValue = indexOfInitialCatalog + "Initial Catalog=".Length;
                string initialCatalogPairCleared = connStringWithIntegratedSecurityTrue.Substring(0, indexOfInitialCatalogValue) + "ConfigDB";
                // The remainder starts at the ';' that ended the old value, so the separator
                // before the next pair is kept.
                connStringWithIntegratedSecurityTrue = initialCatalogPairCleared + connStringWithIntegratedSecurityTrue.Substring(indexOfEndOfInitialCatalogPair);
                // The lower-cased copy is rebuilt after each edit, because the lengths have
                // changed and the next search must use fresh indices.
                lowerCasedConnString = connStringWithIntegratedSecurityTrue.ToLower();
            }

            int indexOfUserId = lowerCasedConnString.IndexOf("user id");
            if (indexOfUserId != -1) {
                int indexOfEndOfUserIdPair = lowerCasedConnString.IndexOf(';', indexOfUserId);
                if (indexOfEndOfUserIdPair == -1) {
                    // Length - 1 is used here, unlike the catalog case, because the cut below
                    // skips end + 1. This way a final pair with no ';' removes the rest of the
                    // string.
                    indexOfEndOfUserIdPair = lowerCasedConnString.Length - 1;
                }
                // Removes the keyword, its value and the following ';'. For example, "x;User
                // ID=u;Password=p" becomes "x;Password=p".
                connStringWithIntegratedSecurityTrue = connStringWithIntegratedSecurityTrue.Substring(0, indexOfUserId) + connStringWithIntegratedSecurityTrue.Substring(indexOfEndOfUserIdPair + 1);
                lowerCasedConnString = connStringWithIntegratedSecurityTrue.ToLower();
            }

            int indexOfPassword = lowerCasedConnString.IndexOf("password");
            if (indexOfPassword != -1) {
                int indexOfEndOfPasswordPair = lowerCasedConnString.IndexOf(';', indexOfPassword);
                if (indexOfEndOfPasswordPair == -1) {
                    indexOfEndOfPasswordPair = lowerCasedConnString.Length - 1;
                }
                // Same cut as for User ID. Only the first occurrence of "password" is removed.
                connStringWithIntegratedSecurityTrue = connStringWithIntegratedSecurityTrue.Substring(0, indexOfPassword) + connStringWithIntegratedSecurityTrue.Substring(indexOfEndOfPasswordPair + 1);
                lowerCasedConnString = connStringWithIntegratedSecurityTrue.ToLower();
            }

            return connStringWithIntegratedSecurityTrue;
        }


        /// <summary>
        /// The target wins unless it equals the empty string, so "" with source "sql01" gives
        /// "sql01". A null target is not empty, so null is returned as it is.
        /// </summary>
        internal static string setTargetServerName(string targetServerName, string sourceServerName) {
            string serverToRestoreTo = string.Empty;
            if (targetServerName != string.Empty) {
                serverToRestoreTo = targetServerName;
            }
            else {
                serverToRestoreTo = sourceServerName;
            }
            return serverToRestoreTo;
        }


        /// <summary>
        /// An empty target derives the name from the source, so "Sales" gives "Sales_staging".
        /// fixTenantUrl strips this same suffix from tenant URLs. A null target is returned
        /// unchanged.
        /// </summary>
        internal static string setTargetDBName(string targetDBName, string sourceDBName) {
            string targetDatabaseName = string.Empty;
            if (targetDBName != string.Empty) {
                targetDatabaseName = targetDBName;
            }
            else {
                targetDatabaseName = sourceDBName + "_staging";
            }
            return targetDatabaseName;
        }


        /// <summary>
        /// Adds a backslash when the directory lacks one, so "D:\Backups" and "Sales" give
        /// "D:\Backups\Sales_backup.bak". Reassigning backupDirectory changes only the local copy.
        /// </summary>
        internal static string setBackupFileName(string backupDirectory, string sourceDBName) {
            // instantiate variables
            string backupFileName = string.Empty;

            //create filename format for backup file
            if (!backupDirectory.EndsWith("\\")) {
                backupDirectory = backupDirectory + "\\";
            }
            backupFileName = backupDirectory + sourceDBName + "_backup.bak";
            return backupFileName;

        }


        internal static string getCurrentUser(ISessionContext stagingSessionContext) {
            // Returns the login ID of the context passed in, which need not be
            // StagingTenantSessionContext.
            return stagingSessionContext.LoginID();
        }


        /// <summary>
        /// Authenticates the staging tenant URL through the management API with impersonation off,
        /// converts the current System.Web HttpContext to an ASP.NET Core HttpContext, and wraps
        /// both in a SessionContext. HttpContext.Current is only set while a System.Web request is
        /// being handled, so this belongs on a request thread.
        /// </summary>
        internal static ISessionContext createStagingTenantSessionContext(string stagingTenantUrl) {
            bool impersonate = false;
            String stagingUrl = stagingTenantUrl;
            DataLayer.SessionInfo stagingSessionInfo = Management.ManagementInstance.AuthenticateAPI(stagingUrl, impersonate);
            Microsoft.AspNetCore.Http.HttpContext httpContextObject = Context.ContextConverter.Convert(HttpContext.Current);

            return new SaaS.WebUI.SessionContext(stagingSessionInfo, httpContextObject);
        }


        /// <summary>
        /// Strips a trailing "_staging", so "acme_staging" gives "acme". Empty strings and URLs
        /// without the suffix come back unchanged. The suffix match is case-sensitive, and a null
        /// URL passes the empty check and then throws on EndsWith.
        /// </summary>
        internal static string fixTenantUrl(string tenantUrl) {
            string String = tenantUrl;
            // get staging tenant url without _staging
            if (tenantUrl != string.Empty) {
                if (tenantUrl.EndsWith("_staging")) {
                    String = tenantUrl.Substring(0, (tenantUrl.Length - "_staging".Length));
                }
            }
            return String;
        }


        /// <summary>
        /// Casts the row object to data.FrsDefRules, which throws InvalidCastException for any
        /// other type, and copies its seven columns by name into an Insert for the row's TableName.
        /// Only LastModified is parsed, into a DateTime. The catch rethrows unchanged, so every
        /// failure reaches the caller with its original stack.
        /// </summary>
        internal static Insert convertRulesTableObjectToInsert(data.ChangedMetaDataRow changedRowToInsert) {
            Insert singleStagedRowInsert = new Insert(changedRowToInsert.TableName);
            try {
                data.FrsDefRules tableObjectToInsert = (data.FrsDefRules)changedRowToInsert.TableObject;

                singleStagedRowInsert.Values.Add("TableRef", tableObjectToInsert.TableRef.DbColumnValue);
                singleStagedRowInsert.Values.Add("DefinitionKind", tableObjectToInsert.DefinitionKind.DbColumnValue);
                singleStagedRowInsert.Values.Add("Definition", tableObjectToInsert.Definition.DbColumnValue);
                singleStagedRowInsert.Values.Add("LastModified", Convert.ToDateTime(tableObjectToInsert.LastModified.DbColumnValue));
                singleStagedRowInsert.Values.Add("ModifiedBy", tableObjectToInsert.ModifiedBy.DbColumnValue);
                singleStagedRowInsert.Values.Add("Revision", tableObjectToInsert.Revision.DbColumnValue);
                singleStagedRowInsert.Values.Add("MergedFrom", tableObjectToInsert.MergedFrom.DbColumnValue);

            }
            catch (Exception) {
                throw;
            }

            return singleStagedRowInsert;
        }



        /// <summary>
        /// maps each column of a changed tables row onto the insert by name, as the insert cannot be built from the row object without knowing
        /// which class/table the row belongs to.
        /// </summary>
        /// <param name="changedRowToInsert"></param>
        /// <returns></returns>
        internal static Insert convertTablesTableObjectToInsert(data.ChangedMetaDataRow changedRowToInsert) {
            // Same pattern as the rules conversion, for data.FrsDefTables with eleven columns.
            // isSystem is parsed into a bool with Convert.ToBoolean, which accepts only
            // "True"/"False" in any case, and LastModified is parsed into a DateTime.
            Insert singleStagedRowInsert = new Insert(changedRowToInsert.TableName);
            try {
                data.FrsDefTables tableObjectToInsert = (data.FrsDefTables)changedRowToInsert.TableObject;

                singleStagedRowInsert.Values.Add("DesignerName", tableObjectToInsert.DesignerName.DbColumnValue);
                singleStagedRowInsert.Values.Add("TableName", tableObjectToInsert.TableName.DbColumnValue);
                singleStagedRowInsert.Values.Add("TableRef", tableObjectToInsert.TableRef.DbColumnValue);
                singleStagedRowInsert.Values.Add("DisplayName", tableObjectToInsert.DisplayName.DbColumnValue);
                singleStagedRowInsert.Values.Add("isSystem", Convert.ToBoolean(tableObjectToInsert.IsSystem.DbColumnValue));
                singleStagedRowInsert.Values.Add("DefinitionKind", tableObjectToInsert.DefinitionKind.DbColumnValue);
                singleStagedRowInsert.Values.Add("Definition", tableObjectToInsert.Definition.DbColumnValue);
                singleStagedRowInsert.Values.Add("LastModified", Convert.ToDateTime(tableObjectToInsert.LastModified.DbColumnValue));
                singleStagedRowInsert.Values.Add("ModifiedBy", tableObjectToInsert.ModifiedBy.DbColumnValue);
                singleStagedRowInsert.Values.Add("Revision", tableObjectToInsert.Revision.DbColumnValue);
                singleStagedRowInsert.Values.Add("MergedFrom", tableObjectToInsert.MergedFrom.DbColumnValue);

            }
            catch (Exception) {
                throw;
            }

            return singleStagedRowInsert;
        }


        /// <summary>
        /// When deserializing, the column object being constructed using the staging schema to hold the data received keeps the schemas sqldbtype varchar, text, ntext in the DBColumnType value, however
        /// we have to do equality checks against the Db object path when inserting the columns (we can do it the other way around, but would still need to convert the types one way or the other to do equality checks)
        /// so this converts the received object SqlDBType string to a string that can be checked against. The method can also be used to convert the Db object instance - the argument passed to it is just a string
        /// </summary>
        /// <param name="columnType"></param>
        /// <returns></returns>
        internal static string convertTextTypesToVarchar(string columnType) {
            // Matches by prefix, so "nvarchar(50)", "ntext" and "char(10)" all become "varchar",
            // while "int" is returned as it is. The match is case-sensitive, so "NVARCHAR" passes
            // through. A null type skips the pattern case and comes back as null.
            switch (columnType) {
                case string defaultCase when (defaultCase.StartsWith("nvarchar") || defaultCase.StartsWith("varchar") || defaultCase.StartsWith("ntext") || defaultCase.StartsWith("text") || defaultCase.StartsWith("nchar") || defaultCase.StartsWith("char")):
                    return "varchar";
                default:
                    return columnType;
            }
        }


        /// <summary>
        /// Builds the Insert for the row's TableName from a data.stagingTable, one value per
        /// column. The declared type is normalized first, so all text types are added as raw
        /// strings. bit, datetime and int values are parsed only when non-empty, and an empty or
        /// null value is added untouched. Columns of any other type are left out of the insert.
        /// </summary>
        internal static Insert convertAnyTableObjectToInsert(string tableName, data.ChangedMetaDataRow changedRowToInsert) {
            Insert singleStagedRowInsert = new Insert(changedRowToInsert.TableName);
            try {

                data.stagingTable writtenTable = (data.stagingTable)changedRowToInsert.TableObject;

                // loop through columns in the table object
                foreach (data.stagingColumn stagedTableColumn in writtenTable.StagingColumns) {
                    switch (StagingUtilities.convertTextTypesToVarchar(stagedTableColumn.DbColumnType)) {
                        case "varchar":
                            singleStagedRowInsert.Values.Add(stagedTableColumn.DbColumnName, stagedTableColumn.DbColumnValue);
                            break;
                        case "bit":
                            if (!String.IsNullOrEmpty(stagedTableColumn.DbColumnValue)) {
                                // Convert.ToBoolean accepts "True"/"False" only, so a stored "1"
                                // throws FormatException, which is rethrown below.
                                singleStagedRowInsert.Values.Add(stagedTableColumn.DbColumnName, Convert.ToBoolean(stagedTableColumn.DbColumnValue));
                            }
                            else {
                                singleStagedRowInsert.Values.Add(stagedTableColumn.DbColumnName, stagedTableColumn.DbColumnValue);
                            }
                            break;
                        case "datetime":
                            if (!String.IsNullOrEmpty(stagedTableColumn.DbColumnValue)) {
                                singleStagedRowInsert.Values.Add(stagedTableColumn.DbColumnName, Convert.ToDateTime(stagedTableColumn.DbColumnValue));
                            }
                            else {
                                singleStagedRowInsert.Values.Add(stagedTableColumn.DbColumnName, stagedTableColumn.DbColumnValue);
                            }
                            break;
                        case "int":
                            if (!String.IsNullOrEmpty(stagedTableColumn.DbColumnValue)) {
                                // A non-numeric or out-of-range value throws FormatException or
                                // OverflowException from Convert.ToInt32.
                                singleStagedRowInsert.Values.Add(stagedTableColumn.DbColumnName, Convert.ToInt32(stagedTableColumn.DbColumnValue));
                            }
                            else {
                                singleStagedRowInsert.Values.Add(stagedTableColumn.DbColumnName, stagedTableColumn.DbColumnValue);
                            }
                            break;
                        case "uniqueidentifier":
                            // uniqueidentifier goes through SetValue rather than Values.Add, and
                            // the raw string is passed as it is.
                            singleStagedRowInsert.SetValue(stagedTableColumn.DbColumnName, stagedTableColumn.DbColumnValue);
                            break;
                        default:
                            break;
                    }
                }

            }
            catch (Exception) {
                throw;
            }

            return singleStagedRowInsert;
        }


        /// <summary>
        /// monitors metadata history table insert
        /// </summary>
        /// <param name="changedRowToInsert"></param>
        /// <returns></returns>
        internal static Insert convertMetaDataHistoryObjectToInsert(string tableName, data.MetaDataHistory changedRowToInsert) {

            // Unlike the other converters, this one targets the tableName argument. It copies the
            // ten history columns by name, and only OperationDateTime is parsed, into a DateTime.
            Insert singleStagedRowInsert = new Insert(tableName);
            try {
                singleStagedRowInsert.Values.Add("RecId", changedRowToInsert.RecId.DbColumnValue);
                singleStagedRowInsert.Values.Add("UserId", changedRowToInsert.UserId.DbColumnValue);
                singleStagedRowInsert.Values.Add("SessionId", changedRowToInsert.SessionId.DbColumnValue);
                singleStagedRowInsert.Values.Add("DBRevision", changedRowToInsert.DBRevision.DbColumnValue);
                singleStagedRowInsert.Values.Add("ObjectType", changedRowToInsert.ObjectType.DbColumnValue);
                singleStagedRowInsert.Values.Add("OperationDateTime", Convert.ToDateTime(changedRowToInsert.OperationDateTime.DbColumnValue));
                singleStagedRowInsert.Values.Add("OperationType", changedRowToInsert.OperationType.DbColumnValue);
                singleStagedRowInsert.Values.Add("EntityName", changedRowToInsert.EntityName.DbColumnValue);
                singleStagedRowInsert.Values.Add("OldDefinition", changedRowToInsert.OldDefinition.DbColumnValue);
                singleStagedRowInsert.Values.Add("NewDefinition", changedRowToInsert.NewDefinition.DbColumnValue);

            }
            catch (Exception) {
                throw;
            }

            return singleStagedRowInsert;
        }


        /// <summary>
        /// The fallback is reassigned because TryGetValue sets the out value to null on a miss,
        /// which would otherwise overwrite the initial "none". A null tableName makes TryGetValue
        /// throw ArgumentNullException, which is rethrown.
        /// </summary>
        internal static string getColumnRequiredForTable(string tableName) {
            string dateColumnRequired = "none";
            try {
                if (!dateColumnRequiredForTable.TryGetValue(tableName, out dateColumnRequired)) { dateColumnRequired = "none"; }
            }
            catch (Exception) {
                throw;
            }


            return dateColumnRequired;
        }

        /// <summary>
        /// gets what column is used for the entity name of the table's rows.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal static string getEntityNameMappingColumnForTable(string tableName) {
            // Same miss handling as getColumnRequiredForTable: an unlisted table yields "none"
            // rather than null.
            string entityNameColumn = "none";
            try {
                if (!entityNameMappingColumnForTable.TryGetValue(tableName, out entityNameColumn)) { entityNameColumn = "none"; }
            }
            catch (Exception) {
                throw;
            }

            return entityNameColumn;
        }


        /// <summary>
        /// Created a list of just the columnNames so I don't have to create a whole metaDataBuilder object to pass into a a method that anticipates a tableName and an immediate Schema object
        /// used as a filter
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal static List<string> columnNamesToAdd(string tableName) {
            // Takes slot 0, the column name, from each cached schema entry, in the order the
            // schema query returned them. The list is new on each call, so callers may change it
            // without touching the cache.
            List<string> columnNamesToAddToList = new List<string>();
            try {
                List<string[]> tempList = StagingUtilities.GetSchemaColumns(tableName);
                foreach (string[] columnInfo in tempList) {
                    columnNamesToAddToList.Add(columnInfo[0]);
                }
            }
            catch (Exception) {
                throw;
            }

            return columnNamesToAddToList;
        }

        /// <summary>
        /// On a miss TryGetValue leaves false, so unlisted tables report no TableRef.
        /// </summary>
        internal static bool checkForTableRefTable(string tableName) {
            bool tablesTableRefPresent = false;
            try {
                tablesWithTableRef.TryGetValue(tableName, out tablesTableRefPresent);
            }
            catch (Exception) {
                throw;
            }
            return tablesTableRefPresent;
        }

        /// <summary>
        /// An unlisted table also reports false, so only names marked true in the dictionary count
        /// as implemented.
        /// </summary>
        internal static bool checkIfTableImplemented(string tableName) {
            bool tableImplemented = false;
            try {
                tablesImplementedForStagingActions.TryGetValue(tableName, out tableImplemented);
            }
            catch (Exception) {
                throw;
            }
            return tableImplemented;
        }





        /// <summary>
        /// Returns the cached column list for a table, querying the staging tenant's schema on the
        /// first request. The list itself is returned, not a copy, so editing it changes what later
        /// callers see.
        /// </summary>
        internal static List<string[]> GetSchemaColumns(string tableName) {
            List<string[]> cachedTableSchemaObject;

            // see if it is cached, if not look up the table schema
            lock (columnSchemaPerTable) {
            if (!columnSchemaPerTable.TryGetValue(tableName, out cachedTableSchemaObject)) {

                // Capacity 5 is only a starting size, and the list grows to hold every column.
                cachedTableSchemaObject = new List<string[]>(5);
                // The connection is disposed after the schema read. If the query throws, nothing
                // is cached and the next call tries again.
                using (IConnection innerConnectionToTenant = new Connection(StagingTenantSessionContext)) {
                    foreach (DataLayer.SchemaColumnInfo cd in SchemaQuery.GetTableSchema(innerConnectionToTenant, tableName, null, true).columns.Values) {
                        // Convert.ToString of the nullable flag yields "True" or "False", which
                        // getColumnIsNullable parses back.
                        cachedTableSchemaObject.Add(new string[] { cd.name, "", cd.sqlType, Convert.ToString(cd.nullable) });
                    }
                }
                columnSchemaPerTable.Add(tableName, cachedTableSchemaObject);
            }
            }

            return cachedTableSchemaObject;
        }


        /// <summary>
        /// Scans the cached schema for an exact, case-sensitive name match. The loop does not stop
        /// at the first hit, and a column that is not found reports false. A null columnName throws
        /// NullReferenceException on Equals.
        /// </summary>
        internal static bool getColumnIsNullable(string tableName, string columnName) {
            bool isNullable = false;
            try {
                List<string[]> tempList = GetSchemaColumns(tableName);
                foreach (string[] columnInfo in tempList) {
                    if (columnName.Equals(columnInfo[0])) {
                        isNullable = Convert.ToBoolean(columnInfo[3]);
                    }
                }
            }
            catch (Exception) {
                throw;
            }

            return isNullable;
        }


        /// <summary>
        /// Returns the raw SQL type stored in slot 2, for example "nvarchar", or an empty string
        /// when the column is not found. convertTextTypesToVarchar can then normalize it for
        /// comparison.
        /// </summary>
        internal static string getColumnType(string tableName, string columnName) {
            string columnType = string.Empty;
            try {
                List<string[]> tempList = GetSchemaColumns(tableName);
                foreach (string[] columnInfo in tempList) {
                    if (columnName.Equals(columnInfo[0])) {
                        columnType = columnInfo[2];
                    }
                }
            }
            catch (Exception) {
                throw;
            }

            return columnType;
        }

        #endregion
    }
}

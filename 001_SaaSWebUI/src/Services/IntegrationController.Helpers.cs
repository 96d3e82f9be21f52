/*
 * Static data helpers for the integration module. They read single values from, and insert or
 * update rows in, the connection, common connection, common service setting, integration and
 * mapping tables. Each helper opens and disposes its own Connection, and every insert and update
 * stamps LastModBy and LastModDateTime with the login and the current UTC time. Login and password
 * are never written inline: the create and update methods end by calling
 * updateConnectionCredential, and only when a login or password was supplied. Renames flow from a
 * common service to the connections linked to its parent, and publish or activate changes flow
 * from an integration to its common connection.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.MetadataServices;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        /// <summary>
        /// Type value marking the common connections that cleanupTemporaryScriptQAPackageImport
        /// deletes.
        /// </summary>
        private const string TemporaryScriptQAPackageImportType = "ScriptQAPackageImport";

        /// <summary>
        /// Loads one common service setting by id, or by exact name when id is empty. A lookup with
        /// no match returns an empty CommonServiceInfo, never null.
        /// </summary>
        private static CommonServiceInfo getCommonServiceInfo(string id, string name, PasswordFieldBehavior passwordFieldBehavior, ISessionContext context)
        {
            // passwordFieldBehavior is passed to the query and also checked below; any value other
            // than Include leaves Password empty.
            var q = new ObjectQuery(context, false, passwordFieldBehavior);
            ObjectTable t = q.AddTable(commonConnectionSettingTable + "#");
            q.AddFields(t.TableKey, "RecId", "Name", "Address", "Login", "Password", "IsInternal", "UseGlobal", "Description", "IsRequest", "LatestJsonData", "Script", "ResponseXml", "Type");
            if (!string.IsNullOrEmpty(id))
            {
                q.AddWhere(r => r.of[t.TableKey, "RecId"] == (DataValue)id);
            }
            else
            {
                q.AddWhere(r => r.of[t.TableKey, "Name"] == (DataValue)name);
            }

            // The query is built first and only gets its connection here, so the reader lives
            // entirely inside this using block.
            using (var connection = new Connection(context))
            {
                q.Connection = connection;
                foreach (Record r in q)
                {
                    return new CommonServiceInfo
                    {
                        RecId = r.of[t.TableKey, "RecId"].GetString(),
                        Name = r.of[t.TableKey, "Name"].GetString(),
                        Address = r.of[t.TableKey, "Address"].GetString(),
                        Login = r.of[t.TableKey, "Login"].GetString(),
                        Password = passwordFieldBehavior == PasswordFieldBehavior.Include ? r.of[t.TableKey, "Password"].GetString() : string.Empty,
                        IsInternal = r.of[t.TableKey, "IsInternal"].FetchBool() == true,
                        UseGlobal = r.of[t.TableKey, "UseGlobal"].FetchBool() == true,
                        Description = r.of[t.TableKey, "Description"].GetString(),
                        IsRequest = r.of[t.TableKey, "IsRequest"].FetchBool() == true,
                        LatestJsonData = r.of[t.TableKey, "LatestJsonData"].GetString(),
                        Script = r.of[t.TableKey, "Script"].GetString(),
                        ResponseXml = r.of[t.TableKey, "ResponseXml"].GetString(),
                        Type = r.of[t.TableKey, "Type"].GetString()
                    };
                }
            }

            return new CommonServiceInfo();
        }

        /// <summary>
        /// Returns true only when UseGlobal holds true. ReadField returns an empty string for a
        /// missing row or null value, which the as-cast turns into null and therefore false.
        /// </summary>
        private static bool useGlobalConstant(string serviceId, ISessionContext context)
        {
            return ReadField(commonConnectionSettingTable, "RecId", serviceId, "UseGlobal", context) as bool? == true;
        }

        /// <summary>
        /// Returns the RecId of a connection whose Type equals connectionType, or an empty string
        /// when there is none. Because of Top = 1, only one row is read even if several connections
        /// have that type.
        /// </summary>
        private static string getConnectionId(string connectionType, ISessionContext context)
        {
            return Convert.ToString(ReadField(connectionTable, "Type", connectionType, "RecId", context));
        }

        /// <summary>
        /// Inverse lookup that returns the Type for a connection RecId, or an empty string when the
        /// connection or its Type is missing.
        /// </summary>
        private static string getConnectionType(string connectionId, ISessionContext context)
        {
            return Convert.ToString(ReadField(connectionTable, "RecId", connectionId, "Type", context));
        }

        /// <summary>
        /// Reads one column from the first row whose keyField equals keyValue. It returns
        /// string.Empty for both a missing row and a null value, so the callers here test the
        /// result with IsNullOrEmpty or an as bool? cast.
        /// </summary>
        private static object ReadField(string tableName, string keyField, string keyValue, string field, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table(tableName, "t"));
                q.AddFields("t." + field);
                q.AddWhere(r => r.tf["t." + keyField] == (DataValue)keyValue);
                q.Top = 1;
                foreach (Record r in q)
                {
                    // read while the reader is open
                    return r.tf["t." + field].IsNull() ? string.Empty : r.tf["t." + field].GetValue();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Inserts a connection row and returns its new RecId. Null server, database and settings
        /// are stored as empty strings, XSLT is written only when given, and the common link only
        /// when commonId is non-empty.
        /// </summary>
        public static string createConnection(string connectionName, string connectionType, string serverName, string DBName, string login, string password, bool SSL, string settings, int version, string xslt, string commonId, ISessionContext context)
        {
            string recId = ODB.NewGuid(context.ApplicationID());
            using (var connection = new Connection(context))
            {
                DateTime utcNowDt = DateTime.UtcNow;
                var insert = new Insert(connectionTable) { Connection = connection };
                insert.SetValue("RecId", recId);
                insert.SetValue("Name", connectionName);
                insert.SetValue("Type", connectionType);
                insert.SetValue("Server", serverName ?? string.Empty);
                insert.SetValue("DB", DBName ?? string.Empty);
                insert.SetValue("SSL", SSL);
                insert.SetValue("Settings", settings ?? string.Empty);
                insert.SetValue("Version", version);
                if (!string.IsNullOrEmpty(xslt))
                {
                    insert.SetValue("XSLT", xslt);
                }
                if (!string.IsNullOrEmpty(commonId))
                {
                    insert.SetValue("CommonLink_RecID", commonId);
                    insert.SetValue("CommonLink_Category", commonConnectionTable);
                }
                insert.SetValue("CreatedBy", context.LoginID());
                insert.SetValue("LastModBy", context.LoginID());
                insert.SetValue("CreatedDateTime", utcNowDt);
                insert.SetValue("LastModDateTime", utcNowDt);
                insert.Execute();

                // Change logging runs on the same connection after the insert, so the new row can
                // be read back as NewXml. LogChangeLog is called whether or not ToLog is set.
                var changeLogState = ChangeLogHelper.IsChangeLogRequired(context, "insert", recId, connectionTable + "#");
                if (changeLogState.ToLog)
                {
                    changeLogState.NewXml = new global::DataLayer.DataAccess().Get(connection, changeLogState.Bo, changeLogState.ObjectId);
                }
                ChangeLogger.LogChangeLog(context, connection, changeLogState);
            }

            // Credentials are written after the insert's connection has closed, and are skipped
            // only when both login and password are empty.
            if (!(string.IsNullOrEmpty(login) && string.IsNullOrEmpty(password)))
            {
                updateConnectionCredential(connectionTable, recId, login, password, context);
            }

            return recId;
        }

        /// <summary>
        /// Updates an existing connection, always writing Name. Null settings leave server,
        /// database, SSL and settings unchanged; a version of 0 or less keeps the stored version;
        /// an empty xslt keeps the stored XSLT.
        /// </summary>
        private static void updateConnectionWithCommon(string connectionId, string connectionName, string serverName, string DBName, string login, string password, bool SSL, string settings, int version, string xslt, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(connectionTable) { Connection = connection };
                update.SetValue("Name", connectionName);
                if (settings != null)
                {
                    update.SetValue("Server", serverName ?? string.Empty);
                    update.SetValue("DB", DBName ?? string.Empty);
                    update.SetValue("SSL", SSL);
                    update.SetValue("Settings", settings);
                }
                if (version > 0)
                {
                    update.SetValue("Version", version);
                }
                if (!string.IsNullOrEmpty(xslt))
                {
                    update.SetValue("XSLT", xslt);
                }
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)connectionId);
                update.Execute();
            }

            if (!(string.IsNullOrEmpty(login) && string.IsNullOrEmpty(password)))
            {
                updateConnectionCredential(connectionTable, connectionId, login, password, context);
            }
        }

        /// <summary>
        /// Writes Login on row recId of tableName, with null stored as empty. Password is written
        /// only when non-empty, so an empty password keeps the stored one; for example, login "svc"
        /// with password "" changes only the login.
        /// </summary>
        private static void updateConnectionCredential(string tableName, string recId, string login, string password, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(tableName) { Connection = connection };
                update.SetValue("Login", login ?? string.Empty);
                if (!string.IsNullOrEmpty(password))
                {
                    update.SetValue("Password", password);
                }
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)recId);
                update.Execute();
            }
        }

        /// <summary>
        /// Renames the connections linked to commonId through CommonLink_RecID. Returns the RecId
        /// of the last one updated, or an empty string when none was updated.
        /// </summary>
        private static string updateConnectionFromCommon(string commonId, string connectionName, ISessionContext context, bool replaceScript, string oldServiceName)
        {
            string script = null;
            // With replaceScript set, the Script of the last common service whose name matches
            // connectionName (ignoring case) becomes the new XSLT. No match leaves script null and
            // XSLT untouched.
            if (replaceScript)
            {
                foreach (var service in getCommonServiceList(commonId, context))
                {
                    if (string.Equals(service.Name, connectionName, StringComparison.OrdinalIgnoreCase))
                    {
                        script = service.Script;
                    }
                }
            }

            string connectionId = string.Empty;
            using (var connection = new Connection(context))
            {
                // SelectIds returns a list, so all ids are gathered before the per-id queries and
                // updates reuse this connection.
                foreach (var id in SelectIds(connectionTable, "CommonLink_RecID", commonId, connection))
                {
                    // When oldServiceName is given, only connections currently carrying that name
                    // (ignoring case) are renamed, and the rest are skipped.
                    if (!string.IsNullOrEmpty(oldServiceName))
                    {
                        var q = new Query { Connection = connection };
                        q.AddTable(new QuerySyntax.Table(connectionTable, "c"));
                        q.AddFields("c.Name");
                        q.AddWhere(r => r.tf["c.RecId"] == (DataValue)id);
                        bool matches = false;
                        foreach (Record r in q)
                        {
                            matches = string.Equals(r.tf["c.Name"].GetString(), oldServiceName, StringComparison.OrdinalIgnoreCase);
                        }
                        if (!matches)
                        {
                            continue;
                        }
                    }

                    var update = new Update(connectionTable) { Connection = connection };
                    update.SetValue("Name", connectionName);
                    if (!string.IsNullOrEmpty(script))
                    {
                        update.SetValue("XSLT", script);
                    }
                    update.SetValue("LastModBy", context.LoginID());
                    update.SetValue("LastModDateTime", DateTime.UtcNow);
                    update.AddWhere(r => r.tf["RecId"] == (DataValue)id);
                    update.Execute();
                    connectionId = id;
                }
            }

            return connectionId;
        }

        /// <summary>
        /// An empty name, description or responseXml leaves that column unchanged, so callers pass
        /// string.Empty to change only Active. Active and the audit fields are always written.
        /// </summary>
        private static void updateCommonConnection(string id, string name, string description, string responseXml, bool active, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(commonConnectionTable) { Connection = connection };
                if (!string.IsNullOrEmpty(name))
                {
                    update.SetValue("Name", name);
                }
                if (!string.IsNullOrEmpty(description))
                {
                    update.SetValue("Description", description);
                }
                if (!string.IsNullOrEmpty(responseXml))
                {
                    update.SetValue("ResponseXml", responseXml);
                }
                update.SetValue("Active", active);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)id);
                update.Execute();
            }
        }

        /// <summary>
        /// Updates a common service setting and usually returns serviceId. It instead returns the
        /// result of updateConnectionFromCommonService when the service was renamed and has a
        /// parent common connection.
        /// </summary>
        private static string updateCommonServiceCommon(string serviceId, CommonServiceInfo serviceInfo, string oldServiceName, bool active, string script, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(commonConnectionSettingTable) { Connection = connection };
                // A null serviceInfo limits the update to Script (when given), Active and the
                // audit fields, and the method returns right after it.
                if (serviceInfo != null)
                {
                    update.SetValue("Name", serviceInfo.Name);
                    update.SetValue("Address", serviceInfo.Address);
                    update.SetValue("IsInternal", serviceInfo.IsInternal);
                    update.SetValue("UseGlobal", serviceInfo.UseGlobal);
                    update.SetValue("IsRequest", serviceInfo.IsRequest);
                    // Name, Address and the three flags are always overwritten, while the
                    // remaining text fields are written only when non-empty, so empty values keep
                    // what is stored.
                    update.SetValue("Description", serviceInfo.Description ?? string.Empty);
                    if (!string.IsNullOrEmpty(serviceInfo.LatestJsonData))
                    {
                        update.SetValue("LatestJsonData", serviceInfo.LatestJsonData);
                    }
                    if (!string.IsNullOrEmpty(serviceInfo.ResponseXml))
                    {
                        update.SetValue("ResponseXml", serviceInfo.ResponseXml);
                    }
                    if (!string.IsNullOrEmpty(serviceInfo.Type))
                    {
                        update.SetValue("Type", serviceInfo.Type);
                    }
                    if (!string.IsNullOrEmpty(serviceInfo.Script))
                    {
                        update.SetValue("Script", serviceInfo.Script);
                    }
                }
                if (!string.IsNullOrEmpty(script))
                {
                    update.SetValue("Script", script);
                }
                update.SetValue("Active", active);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)serviceId);
                update.Execute();
            }

            if (serviceInfo == null)
            {
                return serviceId;
            }

            if (!(string.IsNullOrEmpty(serviceInfo.Login) && string.IsNullOrEmpty(serviceInfo.Password)))
            {
                updateConnectionCredential(commonConnectionSettingTable, serviceId, serviceInfo.Login, serviceInfo.Password, context);
            }

            // Unlike the name matching elsewhere, this rename check is case-sensitive, so changing
            // "Svc" to "svc" counts as a rename.
            if (!string.IsNullOrEmpty(oldServiceName) && !string.Equals(oldServiceName, serviceInfo.Name, StringComparison.Ordinal))
            {
                // The parent common connection id is read from the service row; without one, the
                // rename is not passed on to connections.
                string commonId = Convert.ToString(ReadField(commonConnectionSettingTable, "RecId", serviceId, "ParentLink_RecID", context));
                if (!string.IsNullOrEmpty(commonId))
                {
                    return updateConnectionFromCommonService(commonId, oldServiceName, serviceInfo.Name, context);
                }
            }

            return serviceId;
        }

        /// <summary>
        /// Updates an integration's name and, unless nameOnly is set, its settings, sizes, version,
        /// target connection and mapping definition.
        /// </summary>
        private static void updateIntegrationWithCommon(string integrationId, string integrationSettings, string batchSize, string maxSize, string mappingDefinition, string Name, string connectionType, int version, ISessionContext context, bool nameOnly = false)
        {
            string targetId = null;
            if (!nameOnly && !string.IsNullOrEmpty(connectionType))
            {
                // The target is resolved before this method opens its connection.
                // getTargetConnectionType maps the connection type, then a connection of the
                // mapped type is looked up. An empty result leaves the target link unchanged.
                targetId = getConnectionId(getTargetConnectionType(connectionType, context), context);
            }

            using (var connection = new Connection(context))
            {
                var update = new Update(integrationTable) { Connection = connection };
                update.SetValue("Name", Name);
                if (!nameOnly)
                {
                    update.SetValue("Settings", integrationSettings);
                    update.SetValue("BatchSize", batchSize);
                    update.SetValue("MaxSize", maxSize);
                    update.SetValue("Version", version);
                    if (!string.IsNullOrEmpty(targetId))
                    {
                        update.SetValue("TargetConnectionLink_RecID", targetId);
                        update.SetValue("TargetConnectionLink_Category", connectionTable);
                    }
                }
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)integrationId);
                update.Execute();

                // Mapping rows are matched by IntegrationLink_RecID and updated on the same
                // connection, only when a definition is supplied.
                if (!nameOnly && !string.IsNullOrEmpty(mappingDefinition))
                {
                    var mapping = new Update(mappingTable) { Connection = connection };
                    mapping.SetValue("MappingDefinition", mappingDefinition);
                    mapping.SetValue("LastModBy", context.LoginID());
                    mapping.SetValue("LastModDateTime", DateTime.UtcNow);
                    mapping.AddWhere(r => r.tf["IntegrationLink_RecID"] == (DataValue)integrationId);
                    mapping.Execute();
                }
            }
        }

        /// <summary>
        /// isActivate picks the column that receives flag: Active when true, Published when false.
        /// </summary>
        private static void PublishActivateIntegration(string integrationId, ISessionContext context, bool isActivate, bool flag)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(integrationTable) { Connection = connection };
                update.SetValue(isActivate ? "Active" : "Published", flag);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)integrationId);
                update.Execute();
            }
        }

        /// <summary>
        /// Follows the links from integration to connection to common connection, then sets the
        /// common connection's Active to flag. It stops without writing when either link is empty.
        /// </summary>
        private static void updateConnectionIntegration(string integrationId, ISessionContext context, bool flag)
        {
            string connectionId = Convert.ToString(ReadField(integrationTable, "RecId", integrationId, "ConnectionLink_RecID", context));
            if (string.IsNullOrEmpty(connectionId))
            {
                return;
            }

            string commonId = Convert.ToString(ReadField(connectionTable, "RecId", connectionId, "CommonLink_RecID", context));
            if (!string.IsNullOrEmpty(commonId))
            {
                updateCommonConnection(commonId, string.Empty, string.Empty, string.Empty, flag, context);
            }
        }

        /// <summary>
        /// The integration is updated only for a real id, with "0" counting as none. The common
        /// connection's Active column receives flag in both publish and activate modes.
        /// </summary>
        private static void PublishActivateIntegrationByCommonId(string commonId, string integrationId, ISessionContext context, bool isActivate, bool flag)
        {
            if (!string.IsNullOrEmpty(integrationId) && !integrationId.Equals("0"))
            {
                PublishActivateIntegration(integrationId, context, isActivate, flag);
            }
            updateCommonConnection(commonId, string.Empty, string.Empty, string.Empty, flag, context);
        }

        /// <summary>
        /// Deletes every common connection whose Type is TemporaryScriptQAPackageImportType. The
        /// ids are collected and the connection disposed before deleteCommonConnection runs for
        /// each one.
        /// </summary>
        private static void cleanupTemporaryScriptQAPackageImport(ISessionContext context)
        {
            List<string> ids;
            using (var connection = new Connection(context))
            {
                ids = SelectIds(commonConnectionTable, "Type", TemporaryScriptQAPackageImportType, connection);
            }

            foreach (var id in ids)
            {
                deleteCommonConnection(id, context);
            }
        }
    }
}

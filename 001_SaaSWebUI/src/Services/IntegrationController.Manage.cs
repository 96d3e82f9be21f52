/*
 * Reads, updates and deletes the stored integration setup: common connections and their service
 * settings, connections with their uploaded file, integrations with their mapping definitions, and
 * the common repository items. Each public method opens its own Connection from the session
 * context, so two calls never share a transaction. Deletes that return a response go through
 * RunDelete, which runs a delegate inside one transaction and turns any exception into a response
 * code. Those delegates use SelectIds to collect child ids first and DeleteWhere to remove rows
 * from the leaves up: mappings, then integrations, then connections, then common settings and
 * finally the common connection itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActionShared.Helpers.Integration;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class IntegrationController
    {
        /// <summary>
        /// Lists the service settings whose ParentLink_RecID is the given common connection, sorted
        /// by name; no match gives an empty list.
        /// </summary>
        public static List<CommonServiceInfo> getCommonServiceList(string commonId, ISessionContext context)
        {
            var items = new List<CommonServiceInfo>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table(commonConnectionSettingTable, "s"));
                q.AddFields("s.RecId", "s.Name", "s.Address", "s.Login", "s.IsInternal", "s.UseGlobal", "s.Description", "s.IsRequest", "s.LatestJsonData", "s.Script", "s.ResponseXml", "s.Type");
                q.AddWhere(r => r.tf["s.ParentLink_RecID"] == (DataValue)commonId);
                q.AddOrderBy(r => r.tf["s.Name"]);
                foreach (Record r in q)
                {
                    // FetchBool() == true turns a null column into false, so a row with an unset
                    // flag reads as off.
                    items.Add(new CommonServiceInfo
                    {
                        RecId = r.tf["s.RecId"].GetString(),
                        Name = r.tf["s.Name"].GetString(),
                        Address = r.tf["s.Address"].GetString(),
                        Login = r.tf["s.Login"].GetString(),
                        IsInternal = r.tf["s.IsInternal"].FetchBool() == true,
                        UseGlobal = r.tf["s.UseGlobal"].FetchBool() == true,
                        Description = r.tf["s.Description"].GetString(),
                        IsRequest = r.tf["s.IsRequest"].FetchBool() == true,
                        LatestJsonData = r.tf["s.LatestJsonData"].GetString(),
                        Script = r.tf["s.Script"].GetString(),
                        ResponseXml = r.tf["s.ResponseXml"].GetString(),
                        Type = r.tf["s.Type"].GetString()
                    });
                }
            }

            return items;
        }

        /// <summary>
        /// An empty type or name adds no condition, so the default call returns every repository
        /// item sorted by name; giving both narrows the result to exact matches on both.
        /// </summary>
        public static List<CommonRepositoryInfo> getCommonRepository(ISessionContext context, string type = "", string name = "")
        {
            var items = new List<CommonRepositoryInfo>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table(commonRepositoryTable, "r"));
                q.AddFields("r.RecId", "r.Module", "r.Type", "r.Name", "r.IsSystem", "r.Reference", "r.Description", "r.ContentType", "r.Content",
                    "r.CreatedDateTime", "r.CreatedBy", "r.LastModDateTime", "r.LastModBy");
                if (!string.IsNullOrEmpty(type))
                {
                    q.AddWhere(r => r.tf["r.Type"] == (DataValue)type);
                }
                if (!string.IsNullOrEmpty(name))
                {
                    q.AddWhere(r => r.tf["r.Name"] == (DataValue)name);
                }
                q.AddOrderBy(r => r.tf["r.Name"]);
                foreach (Record r in q)
                {
                    // Null date columns come back as DateTime.MinValue rather than null.
                    items.Add(new CommonRepositoryInfo
                    {
                        RecId = r.tf["r.RecId"].GetString(),
                        Module = r.tf["r.Module"].GetString(),
                        Type = r.tf["r.Type"].GetString(),
                        Name = r.tf["r.Name"].GetString(),
                        IsSystem = r.tf["r.IsSystem"].FetchBool() == true,
                        Reference = r.tf["r.Reference"].GetString(),
                        Description = r.tf["r.Description"].GetString(),
                        ContentType = r.tf["r.ContentType"].GetString(),
                        Content = r.tf["r.Content"].GetString(),
                        CreatedDateTime = r.tf["r.CreatedDateTime"].FetchDateTime() ?? DateTime.MinValue,
                        CreatedBy = r.tf["r.CreatedBy"].GetString(),
                        LastModDateTime = r.tf["r.LastModDateTime"].FetchDateTime() ?? DateTime.MinValue,
                        LastModBy = r.tf["r.LastModBy"].GetString()
                    });
                }
            }

            return items;
        }

        /// <summary>
        /// Overwrites the editable columns of the row whose RecId is info.RecId and stamps it with
        /// the current UTC time and the caller's login; IsSystem and the created fields are left as
        /// they are. An unknown RecId changes nothing and raises nothing.
        /// </summary>
        public static void updateCommonRepository(CommonRepositoryInfo info, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(commonRepositoryTable) { Connection = connection };
                update.SetValue("Name", info.Name);
                update.SetValue("Type", info.Type);
                update.SetValue("Module", info.Module);
                update.SetValue("Reference", info.Reference);
                update.SetValue("Description", info.Description);
                update.SetValue("ContentType", info.ContentType);
                update.SetValue("Content", info.Content);
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.SetValue("LastModBy", context.LoginID());
                update.AddWhere(r => r.tf["RecId"] == (DataValue)info.RecId);
                update.Execute();
            }
        }

        /// <summary>
        /// Builds one MappingInfo per integration of the connection, then fills in each one's
        /// mapping definition and its schedules.
        /// </summary>
        public static List<MappingInfo> getMappings(string connectionId, ISessionContext context)
        {
            var items = new List<MappingInfo>();
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table(integrationTable, "i"));
                q.AddFields("i.RecId", "i.Name", "i.BatchSize", "i.MaxSize", "i.Settings", "i.isExport");
                q.AddWhere(r => r.tf["i.ConnectionLink_RecID"] == (DataValue)connectionId);
                foreach (Record r in q)
                {
                    items.Add(new MappingInfo
                    {
                        RecId = r.tf["i.RecId"].GetString(),
                        Name = r.tf["i.Name"].GetString(),
                        BatchSize = r.tf["i.BatchSize"].GetString(),
                        MaxSize = r.tf["i.MaxSize"].GetString(),
                        Settings = r.tf["i.Settings"].GetString(),
                        isExport = r.tf["i.isExport"].FetchBool() == true
                    });
                }

                // Runs one extra query per integration on the same connection; if several mapping
                // rows point at one integration, the last one read is kept, and with none
                // MappingDefinition is left unset.
                foreach (var item in items)
                {
                    var mq = new Query { Connection = connection };
                    mq.AddTable(new QuerySyntax.Table(mappingTable, "m"));
                    mq.AddFields("m.MappingDefinition");
                    var integrationId = item.RecId;
                    mq.AddWhere(r => r.tf["m.IntegrationLink_RecID"] == (DataValue)integrationId);
                    foreach (Record r in mq)
                    {
                        item.MappingDefinition = r.tf["m.MappingDefinition"].GetString();
                    }
                }
            }

            // Schedules are read after the connection is closed, through IntegrationHelper with
            // the session context.
            foreach (var item in items)
            {
                item.Schedules = IntegrationHelper.GetMappedSchedules(item.RecId, context);
            }

            return items;
        }

        /// <summary>
        /// Mapping rows are deleted before the integration row, in one transaction, and the
        /// schedule call runs only after the commit. Unlike the deletes that return an
        /// IntegrationResponse, an exception here reaches the caller.
        /// </summary>
        public static void deleteIntegration(string integrationId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var transaction = connection.StartTransaction();
                DeleteWhere(mappingTable, "IntegrationLink_RecID", integrationId, connection);
                DeleteWhere(integrationTable, "RecId", integrationId, connection);
                transaction.Commit();
            }

            IntegrationHelper.MapSchedules(integrationId, null, context);
        }

        /// <summary>
        /// Ids are collected before anything is deleted, so each integration's mappings can be
        /// removed ahead of it; a connection with no integrations just deletes its own row. Returns
        /// Code 0 on success or Code 1 with the exception message.
        /// </summary>
        public static IntegrationResponse deleteConnection(string connectionId, ISessionContext context)
        {
            return RunDelete(context, connection =>
            {
                foreach (var integrationId in SelectIds(integrationTable, "ConnectionLink_RecID", connectionId, connection))
                {
                    DeleteWhere(mappingTable, "IntegrationLink_RecID", integrationId, connection);
                    DeleteWhere(integrationTable, "RecId", integrationId, connection);
                }
                DeleteWhere(connectionTable, "RecId", connectionId, connection);
            });
        }

        /// <summary>
        /// File connections use the same cascade as deleteConnection.
        /// </summary>
        public static IntegrationResponse deleteFileConnection(string connectionId, ISessionContext context)
        {
            return deleteConnection(connectionId, context);
        }

        /// <summary>
        /// The cascade is four levels deep: for each connection linked through CommonLink_RecID, it
        /// deletes the mappings of its integrations, then the integrations, then the connection.
        /// After that come the common connection's service settings and finally its own row. Any
        /// exception stops the work before the commit.
        /// </summary>
        public static IntegrationResponse deleteCommonConnection(string id, ISessionContext context)
        {
            return RunDelete(context, connection =>
            {
                foreach (var connectionId in SelectIds(connectionTable, "CommonLink_RecID", id, connection))
                {
                    foreach (var integrationId in SelectIds(integrationTable, "ConnectionLink_RecID", connectionId, connection))
                    {
                        DeleteWhere(mappingTable, "IntegrationLink_RecID", integrationId, connection);
                        DeleteWhere(integrationTable, "RecId", integrationId, connection);
                    }
                    DeleteWhere(connectionTable, "RecId", connectionId, connection);
                }
                DeleteWhere(commonConnectionSettingTable, "ParentLink_RecID", id, connection);
                DeleteWhere(commonConnectionTable, "RecId", id, connection);
            });
        }

        /// <summary>
        /// Removes one service setting row by its RecId; rows in other tables are not touched.
        /// </summary>
        public static IntegrationResponse deleteCommonService(string id, ISessionContext context)
        {
            return RunDelete(context, connection => DeleteWhere(commonConnectionSettingTable, "RecId", id, connection));
        }

        public static IntegrationResponse deleteCommonRepository(string id, ISessionContext context)
        {
            return RunDelete(context, connection => DeleteWhere(commonRepositoryTable, "RecId", id, connection));
        }

        /// <summary>
        /// Empties the stored file for the connection with that RecId and clears the lock that
        /// LockUploadFile sets.
        /// </summary>
        public static void DeleteUploadFile(string connectionId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(connectionTable) { Connection = connection };
                update.SetValue("UploadFile", (byte[])null);
                update.SetValue("UploadLocked", false);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)connectionId);
                update.Execute();
            }
        }

        /// <summary>
        /// Only the first row is read. A missing connection, a null column or a zero-length file
        /// gives false, and a value that is not a byte array also reads as null through the 'as'
        /// cast.
        /// </summary>
        public static bool IsFileUploaded(string connectionId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table(connectionTable, "t"));
                q.AddFields("t.UploadFile");
                q.AddWhere(r => r.tf["t.RecId"] == (DataValue)connectionId);
                foreach (Record r in q)
                {
                    var file = r.tf["t.UploadFile"].GetValue() as byte[];
                    return file != null && file.Length > 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Commit is reached only when the delegate returns normally. Any exception, whether from
        /// the delete or from the commit, is caught and reported as Code 1 with its message, so
        /// callers check Code instead of catching.
        /// </summary>
        private static IntegrationResponse RunDelete(ISessionContext context, Action<IConnection> delete)
        {
            try
            {
                using (var connection = new Connection(context))
                {
                    var transaction = connection.StartTransaction();
                    delete(connection);
                    transaction.Commit();
                }

                return new IntegrationResponse { Code = 0, Message = string.Empty };
            }
            catch (Exception ex)
            {
                return new IntegrationResponse { Code = 1, Message = ex.Message };
            }
        }

        /// <summary>
        /// The alias t is put in front of the field name here but not in DeleteWhere, whose Delete
        /// has no alias. The list is built in full before it is returned, so the query has been
        /// read to the end before the caller deletes anything.
        /// </summary>
        private static List<string> SelectIds(string tableName, string field, string value, IConnection connection)
        {
            var ids = new List<string>();
            var q = new Query { Connection = connection };
            q.AddTable(new QuerySyntax.Table(tableName, "t"));
            q.AddFields("t.RecId");
            q.AddWhere(r => r.tf["t." + field] == (DataValue)value);
            foreach (Record r in q)
            {
                ids.Add(r.tf["t.RecId"].GetString());
            }

            return ids;
        }

        /// <summary>
        /// Deletes every row of the table whose field equals the value; zero matches is not an
        /// error. It works on the caller's connection rather than opening its own.
        /// </summary>
        private static void DeleteWhere(string tableName, string field, string value, IConnection connection)
        {
            using (var delete = new Delete(tableName) { Connection = connection })
            {
                delete.AddWhere(r => r.tf[field] == (DataValue)value);
                delete.Execute();
            }
        }
    }
}

/*
 * Reads and writes email-monitoring records through one shared IConnection. Every database call
 * goes through ExecuteQuery, which creates a Query, Update or Insert command, attaches the
 * connection, lets the caller's lambda configure and run it, and then disposes it. The read
 * methods load monitor items for a mailbox, check whether a monitor item has actions, and list
 * email properties. The write path, UpsertXsltIntoIntegrationTables, checks for an integration
 * connection row linked to the mailbox. If one exists it replaces that row's XSLT and raises its
 * version; otherwise it inserts connection, integration and mapping rows linked by fresh IDs and
 * records the integration name on the mailbox. Most public methods rethrow any failure as a
 * DataLayerException that carries only the message.
 */
namespace DataLayer.Email
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Definition;
    using DataLayer.Exceptions;
    using Newtonsoft.Json;
    using static DataLayer.Extensions.RecordExtensions;
    using SaaS.WebUI.Extensions;

    public class InboxMonitorItemRepository : IInboxMonitorItemRepository
    {
        /// <summary>
        /// Table that holds the tenant specific monitor action details.
        /// </summary>
        public const string ActionTableName = "TenantEmailMonitorItemAction";
        /// <summary>
        /// Table that maintains the tenant specific email monitor configuration.
        /// </summary>
        public const string MonitorItemTableName = "TenantEmailMonitorItem";
        /// <summary>
        /// Table that holds the email properties.
        /// </summary>
        public const string EmailPropertiesTableName = "EmailProperties";

        /// <summary>
        /// Shared by every command that ExecuteQuery creates; this class never opens or closes it.
        /// </summary>
        private readonly IConnection _connection;

        /// <summary>
        /// Computed once when the type initializes, so the selected columns always match
        /// InboxMonitorItem's public properties; a property added to the model becomes a selected
        /// column.
        /// </summary>
        public static readonly string[] s_monitorItemPropNames = GetPropertyNames(typeof(DataLayer.Email.Definition.InboxMonitorItem));
        public static readonly string[] s_emailPropertiesPropNames = GetPropertyNames(typeof(EmailProperties));


        /// <summary>
        /// Type.GetProperties() with no arguments returns only public properties, both static and
        /// instance; the const on EmailProperties is a field, so it is not included.
        /// </summary>
        private static string[] GetPropertyNames(Type type)
        {
            return type.GetProperties().Select(prop => prop.Name).ToArray();
        }

        public InboxMonitorItemRepository(IConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Returns the monitor items whose ParentID equals mailboxId, sorted by ExecutionOrder; if
        /// no rows match, the result is an empty sequence.
        /// </summary>
        public IEnumerable<InboxMonitorItem> GetMonitorItemsByParentId(string mailboxId)
        {
            IEnumerable<InboxMonitorItem> monitorItems = new List<InboxMonitorItem>();
            try
            {
                ExecuteQuery((DataLayer.Query query) =>
                {
                    query.AddTable(new DataLayer.QuerySyntax.Table(MonitorItemTableName));
                    query.AddFields(s_monitorItemPropNames);

                    // Condition IN filtering
                    query.AddWhere(r => SQLFunctions.In(r.tf["ParentID"], mailboxId));

                    // ToList reads all rows while the command is still open, before ExecuteQuery
                    // disposes it in its finally block.
                    monitorItems = query.Select(r => r.MapToModel<InboxMonitorItem>()).ToList();
                });
            }
            catch (Exception ex)
            {
                // Only the transformed message is passed on; the original exception object and its
                // stack trace are not attached.
                throw new DataLayerException(ex.Message._E());
            }

            // OrderBy is deferred, so the sorting happens only when the caller enumerates the
            // result.
            return monitorItems.OrderBy(item => item.ExecutionOrder);
        }

        /// <summary>
        /// Returns true when at least one action row has ParentID equal to monitorId. Only RecId is
        /// selected, because the method only needs to know whether a row exists.
        /// </summary>
        public bool CheckIfMonitorItemHasChildActions(string monitorId)
        {
            try
            {
                return ExecuteQuery((DataLayer.Query query) =>
                {
                    query.AddTable(new DataLayer.QuerySyntax.Table(ActionTableName));
                    query.AddField("RecId");

                    // Condition IN filtering
                    query.AddWhere(r => SQLFunctions.In(r.tf["ParentID"], monitorId));
                }).Any();
            }
            catch (Exception ex)
            {
                throw new DataLayerException(ex.Message._E());
            }
        }

        /// <summary>
        /// Returns every row of the EmailProperties table with no filter, sorted by
        /// PropertyDisplayName.
        /// </summary>
        public IEnumerable<EmailProperties> GetValidEmailProperties()
        {
            // Starts as null. If ExecuteQuery throws, the catch block rethrows, so this null value
            // never reaches the OrderBy call.
            IEnumerable<EmailProperties> validEmailProperties = null;
            try
            {
                ExecuteQuery((DataLayer.Query query) => 
                {
                    query.AddTable(new DataLayer.QuerySyntax.Table(EmailPropertiesTableName));
                    query.AddFields(s_emailPropertiesPropNames);

                    validEmailProperties = query.Select(r => r.MapToModel<EmailProperties>());
                });
            }
            catch (Exception ex)
            {
                throw new DataLayerException(ex.Message._E());
            }

            return validEmailProperties.OrderBy(prop => prop.PropertyDisplayName);
        }

        /// <summary>
        /// Inserts or updates the mailbox's integration XSLT. For example, an existing connection
        /// row at version 3 is updated to version 4. When no row is found, the reported version is
        /// 0 and the method inserts a new set of rows starting at version 1.
        /// </summary>
        public void UpsertXsltIntoIntegrationTables(string xslt, string mailboxId, string userId)
        {
            try
            {
                int monitorItemVersion;
                // The out version is the current value from the connection row, or 0 when there is
                // none; the update branch adds 1 to it.
                var hasExistingIntegration = this.CheckIfMonitorItemHasExistingIntegrationForXSLT(mailboxId, out monitorItemVersion);
                // Looked up before the branch, so both paths need the mailbox to exist. With no
                // matching mailbox, Single throws, and the catch below turns that into a
                // DataLayerException.
                var mailboxName = this.GetMailboxNameById(mailboxId);
                if (hasExistingIntegration)
                {
                    // Update existing
                    this.UpdateExistingIntegrationTable(mailboxId, userId, monitorItemVersion, xslt);
                }
                else
                {
                    // Insert new
                    this.InsertXsltIntoIntegrationTables(mailboxId, userId, mailboxName, xslt);
                }
            }
            catch (Exception ex)
            {
                throw new DataLayerException(ex.Message._E());
            }
        }

        /// <summary>
        /// Unlike the upsert, this method has no try/catch, so failures reach the caller as raised.
        /// The writes run in link order: the connection row, then the integration that references
        /// it, then the mapping that references the integration, and finally the mailbox update.
        /// </summary>
        public void InsertXsltIntoIntegrationTables(string mailboxId, string userId, string mailboxName, string xslt)
        {
            // Both IDs are generated before any insert so the integration row can point at the
            // connection row and the mapping row can point at the integration.
            var integrationConnectionId = DataLayer.ODB.NewGuid();
            var integrationId = DataLayer.ODB.NewGuid();
            // May be null when no connection row has the name this method looks for; the
            // integration row is then written with a null TargetConnectionLink_RecID.
            var targetId = this.GetTargetHeatDbIntegrationConnectionId();


            // Insert into Frs_def_integration_connection
            this.InsertIntoIntegrationConnectionTable(integrationConnectionId, userId, mailboxId, mailboxName, xslt);

            // Insert into Frs_def_integration
            this.InsertIntoIntegrationTable(integrationId, userId, integrationConnectionId, targetId, mailboxName);

            // Insert into Frs_def_integration_mapping
            this.InsertIntoIntegrationMappingTable(userId, integrationId);

            // Update mailbox integration name
            this.UpdateMailboxWithIntegrationName(mailboxName, mailboxId);
        }

        /// <summary>
        /// Returns the Name of the TenantEmailMailbox row whose RecID is mailboxId. It throws
        /// InvalidOperationException when there is no such row.
        /// </summary>
        public string GetMailboxNameById(string mailboxId)
        {
            string mailboxName = null;
            this.ExecuteQuery((DataLayer.Query query) =>
            {
                query.AddTable(new DataLayer.QuerySyntax.Table("TenantEmailMailbox"));
                query.AddField("Name");

                // Condition IN filtering
                query.AddWhere(r => SQLFunctions.In(r.tf["RecID"], mailboxId));

                // Top = 1 caps the result at one row, so duplicate RecIDs cannot make Single
                // throw; only an empty result can.
                query.Top = 1;

                mailboxName = query.Select(r => r.tf["Name"].FetchString()).Single();
            });

            return mailboxName;
        }

        /// <summary>
        /// Updates every connection row whose CommonLink_RecID is mailboxId. It replaces XSLT,
        /// stamps LastModBy and the UTC time, and sets Version to version + 1 (for example, 2
        /// becomes 3).
        /// </summary>
        public void UpdateExistingIntegrationTable(string mailboxId, string userId, int version, string xslt)
        {
            this.ExecuteQuery((DataLayer.Update update) =>
            {
                update.SetTable("Frs_def_integration_connection");
                update.SetValue("LastModBy", userId);
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.SetValue("Version", version + 1);
                update.SetValue("XSLT", xslt);
                update.AddWhere(r => r.tf["CommonLink_RecID"] == mailboxId);
                update.Execute();
            });
        }

        /// <summary>
        /// Returns the RecId of the first connection row whose Name equals databaseName, or null
        /// when none exists. Callers must accept a null target.
        /// </summary>
        public string GetTargetHeatDbIntegrationConnectionId()
        {
            const string incidentTableName = "Frs_def_integration_connection_t";
            string targetId = null;
            var databaseName = "HEAT DB";
            try
            {
                ExecuteQuery((DataLayer.Query query) =>
                {
                    query.AddTable(new DataLayer.QuerySyntax.Table(incidentTableName));
                    query.AddField("RecId");

                    // Condition IN filtering
                    query.AddWhere(r => SQLFunctions.In(r.tf["Name"], databaseName));
                    query.Top = 1;

                    // FirstOrDefault together with the null check leaves targetId at null when
                    // nothing matches, instead of throwing.
                    var result = query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault();
                    if (result != null)
                    {
                        targetId = result;
                    }
                });
            }
            catch (Exception ex)
            {
                throw new DataLayerException(ex.Message._E());
            }

            return targetId;
        }

        /// <summary>
        /// Reports whether the mailbox already has an integration connection and returns its
        /// Version through the out parameter. A missing row, a null Version and a stored Version of
        /// 0 all give 0 and false. More than one matching row makes SingleOrDefault throw, which is
        /// rethrown as a DataLayerException.
        /// </summary>
        public bool CheckIfMonitorItemHasExistingIntegrationForXSLT(string mailboxId, out int version)
        {
            const string integrationConnectionTableName = "Frs_def_integration_connection_t";
            try
            {
                var integrationConnectionVersions = ExecuteQuery((DataLayer.Query query) =>
                {
                    query.AddTable(new DataLayer.QuerySyntax.Table(integrationConnectionTableName));
                    query.AddField("Version");

                    // Condition IN filtering
                    query.AddWhere(r => SQLFunctions.In(r.tf["CommonLink_RecID"], mailboxId));
                }).Select(r => r.tf["Version"].FetchShort());
                // GetValueOrDefault turns a null version into 0, which is why the next line can
                // use 0 to mean "no integration".
                version = integrationConnectionVersions.SingleOrDefault().GetValueOrDefault();
                return version != 0;
            }
            catch (Exception ex)
            {
                throw new DataLayerException(ex.Message._E());
            }
        }

        /// <summary>
        /// Creates a command of the requested type, sets its Connection, runs queryAction on it,
        /// and returns it. The finally block disposes the command whether the action succeeds or
        /// throws. Being protected virtual, subclasses can override how commands are created and
        /// run.
        /// </summary>
        protected virtual TCommand ExecuteQuery<TCommand>(Action<TCommand> queryAction) where TCommand : Command
        {
            object[] @params = null;
            if (typeof(TCommand) == typeof(DataLayer.Query))
            {
                // Query is constructed with one null constructor argument. For Update and Insert,
                // @params stays null, and Activator then uses the parameterless constructor.
                @params = new object[] { null };
            }

            var instance = (TCommand)Activator.CreateInstance(typeof(TCommand), args: @params);
            try
            {
                instance.Connection = this._connection;
                queryAction(instance);
                return instance;
            }
            finally
            {
                if (instance != null)
                {
                    instance.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the given name into IntegrationName on the mailbox row whose RecID is mailboxId.
        /// The insert path passes the mailbox's own name here.
        /// </summary>
        private void UpdateMailboxWithIntegrationName(string integrationName, string mailboxId)
        {
            this.ExecuteQuery((DataLayer.Update update) =>
            {
                update.SetTable("TenantEmailMailbox");
                update.SetValue("IntegrationName", integrationName);
                update.AddWhere(r => r.tf["RecID"] == mailboxId);
                update.Execute();
            });
        }

        /// <summary>
        /// Adds one mapping row with a new RecId. It points at the integration through the
        /// IntegrationLink_Category and IntegrationLink_RecID pair.
        /// </summary>
        private void InsertIntoIntegrationMappingTable(string userId, string integrationId)
        {
            this.ExecuteQuery((DataLayer.Insert insert) =>
            {
                insert.SetTable("Frs_def_integration_mapping");
                insert.SetValue("RecId", DataLayer.ODB.NewGuid());
                insert.SetValue("CreatedBy", userId);
                insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                insert.SetValue("LastModBy", userId);
                insert.SetValue("LastModDateTime", DateTime.UtcNow);
                insert.SetValue("IntegrationLink_Category", "Frs_def_integration");
                insert.SetValue("IntegrationLink_RecID", integrationId);
                insert.Execute();
            });
        }

        /// <summary>
        /// Adds the source connection row for the mailbox. It is linked back to the mailbox through
        /// CommonLink_RecID and CommonLink_Category, stores the XSLT, and is marked ReadOnly.
        /// </summary>
        private void InsertIntoIntegrationConnectionTable(string connectionId, string userId,
            string mailboxId, string mailboxName, string xslt)
        {
            this.ExecuteQuery((DataLayer.Insert insert) =>
            {
                insert.SetTable("Frs_def_integration_connection");
                insert.SetValue("RecId", connectionId);
                insert.SetValue("CreatedBy", userId);
                insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                insert.SetValue("LastModBy", userId);
                insert.SetValue("LastModDateTime", DateTime.UtcNow);
                insert.SetValue("Name", mailboxName);
                insert.SetValue("Type", "BrideRa.Integration.Adapter.Connection.MsgQueueAdapterConnectionDef");
                insert.SetValue("Server", "Email Listener");
                insert.SetValue("CommonLink_RecID", mailboxId);
                insert.SetValue("CommonLink_Category", "TenantEmailMailbox");
                // Starting at 1 instead of 0 matters, because
                // CheckIfMonitorItemHasExistingIntegrationForXSLT treats version 0 as "no
                // integration" and would otherwise insert a duplicate set of rows.
                insert.SetValue("Version", 1);
                insert.SetValue("XSLT", xslt);
                // Json.NET serializes each KeyValuePair as an object with Key and Value members,
                // so the column holds a JSON array of six such objects.
                insert.SetValue("Settings", JsonConvert.SerializeObject(s_integrationConnectionSettings));
                insert.SetValue("ReadOnly", true);
                insert.Execute();
            });
        }

        /// <summary>
        /// Adds the integration row named after the mailbox plus " mapping", for example "Support
        /// mapping". It links the new source connection and the target connection, both under the
        /// connection category, and is created active and published at version 1.
        /// </summary>
        private void InsertIntoIntegrationTable(string integrationId, string userId,
            string connectionId, string targetId, string mailboxName)
        {
            this.ExecuteQuery((DataLayer.Insert insert) =>
            {
                insert.SetTable("Frs_def_integration");
                insert.SetValue("RecId", integrationId);
                insert.SetValue("CreatedBy", userId);
                insert.SetValue("CreatedDatetime", DateTime.UtcNow);
                insert.SetValue("LastModBy", userId);
                insert.SetValue("LastModDatetime", DateTime.UtcNow);
                // Append Mapping to integration name outside
                insert.SetValue("Name", mailboxName + " mapping");
                insert.SetValue("ConnectionLink_RecID", connectionId);
                insert.SetValue("ConnectionLink_Category", "Frs_def_integration_connection");
                insert.SetValue("Active", 1);
                insert.SetValue("Published", 1);
                insert.SetValue("TargetConnectionLink_RecID", targetId);
                insert.SetValue("TargetConnectionLink_Category", "Frs_def_integration_connection");
                insert.SetValue("Version", 1);
                insert.Execute();
            });
        }

        /// <summary>
        /// Holds the setting schema that defines the connection properties that have to be used by the integration
        /// service when it processes the data honored from the email connection.
        /// <remarks>
        /// 1. protocol - The data provider protocol. 
        /// 2. fileType - If protocol is File, determines the file rendering engine.
        /// 3. fileDelimiter - If fileType is CSV, determines the delimiter.
        /// 4. xmlTableElement - If protocol is Database, determines the XML table element.
        /// 5. xmlRowElement - If protocol is Database, determines the XML row element.
        /// 6. fileEncoding - Determines the file encoding.
        /// </remarks>
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> s_integrationConnectionSettings =
            new List<KeyValuePair<string, string>>()
            {
                    new KeyValuePair<string, string>("protocol", "email"),
                    new KeyValuePair<string, string>("fileType", "hxml"),
                    new KeyValuePair<string, string>("fileDelimiter", ","),
                    new KeyValuePair<string, string>("xmlTableElement", "BusinessObjectList"),
                    new KeyValuePair<string, string>("xmlRowElement", "BusinessObject"),
                    new KeyValuePair<string, string>("fileEncoding", "UTF-8")
            };
    }
}

/*
 * Reads integration connection records and keeps the list of schedules mapped to each integration.
 * createConnectionQuery selects a fixed field list from the connection business object, and
 * readConnectionRecord reads a row back by those same field names, so the two must change
 * together. Schedule mappings are stored as a comma-joined default option whose key is a fixed
 * prefix followed by the integration id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace ActionShared.Helpers.Integration
{
    public static partial class IntegrationHelper
    {
        private const string ConnectionTableRef = "Bradalin_def_integration_connection#";
        private const string MappedSchedulesOptionPrefix = "$Integration$Schedules$";

        /// <summary>
        /// The row fields that readConnectionRecord reads back; "DB" fills Database and "Login"
        /// fills UserName.
        /// </summary>
        private static readonly string[] ConnectionFields = { "RecId", "Name", "Type", "Description", "Server", "DB", "Login", "Password", "Settings" };

        /// <summary>
        /// Passwords are left out unless the caller passes PasswordFieldBehavior.Include.
        /// </summary>
        public static ObjectQuery createConnectionQuery(ISessionContext context, out ObjectTable connectionTable, PasswordFieldBehavior passwordFieldBehavior = PasswordFieldBehavior.Exclude)
        {
            var query = new ObjectQuery(context, false, passwordFieldBehavior);
            connectionTable = query.AddTable(ConnectionTableRef);
            query.AddFields(connectionTable.TableKey, ConnectionFields);
            return query;
        }

        public static ConnectionInfo readConnectionRecord(Record record, ObjectTable connectionTable)
        {
            return new ConnectionInfo
            {
                RecId = record.of[connectionTable.TableKey, "RecId"].GetString(),
                Name = record.of[connectionTable.TableKey, "Name"].GetString(),
                Type = record.of[connectionTable.TableKey, "Type"].GetString(),
                Description = record.of[connectionTable.TableKey, "Description"].GetString(),
                Server = record.of[connectionTable.TableKey, "Server"].GetString(),
                Database = record.of[connectionTable.TableKey, "DB"].GetString(),
                UserName = record.of[connectionTable.TableKey, "Login"].GetString(),
                Password = record.of[connectionTable.TableKey, "Password"].GetString(),
                Settings = record.of[connectionTable.TableKey, "Settings"].GetString()
            };
        }

        public static ConnectionInfo getConnectionInfoById(string connectionId, ISessionContext context)
        {
            ObjectTable connectionTable;
            // Passwords are included here. The first matching record is returned, and an empty
            // ConnectionInfo rather than null when none matches.
            var query = createConnectionQuery(context, out connectionTable, PasswordFieldBehavior.Include);
            query.AddWhere(r => r.of[connectionTable.TableKey, "RecId"] == (DataValue)connectionId);
            using (var connection = new Connection(context))
            {
                query.Connection = connection;
                foreach (Record record in query)
                {
                    return readConnectionRecord(record, connectionTable);
                }
            }

            return new ConnectionInfo();
        }

        public static void MapSchedules(string integrationId, List<string> scheduleIds, ISessionContext context)
        {
            // Blank ids and duplicates are dropped, so ["a", "", "b", "a"] is stored as "a,b"; a
            // null list, or one with nothing left, passes null as the value.
            var value = scheduleIds == null ? null : string.Join(",", scheduleIds.Where(id => !string.IsNullOrEmpty(id)).Distinct());
            using (var connection = new Connection(context))
            {
                UserOptionController.SaveDefaultOption(MappedSchedulesOptionPrefix + integrationId, string.IsNullOrEmpty(value) ? null : value, connection);
            }
        }

        public static List<string> GetMappedSchedules(string integrationId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var value = UserOptionController.GetDefaultOption(connection, MappedSchedulesOptionPrefix + integrationId);
                // A missing or empty option gives an empty list, and empty pieces between commas
                // are skipped.
                return string.IsNullOrEmpty(value)
                    ? new List<string>()
                    : value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }
    }
}

/*
 * Shared helpers for the dashboard metadata stores. ReadRows turns query results into
 * case-insensitive column-to-value dictionaries, and the Text, Flag, Number and Date extensions
 * read those dictionaries, falling back to defaults for missing or null values. Quote builds SQL
 * string literals for WHERE clauses. AddCommand wraps commands in a deferred action that runs them
 * on the caller's connection and records failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    internal static class DashboardMetadataStore
    {
        /// <summary>
        /// Only the listed columns are fetched and copied. A null or empty keyValue leaves the
        /// query unfiltered, so the whole table is returned.
        /// </summary>
        public static List<Dictionary<string, object>> ReadRows(IConnection connection, string table, string keyColumn, string keyValue, params string[] columns)
        {
            var query = new Query { Connection = connection };
            query.AddTable(table);
            query.AddFields(columns);
            if (!string.IsNullOrEmpty(keyValue))
            {
                query.AddWhere(r => r.tf[keyColumn] == keyValue);
            }

            var rows = new List<Dictionary<string, object>>();
            foreach (var record in query)
            {
                // The keys ignore case, so row.Text("recid") finds the "RecId" column.
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var column in columns)
                {
                    var value = record.tf[column];
                    // Database nulls are stored as null, which the readers below map to their
                    // defaults.
                    row[column] = value.IsNull() ? null : value.GetValue();
                }
                rows.Add(row);
            }
            return rows;
        }

        public static string Text(this Dictionary<string, object> row, string column)
        {
            object value;
            // A missing column or a null value gives null; any other value goes through
            // Convert.ToString.
            return row.TryGetValue(column, out value) && value != null ? Convert.ToString(value) : null;
        }

        public static bool Flag(this Dictionary<string, object> row, string column)
        {
            object value;
            // A missing column or a null value reads as false.
            return row.TryGetValue(column, out value) && value != null && Convert.ToBoolean(value);
        }

        public static int Number(this Dictionary<string, object> row, string column)
        {
            object value;
            // A missing column or a null value reads as 0.
            return row.TryGetValue(column, out value) && value != null ? Convert.ToInt32(value) : 0;
        }

        public static DateTime Date(this Dictionary<string, object> row, string column)
        {
            object value;
            // Anything that is not a DateTime, null included, reads as 2000-01-01, the same date
            // the update methods use as their cut-off for a real modification time.
            return row.TryGetValue(column, out value) && value is DateTime ? (DateTime)value : new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// The commands run in the given order on the connection passed in when the action is
        /// invoked, and the change log is written only if every command succeeded. An exception
        /// stops the remaining commands and is added to transactionalResult instead of being
        /// rethrown.
        /// </summary>
        public static void AddCommand(List<Action<IConnection, List<TransactionalResult>>> actions, ISessionContext sessionContext, bool inMemoryValidator, ChangeLogState changeLogState, params CommandNonQuery[] commands)
        {
            actions.Add((connection, transactionalResult) =>
            {
                try
                {
                    foreach (var command in commands)
                    {
                        command.Connection = connection;
                        command.Execute();
                    }

                    if (changeLogState != null)
                    {
                        ChangeLogger.LogChangeLog(sessionContext, connection, changeLogState);
                    }
                }
                catch (Exception e)
                {
                    // A message starting with "Warning:" becomes a warning carrying the message
                    // text. Under the in-memory validator, any other failure becomes an error with
                    // just the message; otherwise the error carries the exception itself.
                    var warning = e.Message.StartsWith("Warning:");
                    transactionalResult.Add(warning || inMemoryValidator
                        ? new TransactionalResult(warning ? TransactionalResult.TransactionalWarning : TransactionalResult.TransactionalError, e.Message)
                        : new TransactionalResult(TransactionalResult.TransactionalError, e));
                }
            });
        }

        public static string Quote(string value)
        {
            // For example, O'Brien becomes 'O''Brien', and null becomes the empty literal ''.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}

/*
 * Reads report definitions for one data source, type selector, source type and language. Both
 * public queries append their own ending to the shared Select text and pass one extra named
 * parameter to Read. Read uses the connection parameters of an attached application whose
 * connection string matches; otherwise it uses a SqlClient connection on the given string. It then
 * maps each row into a ReportDefinition. Every call opens and disposes its own connection, so
 * nothing is held between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DataLayer;
using HEAT.Reporting.Data.Contract.Enums;
using HEAT.Reporting.Data.Contract.Models;

namespace HEAT.Reporting.Data.Entity.Repositories
{
    public class ReportDefinitionRepository : IDisposable
    {
        /// <summary>
        /// Ends with AND, so every caller must append at least one more condition. On its own the
        /// text is not complete SQL.
        /// </summary>
        private const string Select = "SELECT RecId, Name, UserId, IsGlobal, IsDefault, DataSourceName, DataSourceType, TypeSelector, LanguageId, Role FROM ReportDefinition" +
            " WHERE DataSourceName = @DataSourceName AND TypeSelector = @TypeSelector AND DataSourceType = @DataSourceType AND LanguageId = @LanguageId AND ";

        private readonly string connectionString;

        public ReportDefinitionRepository(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Returns the first row with IsDefault = 1 and the given role, or null when none matches.
        /// There is no ORDER BY, so if several rows match, the database decides which one comes
        /// first.
        /// </summary>
        public ReportDefinition GetDefault(string dataSourceName, string typeSelector, DataSourceType dataSourceType, string languageId, string role)
        {
            return Read(Select + "IsDefault = 1 AND Role = @Role", dataSourceName, typeSelector, dataSourceType, languageId, "@Role", role).FirstOrDefault();
        }

        /// <summary>
        /// Returns non-default definitions that belong to the user or are marked global, ordered by
        /// name.
        /// </summary>
        public IEnumerable<ReportDefinition> GetByUserIdAndLanguageId(string userId, string dataSourceName, string typeSelector, DataSourceType dataSourceType, string languageId)
        {
            return Read(Select + "IsDefault = 0 AND (UserId = @UserId OR IsGlobal = 1) ORDER BY Name", dataSourceName, typeSelector, dataSourceType, languageId, "@UserId", userId);
        }

        // the reporting database is the one its connection string names, through the provider of the tenant attached with that string
        private List<ReportDefinition> Read(string sql, string dataSourceName, string typeSelector, DataSourceType dataSourceType, string languageId, string name, string value)
        {
            // Matches an attached application by exact, case-sensitive equality of its connection
            // string; null connection parameters are skipped.
            var attached = ODB.GetAttachedApplicationIds().Select(ODB.GetConnectionParams).FirstOrDefault(p => p?.ConnectionString == connectionString);
            var result = new List<ReportDefinition>();
            // When no attached application matches, the connection falls back to the SqlClient
            // provider with the repository's own connection string.
            using (var connection = new Connection(attached ?? new ConnectionParams("System.Data.SqlClient", connectionString, false, null)))
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // values and names pair by index, and the fifth entry is the caller's extra
                // parameter. A null typeSelector binds as an empty string, so it matches rows
                // whose TypeSelector is empty. The enum binds as its integer, for example
                // TableBase as 1.
                var values = new object[] { dataSourceName, typeSelector ?? string.Empty, (int)dataSourceType, languageId, value };
                var names = new[] { "@DataSourceName", "@TypeSelector", "@DataSourceType", "@LanguageId", name };
                for (int i = 0; i < names.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = names[i];
                    // Any other null value binds as DBNull.Value, the ADO.NET marker for a
                    // database NULL.
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are read by position, in the order of the Select list. GetString
                        // is called unchecked on every column except UserId and Role, which are
                        // tested for NULL first. IsGlobal, IsDefault and DataSourceType go through
                        // Convert, so both bit and integer storage convert.
                        result.Add(new ReportDefinition
                        {
                            RecId = reader.GetString(0), Name = reader.GetString(1), UserId = reader.IsDBNull(2) ? null : reader.GetString(2),
                            IsGlobal = Convert.ToBoolean(reader.GetValue(3)), IsDefault = Convert.ToBoolean(reader.GetValue(4)),
                            DataSourceName = reader.GetString(5), DataSourceType = (DataSourceType)Convert.ToInt32(reader.GetValue(6)),
                            TypeSelector = reader.GetString(7), LanguageId = reader.GetString(8), Role = reader.IsDBNull(9) ? null : reader.GetString(9)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Nothing is held open between calls, so there is nothing to release here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

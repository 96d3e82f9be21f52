/*
 * Checks SQL Server identity data against the GUID the server reports for the connection's current
 * database.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.Maintenance
{
    internal static partial class MetaDataProviderIdentity
    {
        private sealed partial class SqlServerIdentityValidator
        {
            // The metadata identity is the GUID of the database the connection points to.
            public bool Validate(IConnection connection, byte[] data)
            {
                // Anything but 16 bytes is rejected before the connection is opened, since a Guid
                // is built from exactly 16.
                if (data == null || data.Length != 16)
                    return false;

                // The connection is opened here and left open for the caller.
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = string.Format(
                        "SELECT {0} FROM {1} {2} INNER JOIN {3} {4} ON {5} = {6} WHERE {7} = @name",
                        DatabaseRecoveryStatus.Columns.DatabaseGuid,
                        DatabaseRecoveryStatus.Table, DatabaseRecoveryStatus.Alias,
                        Databases.Table, Databases.Alias,
                        DatabaseRecoveryStatus.Columns.DatabaseId, Databases.Columns.DatabaseId,
                        Databases.Columns.DatabaseName);
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@name";
                    // The database name goes in as a parameter; only table and column names are
                    // formatted into the text.
                    parameter.Value = connection.Database();
                    command.Parameters.Add(parameter);

                    var value = command.ExecuteScalar();
                    // No row, or a value that is not a Guid, yields false; the bytes are read in
                    // the layout Guid.ToByteArray produces.
                    return value is Guid guid && guid == new Guid(data);
                }
            }
        }
    }
}

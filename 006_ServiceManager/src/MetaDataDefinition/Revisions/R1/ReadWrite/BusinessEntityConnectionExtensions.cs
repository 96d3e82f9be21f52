/*
 * Looks up a row by RecId through the given connection. When the row exists, it is wrapped in a
 * SystemBusinessEntity that later saves field changes over a connection of its own.
 */
using DataLayer;

namespace ServiceManager.MetaDataDefinition.Revisions.R1.ReadWrite
{
    public static class BusinessEntityConnectionExtensions
    {
        /// <summary>
        /// The row of the table with the RecId, or null when there is none.
        /// </summary>
        public static ISystemBusinessEntity TryGetBusinessEntity(this IConnection connection, string tableName, string recId)
        {
            if (connection == null || string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(recId))
            {
                return null;
            }
            using (var query = new global::DataLayer.Query() { Connection = connection })
            {
                query.AddField("RecId");
                query.AddTable(tableName);
                query.AddWhere(r => r.tf["RecId"] == recId);
                // Only the first matching row is used, and returning inside the loop still
                // disposes the query through the using block.
                foreach (Record r in query)
                {
                    // The entity gets fresh ConnectionParams copied from the connection's settings
                    // rather than the connection itself, so it opens its own connection when
                    // saving.
                    var connectionParams = new ConnectionParams(connection.Provider, connection.ConnectionString, connection.UseServerTimeZone, connection.ApplicationID);
                    return new SystemBusinessEntity(connectionParams, tableName, recId);
                }
            }
            return null;
        }
    }
}

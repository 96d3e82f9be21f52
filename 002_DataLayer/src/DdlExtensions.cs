/*
 * These IDdl extensions call the three-argument readers for the current and original table schema,
 * always passing true as the last argument.
 */
namespace DataLayer
{
    internal static class DdlExtensions
    {
        internal static SchemaTableInfo GetTableSchema(this IDdl ddl, IConnection connection, string tableName)
        {
            return ddl.GetTableSchema(connection, tableName, true);
        }

        internal static SchemaTableInfo GetOriginalTableSchema(this IDdl ddl, IConnection connection, string tableName)
        {
            return ddl.GetOriginalTableSchema(connection, tableName, true);
        }
    }
}

/*
 * Pairs a table reference with a resolved table name; the private constructor leaves CreateDynamic
 * as the only way to build one.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Internal
{
    public class DynamicTable
    {
        private DynamicTable(string tableRef, string tableName)
        {
            TableRef = tableRef;
            TableName = tableName;
        }

        public string TableRef { get; private set; }

        public string TableName { get; private set; }

        public static DynamicTable CreateDynamic(string tableRef, ISessionContext sessionContext)
        {
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            // If no metadata is found, the name falls back to the reference with trailing '#'
            // characters removed, e.g. "Change#" becomes "Change"; a null reference gives an empty
            // name.
            string tableName = table != null ? table.TableName : (tableRef ?? string.Empty).TrimEnd('#');
            return new DynamicTable(tableRef, tableName);
        }
    }
}

/*
 * Fixed set of staging table names, of which only the history table exists. ToString yields the
 * table name.
 */
namespace SaaS.WebUI.Staging
{
    public sealed class Table
    {
        public static readonly Table HistoryTable = new Table("Frs_ops_staging_history");

        private Table(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        public override string ToString()
        {
            return TableName;
        }
    }
}

/*
 * Lets any table name call GetAuditTableRef directly, forwarding to AuditHistoryTableMetadata.
 */
namespace DataLayer
{
    public static class AuditTableNameExtensions
    {
        public static string GetAuditTableRef(this string tableName)
        {
            return AuditHistoryTableMetadata.GetAuditTableRef(tableName);
        }
    }
}

/*
 * Reports whether a table has full-text search index metadata; a null table counts as not indexed.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceHelpers.WebService
{
    public abstract class ServiceControllerBase
    {
        public static bool IsTableFullTextIndexed(ITableMetaData table, ISessionContext sessionContext)
        {
            return table != null && table.FullTextSearchIndex != null;
        }
    }
}

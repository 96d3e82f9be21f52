/*
 * Adds an enum-typed overload that forwards to the bool overload, with AllowSynonyms passing true
 * and IgnoreSynonyms passing false.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Security
{
    public static partial class Authorization
    {
        public enum SynonymHandling
        {
            AllowSynonyms,
            IgnoreSynonyms
        }

        public static IRowConditionDefinition GetBusinessObjectRowCondition(ISessionContext context, ITableMetaData table, SynonymHandling synonymHandling)
        {
            return GetBusinessObjectRowCondition(context, table, synonymHandling == SynonymHandling.AllowSynonyms);
        }
    }
}

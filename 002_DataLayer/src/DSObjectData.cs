/*
 * Pairs a table's metadata with the name shown for it.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class DSObjectData
    {
        public ITableMetaData tableMetaData { get; set; }
        public string displayName { get; set; }
    }
}

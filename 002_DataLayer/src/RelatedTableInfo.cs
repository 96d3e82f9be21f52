/*
 * Holds a related table's metadata with its relationship tag and display name.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class RelatedTableInfo
    {
        public ITableMetaData Table;
        public string RelationshipTag;
        public string RelationshipDisplayName;
    }
}

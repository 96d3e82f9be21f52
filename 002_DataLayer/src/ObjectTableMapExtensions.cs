/*
 * Extension overloads that fill in join arguments: AddRelatedTable defaults to no relationship tag
 * and a left outer join, AddRel2Table always uses QueryJoinKind.Default.
 */
using MetaDataDefinition;

namespace DataLayer
{
    public static class ObjectTableMapExtensions
    {
        public static ObjectTable AddRelatedTable(this ObjectTableMap map, string tableKey, string tableRef, ObjectTable parentTable, string relationshipTag = null, QueryJoinKind joinKind = QueryJoinKind.LeftOuter)
        {
            return map.AddRelatedTable(tableKey, tableRef, parentTable, relationshipTag, joinKind);
        }

        public static ObjectTable AddRel2Table(this ObjectTableMap map, string tableKey, string rel2Name, ObjectTable parentTable)
        {
            return map.AddRel2Table(tableKey, rel2Name, parentTable, QueryJoinKind.Default);
        }
    }
}

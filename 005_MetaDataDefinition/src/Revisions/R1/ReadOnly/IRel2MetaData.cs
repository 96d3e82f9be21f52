/*
 * Read-only view of a two-sided relationship: the names at each end, the table at the far end,
 * which side is master, binding, cardinality and required flags for both ends, a join condition or
 * link table, an extra where condition, field updates to push across, and fields whose objects are
 * included.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IRel2MetaData
	{
		string HereName { get; }
		string ThereName { get; }
		string DesignerName { get; }
		string TableRefThere { get; }
		bool MasterHere { get; }
		bool System { get; }
		RelationshipBinding Binding { get; }
		string R148RelTag { get; }
		RelationshipCardinality HereCardinality { get; }
		RelationshipCardinality ThereCardinality { get; }
		bool HereRequired { get; }
		bool ThereRequired { get; }
		Rel2JoinCondition JoinCondition { get; }
		IExpressionMetaData WhereCondition { get; }
		Rel2LinkTable LinkTable { get; }
		IReadOnlyList<IRelationshipUpdateFields> UpdateFields { get; }
		IReadOnlyList<IncludeObjectsFromField> IncludeObjectsFromFields { get; }
	}
}

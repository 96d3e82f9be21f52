/*
 * Read-only view of one relationship from a table: tag and names, foreign key, implementation,
 * field updates, condition, cardinality and required flags for each end, direction, binding, link
 * table name and its field mapping, subtype handling, deprecation, permissions and a copy method.
 * RelationshipMetaData is the writable implementation.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IRelationshipMetaData
	{
		string Tag { get; }
		string DesignerName { get; }
		string DisplayName { get; }
		IForeignKeyFields ForeignKey { get; }
		RelationshipImplementation Implementation { get; }
		IReadOnlyList<IRelationshipUpdateFields> UpdateFields { get; }
		IExpressionMetaData Condition { get; }
		RelationshipCardinality HereCardinality { get; }
		RelationshipCardinality ThereCardinality { get; }
		bool HereRequired { get; }
		bool ThereRequired { get; }
		bool HerePreventDelete { get; }
		RelationshipDirection Direction { get; }
		RelationshipBinding Binding { get; }
		string LinkTableName { get; }
		bool FullTextSearchIndex { get; }
		IReadOnlyList<string> CompositeTypeFilter { get; }
		IReadOnlyDictionary<string, string> LinkTableFieldMapping { get; }
		bool IsASymmetric { get; }
		string OwnerTargetSubtypeFieldRef { get; }
		bool IsCommonlyUsed { get; }
		bool IsDeprecated { get; }
		string TargetDefaultSubtype { get; }
		IReadOnlyList<IncludeObjectsFromField> IncludeObjectsFromFields { get; }
		Permissions? Permissions { get; }
		/// <summary>
		/// A text form of the two cardinalities; RelationshipMetaData builds it as Here:There, so
		/// One and Many give "One:Many".
		/// </summary>
		string Cardinality { get; }
		object Clone();
	}
}

/*
 * Writable definition of one relationship from a table: tag, names, foreign key, implementation,
 * cardinalities, direction, binding, link table details and permissions. Readers reach it through
 * IRelationshipMetaData, whose explicit members return its own lists, dictionaries and objects
 * under read-only types, and through IPermission and ICloneable. Clone gives a copy whose foreign
 * key can be changed without touching the original.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RelationshipMetaData : IRelationshipMetaData, IPermission, System.ICloneable
	{
		public string Tag { get; set; }
		public string DesignerName { get; set; }
		public string DisplayName { get; set; }
		public ForeignKeyFields ForeignKey { get; set; }
		public RelationshipImplementation Implementation { get; set; }
		public List<RelationshipUpdateFields> UpdateFields { get; set; }
		public ExpressionMetaData Condition { get; set; }
		public RelationshipCardinality HereCardinality { get; set; }
		public RelationshipCardinality ThereCardinality { get; set; }
		public bool HereRequired { get; set; }
		public bool ThereRequired { get; set; }
		public bool HerePreventDelete { get; set; }
		public RelationshipDirection Direction { get; set; }
		public RelationshipBinding Binding { get; set; }
		public string LinkTableName { get; set; }
		public bool FullTextSearchIndex { get; set; }
		public List<string> CompositeTypeFilter { get; set; }
		public Dictionary<string, string> LinkTableFieldMapping { get; set; }
		public bool IsASymmetric { get; set; }
		public string OwnerTargetSubtypeFieldRef { get; set; }
		public bool IsCommonlyUsed { get; set; }
		public bool IsDeprecated { get; set; }
		public string TargetDefaultSubtype { get; set; }
		public List<IncludeObjectsFromField> IncludeObjectsFromFields { get; set; }
		public Permissions? Permissions { get; set; }

		/// <summary>
		/// Each of these returns the same instance the writable property holds, not a copy, so
		/// later edits show through the interface and a null stays null.
		/// </summary>
		IForeignKeyFields IRelationshipMetaData.ForeignKey => ForeignKey;
		IReadOnlyList<IRelationshipUpdateFields> IRelationshipMetaData.UpdateFields => UpdateFields;
		IExpressionMetaData IRelationshipMetaData.Condition => Condition;
		IReadOnlyList<string> IRelationshipMetaData.CompositeTypeFilter => CompositeTypeFilter;
		IReadOnlyDictionary<string, string> IRelationshipMetaData.LinkTableFieldMapping => LinkTableFieldMapping;
		IReadOnlyList<IncludeObjectsFromField> IRelationshipMetaData.IncludeObjectsFromFields => IncludeObjectsFromFields;
		/// <summary>
		/// Joins the two enum names with a colon, so HereCardinality One and ThereCardinality Many
		/// give "One:Many".
		/// </summary>
		string IRelationshipMetaData.Cardinality => string.Format("{0}:{1}", HereCardinality, ThereCardinality);

		public object Clone()
		{
			// the foreign key is copied too: a reversed clone (ObjectGraphBuilder) rewrites its fields
			var clone = (RelationshipMetaData)MemberwiseClone();
			// MemberwiseClone copies fields shallowly, so UpdateFields, Condition,
			// CompositeTypeFilter, LinkTableFieldMapping and IncludeObjectsFromFields stay shared
			// with the original; only the foreign key gets a fresh ForeignKeyFields holding its
			// three field values, and a null foreign key stays null.
			if (ForeignKey != null)
			{
				clone.ForeignKey = new ForeignKeyFields { PKField = ForeignKey.PKField, FKField = ForeignKey.FKField, FKCategoryField = ForeignKey.FKCategoryField };
			}
			return clone;
		}
	}
}

/*
 * Holds what a hierarchical query needs: the base query, the id and parent-id fields, the name for
 * the records and the level column name. Only the query is checked for null.
 * GetTreeIdFieldsFromRelTag resolves a table's self relationship by its tag and returns the column
 * names of its two key fields.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
	public class TreeQuery
	{
		public TreeQuery(Query query, ObjectField idField, ObjectField parentIdField, string recordsName, string levelColumnName)
		{
			// A null query throws here; the other values may be null.
			Query = query ?? throw new ArgumentNullException(nameof(query));
			IdField = idField;
			ParentIdField = parentIdField;
			RecordsName = recordsName;
			LevelColumnName = levelColumnName;
		}

		public Query Query { get; private set; }

		public ObjectField IdField { get; private set; }

		public ObjectField ParentIdField { get; private set; }

		public string RecordsName { get; private set; }

		public string LevelColumnName { get; private set; }

		public static void GetTreeIdFieldsFromRelTag(ITableMetaData table, string selfRelationshipTag, ISessionContext session, out string idColumnName, out string parentIdColumnName)
		{
			// the self relationship's foreign key: its FK field (parent id) holds the PK field (id) of the parent record
			IRelationshipMetaData rel = table.FindRelationship(session, table, selfRelationshipTag);
			// A missing relationship, or one without a foreign key, throws a localized error that
			// names the table on both sides and the tag.
			if (rel == null || rel.ForeignKey == null)
				throw new ObjectQueryRelatedFieldException(S._E("Unable to resolve relationship from {0} to {1} via reference name '{2}'.", table.TableRef, table.TableRef, selfRelationshipTag).SetLocalized());
			// The primary-key side is the record's own id, and the foreign-key side holds its
			// parent's id.
			idColumnName = rel.ForeignKey.PKField.ToThisRecord();
			parentIdColumnName = rel.ForeignKey.FKField.ToThisRecord();
		}
	}
}

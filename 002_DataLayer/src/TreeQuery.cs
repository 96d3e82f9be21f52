using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
	public class TreeQuery
	{
		public TreeQuery(Query query, ObjectField idField, ObjectField parentIdField, string recordsName, string levelColumnName)
		{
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
			throw new NotImplementedException();
		}
	}
}

/*
 * Writable definition of a two-sided relationship with public setters throughout, handed to
 * readers as IRel2MetaData. Its list and expression properties use concrete types, and explicit
 * interface members present them under the read-only interface types.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class Rel2MetaData : IRel2MetaData
	{
		public string HereName { get; set; }
		public string ThereName { get; set; }
		public string DesignerName { get; set; }
		public string TableRefThere { get; set; }
		public bool MasterHere { get; set; }
		public bool System { get; set; }
		public RelationshipBinding Binding { get; set; }
		public string R148RelTag { get; set; }
		public RelationshipCardinality HereCardinality { get; set; }
		public RelationshipCardinality ThereCardinality { get; set; }
		public bool HereRequired { get; set; }
		public bool ThereRequired { get; set; }
		public Rel2JoinCondition JoinCondition { get; set; }
		public ExpressionMetaData WhereCondition { get; set; }
		public Rel2LinkTable LinkTable { get; set; }
		public List<RelationshipUpdateFields> UpdateFields { get; set; }
		public List<IncludeObjectsFromField> IncludeObjectsFromFields { get; set; }

		/// <summary>
		/// These explicit members return the same list and expression objects, not copies, so
		/// changes made through the writable properties show through IRel2MetaData, and a null list
		/// stays null.
		/// </summary>
		IReadOnlyList<IRelationshipUpdateFields> IRel2MetaData.UpdateFields => UpdateFields;
		IReadOnlyList<IncludeObjectsFromField> IRel2MetaData.IncludeObjectsFromFields => IncludeObjectsFromFields;
		IExpressionMetaData IRel2MetaData.WhereCondition => WhereCondition;
	}
}

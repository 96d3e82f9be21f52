/*
 * A named expression stored for a table, with its description, data type, the expression and its
 * pretty text. Its composite Id is built by RuleOverrideMetaData.CreateId, so the same separator
 * and splitting rules apply.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_stored_expressions", "Name", "TableRef")]
	public class StoredExpressionMetaData : IMetaData, IStoredExpressionMetaData
	{
		/// <summary>
		/// An explicit id wins over the computed one; a clone copies it, so clones keep the old id
		/// even after Name or TableRef change.
		/// </summary>
		private string _id;
		// the key of its row: Name|TableRef, as the repository reads it back (AddExpression posts the parts only)
		public string Id { get { return _id ?? RuleOverrideMetaData.CreateId(Name, TableRef); } set { _id = value; } }
		public string Name { get; set; }
		public string TableRef { get; set; }
		public string Description { get; set; }
		public string DataType { get; set; }
		public ExpressionMetaData Expression { get; set; }
		public string ExpressionPrettyText { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		IExpressionMetaData IStoredExpressionMetaData.Expression => Expression;

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}

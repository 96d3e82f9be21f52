/*
 * Ties a metadata class or interface to its table, id field and optional second id field, which
 * defaults to null. For example, PermissionMetaData gives TableRef as its id.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
	public class MetaDataTypeAttribute : Attribute
	{
		public MetaDataTypeAttribute(string tableName, string idField, string secondIdField = null)
		{
			TableName = tableName;
			IdField = idField;
			SecondIdField = secondIdField;
		}

		public string TableName { get; }
		public string IdField { get; }
		public string SecondIdField { get; }
	}
}

/*
 * Read-only field definition: storage shape (type, length, scale, nullable, stored, unique), an
 * optional link, display and designer text, ownership and visibility flags, source field and
 * table, and nullable permissions. Null permissions make PermissionsExtensions.IsCreatable return
 * false.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFieldMetaData
	{
		string FieldName { get; }
		string Name { get; }
		DBDataType DataType { get; }
		int Length { get; }
		int Scale { get; }
		bool Nullable { get; }
		bool Stored { get; }
		ILinkMetaData Link { get; }
		bool System { get; }
		bool IsLocalizable { get; }
		IReadOnlyDictionary<string, object> Annotations { get; }
		string DisplayName { get; }
		bool Unique { get; }
		string Description { get; }
		string DesignerName { get; }
		bool CommonlySearched { get; }
		bool HideFromUI { get; }
		DateTimeFieldFormat Format { get; }
		bool IsInternal { get; }
		bool IsBradalinOwned { get; }
		bool IsFrsOwned { get; }
		FieldType FieldType { get; }
		bool IsContractField { get; }
		string SourceFieldName { get; }
		string SourceTableRef { get; }
		Permissions? Permissions { get; }
		bool ComputeHash { get; }
		bool IsCommonlyUsed { get; }
		object Clone();
	}
}

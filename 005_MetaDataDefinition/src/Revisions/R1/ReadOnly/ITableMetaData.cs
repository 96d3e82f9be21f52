/*
 * Read-only view of a full table definition, extending its short form with everything needed to
 * work with the table's data: fields and the map from field names, validated fields, both kinds of
 * relationships, calculated rules, indexes, full-text and encryption settings, external data,
 * composite type details, search default and preview fields, auditing and locking flags, and
 * annotations. Clone returns object, so callers cast the result.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface ITableMetaData : ITableMetaDataBrief, IReadOnlyMetaData
	{
		string TableRef { get; }
		string TableName { get; }
		string DesignerName { get; }
		string DisplayName { get; }
		string Description { get; }
		string Name { get; }
		IReadOnlyDictionary<string, IFieldMetaData> Fields { get; }
		string PrimaryKeyFieldRef { get; }
		IReadOnlyDictionary<string, string> FieldNamesToRef { get; }
		IReadOnlyDictionary<string, IValidatedFieldMetaData> ValidatedFields { get; }
		IReadOnlyDictionary<string, IRelationshipMetaData> Relationships { get; }
		IReadOnlyDictionary<string, IRel2MetaData> Rel2 { get; }
		ObjectType ObjectType { get; }
		/// <summary>
		/// FullTextSearchIndex and ExternalData, like the values of FieldsPublicEncryption, are
		/// exposed as concrete types rather than interfaces.
		/// </summary>
		FullTextSearchIndexMetaData FullTextSearchIndex { get; }
		string TypeSelectorFieldRef { get; }
		IReadOnlyList<string> CompositeContracts { get; }
		IReadOnlyDictionary<string, IFieldCalculateRule> CalculatedRules { get; }
		string DisplayFieldRef { get; }
		string StateFieldRef { get; }
		string SubtypeName { get; }
		IReadOnlyDictionary<string, IIndexMetaData> Indexes { get; }
		IReadOnlyList<string> AuditedFieldsAndRelationships { get; }
		string CompositeBase { get; }
		string CompositeType { get; }
		bool IsExternalData { get; }
		ExternalDataMetaData ExternalData { get; }
		/// <summary>
		/// Annotation values are untyped objects keyed by string, so readers cast each value they
		/// take.
		/// </summary>
		IReadOnlyDictionary<string, object> Annotations { get; }
		IReadOnlyDictionary<string, IFieldEncryptionMetaData> FieldsEncryption { get; }
		IReadOnlyDictionary<string, FieldPublicEncryptionMetaData> FieldsPublicEncryption { get; }
		IReadOnlyList<IDisplayField> SearchDefaultFields { get; }
		IReadOnlyList<IDisplayField> SearchPreviewFields { get; }
		bool AuditObjectChanges { get; }
		bool AuditObjectView { get; }
		bool PureValidationObject { get; }
		string ModalForm { get; }
		string IsNeuronsWorkflowExecutedFieldRef { get; }
		bool System { get; }
		bool IsBradalinOwned { get; }
		bool IsFrsOwned { get; }
		bool IsInChangeControl { get; }
		bool IsRecordLockingEnabled { get; }
		bool ClusteredPrimaryKey { get; }
		bool CommonlyUsed { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
		string Id { get; }

		object Clone();
	}
}

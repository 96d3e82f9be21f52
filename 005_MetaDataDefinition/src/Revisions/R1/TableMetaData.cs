/*
 * Describes one business table: its names, fields, relationships, indexes, composite and
 * external-data settings, encryption maps, search display fields, and audit and ownership flags.
 * Id forwards to TableRef, the key named in the attribute and marked with the Id attribute.
 * Readers go through ITableMetaData, whose dictionary members call ReadOnlyViews on every read,
 * while FieldNamesToRef builds a case-insensitive lookup from field names to field keys. Some maps
 * exist from the start or are created on first read; others, Fields among them, stay null until
 * set.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_tables", "TableRef")]
	public class TableMetaData : IMetaData, ITableMetaData, IObjectDef
	{
		[Id, DBField(DataType = DBDataType.NVarChar)]
		public string TableRef { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		public string TableName { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		public string DesignerName { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		[Localizable]
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public Dictionary<string, FieldMetaData> Fields { get; set; }
		public string PrimaryKeyFieldRef { get; set; }
		/// <summary>
		/// ValidatedFields and Indexes start empty, so adding to them needs no null check; Fields,
		/// Relationships, Rel2 and CalculatedRules have no initializer.
		/// </summary>
		public Dictionary<string, ValidatedFieldMetaData> ValidatedFields { get; set; } = new Dictionary<string, ValidatedFieldMetaData>();
		public Dictionary<string, RelationshipMetaData> Relationships { get; set; }
		public Dictionary<string, Rel2MetaData> Rel2 { get; set; }
		public ObjectType ObjectType { get; set; }
		public FullTextSearchIndexMetaData FullTextSearchIndex { get; set; }
		public string TypeSelectorFieldRef { get; set; }
		public List<string> CompositeContracts { get; set; }
		public Dictionary<string, FieldCalculateRule> CalculatedRules { get; set; }
		public string DisplayFieldRef { get; set; }
		public string StateFieldRef { get; set; }
		public string SubtypeName { get; set; }
		public Dictionary<string, IndexMetaData> Indexes { get; set; } = new Dictionary<string, IndexMetaData>();
		public List<string> AuditedFieldsAndRelationships { get; set; }
		public string CompositeBase { get; set; }
		public string CompositeType { get; set; }
		public bool IsExternalData { get; set; }
		public ExternalDataMetaData ExternalData { get; set; }
		public Dictionary<string, object> Annotations { get; set; }
		// none (a stored null, the audit tables the data layer makes) is an empty set: the designer's key checks read them as such
		public Dictionary<string, FieldEncryptionMetaData> FieldsEncryption { get => _fieldsEncryption ??= new Dictionary<string, FieldEncryptionMetaData>(); set => _fieldsEncryption = value; }
		/// <summary>
		/// Same lazy pattern: the first read creates and stores an empty map, so a read after
		/// set(null) returns a new empty map, never null.
		/// </summary>
		public Dictionary<string, FieldPublicEncryptionMetaData> FieldsPublicEncryption { get => _fieldsPublicEncryption ??= new Dictionary<string, FieldPublicEncryptionMetaData>(); set => _fieldsPublicEncryption = value; }
		private Dictionary<string, FieldEncryptionMetaData> _fieldsEncryption;
		private Dictionary<string, FieldPublicEncryptionMetaData> _fieldsPublicEncryption;
		public List<DisplayField> SearchDefaultFields { get; set; }
		public List<DisplayField> SearchPreviewFields { get; set; }
		public bool AuditObjectChanges { get; set; }
		public bool AuditObjectView { get; set; }
		public bool PureValidationObject { get; set; }
		public string ModalForm { get; set; }
		public string IsNeuronsWorkflowExecutedFieldRef { get; set; }
		/// <summary>
		/// Stored under the column name IsSystem. Inside this class the simple name System means
		/// this bool, so a fully qualified System type here would need global::.
		/// </summary>
		[DBField("IsSystem", DataType = DBDataType.Bool)]
		public bool System { get; set; }
		public bool IsBradalinOwned { get; set; }
		public bool IsFrsOwned { get; set; }
		[DBField(DataType = DBDataType.Bool)]
		public bool IsInChangeControl { get; set; }
		public bool IsRecordLockingEnabled { get; set; }
		public bool ClusteredPrimaryKey { get; set; }
		public bool CommonlyUsed { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// The interface calls it Name, but it reads TableName.
		/// </summary>
		string ITableMetaData.Name => TableName;
		/// <summary>
		/// Each read calls ReadOnlyViews.Dictionary again, so a caller that reads often should keep
		/// the result.
		/// </summary>
		IReadOnlyDictionary<string, IFieldMetaData> ITableMetaData.Fields => ReadOnlyViews.Dictionary<string, FieldMetaData, IFieldMetaData>(Fields);
		IReadOnlyDictionary<string, IValidatedFieldMetaData> ITableMetaData.ValidatedFields => ReadOnlyViews.Dictionary<string, ValidatedFieldMetaData, IValidatedFieldMetaData>(ValidatedFields);
		IReadOnlyDictionary<string, IRelationshipMetaData> ITableMetaData.Relationships => ReadOnlyViews.Dictionary<string, RelationshipMetaData, IRelationshipMetaData>(Relationships);
		IReadOnlyDictionary<string, IRel2MetaData> ITableMetaData.Rel2 => ReadOnlyViews.Dictionary<string, Rel2MetaData, IRel2MetaData>(Rel2);
		IReadOnlyList<string> ITableMetaData.CompositeContracts => CompositeContracts;
		IReadOnlyDictionary<string, IFieldCalculateRule> ITableMetaData.CalculatedRules => ReadOnlyViews.Dictionary<string, FieldCalculateRule, IFieldCalculateRule>(CalculatedRules);
		IReadOnlyDictionary<string, IIndexMetaData> ITableMetaData.Indexes => ReadOnlyViews.Dictionary<string, IndexMetaData, IIndexMetaData>(Indexes);
		IReadOnlyList<string> ITableMetaData.AuditedFieldsAndRelationships => AuditedFieldsAndRelationships;
		/// <summary>
		/// Annotations can be null, because nothing creates it empty.
		/// </summary>
		IReadOnlyDictionary<string, object> ITableMetaData.Annotations => Annotations;
		IReadOnlyDictionary<string, IFieldEncryptionMetaData> ITableMetaData.FieldsEncryption => ReadOnlyViews.Dictionary<string, FieldEncryptionMetaData, IFieldEncryptionMetaData>(FieldsEncryption);
		/// <summary>
		/// No conversion here: the concrete map is handed out as it is, and the lazy getter keeps
		/// it from being null.
		/// </summary>
		IReadOnlyDictionary<string, FieldPublicEncryptionMetaData> ITableMetaData.FieldsPublicEncryption => FieldsPublicEncryption;
		IReadOnlyList<IDisplayField> ITableMetaData.SearchDefaultFields => SearchDefaultFields;
		IReadOnlyList<IDisplayField> ITableMetaData.SearchPreviewFields => SearchPreviewFields;

		/// <summary>
		/// Maps both field keys and FieldName values to the field key, ignoring case. Example: with
		/// key "Subject" (FieldName "Title") and key "Title" (FieldName "Other"), the result is
		/// Subject→Subject, Title→Title and Other→Title, and the first field's "Title" is skipped
		/// because that key is already present. Null Fields gives an empty map.
		/// </summary>
		IReadOnlyDictionary<string, string> ITableMetaData.FieldNamesToRef
		{
			get
			{
				// With this comparer, keys that differ only in case collapse into one entry, and
				// in the first loop the later key becomes its value.
				var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				if (Fields != null)
				{
					foreach (var field in Fields)
					{
						map[field.Key] = field.Key;
					}
					// The second pass only fills gaps, so a FieldName never replaces a key entry;
					// among duplicate FieldNames the first one enumerated wins, and fields with a
					// null value or empty name add nothing here.
					foreach (var field in Fields)
					{
						if (!string.IsNullOrEmpty(field.Value?.FieldName) && !map.ContainsKey(field.Value.FieldName))
						{
							map[field.Value.FieldName] = field.Key;
						}
					}
				}
				return map;
			}
		}

		public string Id
		{
			get { return TableRef; }
			set { TableRef = value; }
		}

		/// <summary>
		/// Shallow copy: a clone shares all lists and dictionaries with its source, including the
		/// encryption maps if they existed at cloning; a map still null then is created separately
		/// for each copy on first read.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}

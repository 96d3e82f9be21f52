/*
 * Checks a table's metadata against the schema actually found in the database, records each
 * mismatch, and turns the mismatches into localized warning messages. GetSchemaMetaDiff fills the
 * instance. It first compares stored fields with columns, then indexes, the primary key constraint
 * and the full-text index, except for a custom object sitting on its composite base table.
 * GetWarnings only reads that state, so it gives meaningful results only after GetSchemaMetaDiff
 * has built the object.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.DbMaintenance
{
    internal class TableSchemaMetaDataDiff
    {
        private readonly string _tableName;
        private string _missingPrimaryKeyConstraintName;
        private bool _hasMissingFullTextSearch;
        private bool _tableExists = true;
        private readonly List<string> _missingTableFields = new List<string>();
        private readonly List<string> _changedFields = new List<string>();
        private readonly List<string> _undefinedFields = new List<string>();
        private readonly List<string> _incorrectTypeIndexes = new List<string>();
        /// <summary>
        /// The four "has" flags start true and are only cleared when a mismatch is found, so if
        /// left untouched they yield no warning.
        /// </summary>
        private bool _hasPrimaryKeyConstraint = true;
        private bool _hasMatchingDbPrimaryKeyConstraint = true;
        private bool _hasFullTextSearch = true;
        private bool _hasMatchingDbFullTextSearch = true;
        /// <summary>
        /// Despite the names, NewMetaIndexes holds schema indexes not defined in metadata, and
        /// NewSchemaIndexes holds metadata indexes not found in the schema. ChangedMetaIndexes
        /// holds indexes present in both that differ.
        /// </summary>
        public HashSet<string> NewMetaIndexes = new HashSet<string>();
        public HashSet<string> NewSchemaIndexes = new HashSet<string>();
        public HashSet<string> ChangedMetaIndexes = new HashSet<string>();

        internal TableSchemaMetaDataDiff(string tableName)
        {
            this._tableName = tableName;
        }

        public List<string> ChangedFields
        {
            get
            {
                return this._changedFields;
            }
        }

        public static TableSchemaMetaDataDiff GetSchemaMetaDiff(ITableMetaData tableMeta, SchemaTableInfo tableSchema, ISessionContext sessionContext)
        {
            TableSchemaMetaDataDiff schemaMetaDiff = new TableSchemaMetaDataDiff(((ITableMetaDataBrief)tableMeta).TableName);
            // A null schema means the table does not exist. Nothing else is compared, and
            // GetWarnings then reports only that.
            if (tableSchema == null)
            {
                schemaMetaDiff._tableExists = false;
                return schemaMetaDiff;
            }
            // Copy of all schema columns. Each column matched to a stored field is removed, and
            // whatever is left is reported as columns not defined in metadata.
            List<SchemaColumnInfo> unmatchedColumns = new List<SchemaColumnInfo>(tableSchema.columns.Values);
            foreach (FieldMetaData field in tableMeta.Fields.Values)
            {
                // Fields that are not stored have no column and are skipped.
                if (field.Stored)
                {
                    SchemaColumnInfo column = tableSchema.GetColumn(field.FieldName);
                    if (column == null)
                    {
                        schemaMetaDiff._missingTableFields.Add(field.FieldName);
                    }
                    else
                    {
                        DBColumn fieldColumn = DBDataTypeMetaData.FieldMetaDataToDBColumn(field);
                        DBColumn schemaColumn = DBDataTypeMetaData.SchemaColumnInfoToDBColumn(column);
                        // Type differences are found by mapping both sides to DBColumn and
                        // comparing them with IsEqual.
                        if (!fieldColumn.IsEqual(schemaColumn))
                            schemaMetaDiff._changedFields.Add(field.FieldName);
                        unmatchedColumns.Remove(column);
                    }
                }
            }
            schemaMetaDiff._undefinedFields.AddRange(unmatchedColumns.Select<SchemaColumnInfo, string>((Func<SchemaColumnInfo, string>)(c => c.name)));
            // A custom object stored on its composite base table stops after the field checks, so
            // its indexes, primary key and full-text index are not compared.
            if (tableMeta.ObjectType == ObjectType.Custom && tableSchema.name.Equals(tableMeta.CompositeBase, StringComparison.OrdinalIgnoreCase))
                return schemaMetaDiff;
            // Only indexes that GetOwnSchemaIndexes treats as this table's own can be reported as
            // missing from metadata. Removing a schema index that is not in this list leaves the
            // list unchanged.
            List<SchemaIndexInfo> unmatchedIndexes = new List<SchemaIndexInfo>((IEnumerable<SchemaIndexInfo>)TableExtension.GetOwnSchemaIndexes(tableMeta, tableSchema.indexes.Values, sessionContext));
            if (tableMeta.Indexes != null)
            {
                foreach (IndexMetaData index in tableMeta.Indexes.Values)
                {
                    // Indexes are matched by name. A matched schema index is turned back into
                    // index metadata so that both sides are compared with the same Equals.
                    SchemaIndexInfo schemaIndexInfo = tableSchema.GetIndex(index.IndexName);
                    if (schemaIndexInfo == null)
                        schemaMetaDiff.NewSchemaIndexes.Add(index.IndexName);
                    else
                    {
                        IndexMetaData indexMetaData = DBMaintainOperations.CreateIndexMetaDataFromSchema(schemaIndexInfo);
                        if (!index.Equals((IIndexMetaData)indexMetaData))
                            schemaMetaDiff.ChangedMetaIndexes.Add(index.IndexName);
                        unmatchedIndexes.Remove(schemaIndexInfo);
                    }
                }
            }
            foreach (SchemaIndexInfo schemaIndexInfo in unmatchedIndexes)
                schemaMetaDiff.NewMetaIndexes.Add(schemaIndexInfo.Name);
            // Three outcomes: metadata has a key but the schema has no constraint; the schema
            // constraint differs from the one built from metadata; or the schema has a constraint
            // that metadata lacks. The branches are exclusive, so at most one is recorded.
            if (tableMeta.PrimaryKeyFieldRef != null)
            {
                if (tableSchema.primaryKeyConstraint == null)
                    schemaMetaDiff._hasPrimaryKeyConstraint = false;
                else if (!DBMaintainOperations.TableMetaData2GetColumnConstraint(tableMeta).Equals(tableSchema.primaryKeyConstraint))
                    schemaMetaDiff._hasMatchingDbPrimaryKeyConstraint = false;
            }
            else if (tableSchema.primaryKeyConstraint != null)
                schemaMetaDiff._missingPrimaryKeyConstraintName = tableSchema.primaryKeyConstraint.name;
            // The full-text index follows the same three-way pattern as the primary key.
            if (tableMeta.FullTextSearchIndex != null)
            {
                if (tableSchema.fullTextIndex == null)
                    schemaMetaDiff._hasFullTextSearch = false;
                else if (!TableSchemaMetaDataDiff.IsEqual(tableMeta, tableSchema.fullTextIndex))
                    schemaMetaDiff._hasMatchingDbFullTextSearch = false;
            }
            else if (tableSchema.fullTextIndex != null)
                schemaMetaDiff._hasMissingFullTextSearch = true;
            return schemaMetaDiff;
        }

        public List<string> GetWarnings()
        {
            List<string> list = new List<string>();
            // A missing table yields this single warning, since no other state was filled.
            if (!this._tableExists)
            {
                list.Add(S._S("Validating old table structure: Table '{0}' not found", this._tableName));
                return list;
            }
            // Messages come in a fixed order: fields, undefined columns, indexes, then the primary
            // key and the full-text index.
            list.AddRange(this._missingTableFields.Select<string, string>((Func<string, string>)(field => S._S("Validating old table structure: Field '{0}' not found in table '{1}'", field, this._tableName))));
            list.AddRange(this._changedFields.Select<string, string>((Func<string, string>)(field => S._S("Validating old table structure: Field '{0}' in table '{1}' does not correspond with DB", field, this._tableName))));
            list.AddRange(this._undefinedFields.Select<string, string>((Func<string, string>)(field => S._S("Validating old table structure: Column '{0}' is not defined in object definition '{1}'", field, this._tableName))));
            list.AddRange(this._incorrectTypeIndexes.Select<string, string>((Func<string, string>)(index => S._S("Validating old table structure: Index '{0}' on table '{1}' has incorrect type", index, this._tableName))));
            list.AddRange((IEnumerable<string>)this.NewMetaIndexes.Select<string, string>((Func<string, string>)(index => S._S("Validating old table structure: Index '{0}' is not defined in object definition '{1}'", index, this._tableName))).ToList<string>());
            list.AddRange((IEnumerable<string>)this.NewSchemaIndexes.Select<string, string>((Func<string, string>)(index => S._S("Validating old table structure: Index '{0}' is not found on table '{1}'", index, this._tableName))).ToList<string>());
            list.AddRange((IEnumerable<string>)this.ChangedMetaIndexes.Select<string, string>((Func<string, string>)(index => S._S("Validating old table structure: Index '{0}' has changed in table '{1}'", index, this._tableName))).ToList<string>());
            // The else-if chains give at most one primary key message and one full-text message.
            // Within each group GetSchemaMetaDiff sets only one state.
            if (!this._hasPrimaryKeyConstraint)
                list.Add(S._S("Validating old table structure: Primary key constraints for table '{0}' does not exist", this._tableName));
            else if (!this._hasMatchingDbPrimaryKeyConstraint)
                list.Add(S._S("Validating old table structure: Primary key constraints for table '{0}' does not correspond with DB", this._tableName));
            else if (this._missingPrimaryKeyConstraintName != null)
                list.Add(S._S("Validating old table structure: Primary key constraints for table '{0}' is not defined in metadata", this._tableName));
            if (!this._hasFullTextSearch)
                list.Add(S._S("Validating old table structure: Full-text index for table '{0}' does not exist", this._tableName));
            else if (!this._hasMatchingDbFullTextSearch)
                list.Add(S._S("Validating old table structure: Full-text index for table '{0}' does not correspond with DB", this._tableName));
            else if (this._hasMissingFullTextSearch)
                list.Add(S._S("Validating old table structure: Full-text index for table '{0}' is not defined in metadata", this._tableName));
            return list;
        }

        /// <summary>
        /// The full-text index matches when its key index is the table's primary key constraint
        /// (name compared ignoring case) and its columns equal the metadata fields as a set. That
        /// means the same count, with each field having a column of the same name and type column,
        /// ignoring case. Fields Title and Body against columns title and body with matching type
        /// columns give true; a third column makes the counts differ and gives false.
        /// </summary>
        private static bool IsEqual(ITableMetaData tableMeta, FullTextSearchIndex ftsIndex)
        {
            if (!ftsIndex.KeyIndex.Equals(DBMaintainOperations.TableMetaData2GetColumnConstraint(tableMeta).name, StringComparison.OrdinalIgnoreCase))
                return false;
            return tableMeta.FullTextSearchIndex.Fields.Count == ftsIndex.Columns.Count && tableMeta.FullTextSearchIndex.Fields.All<KeyValuePair<string, FullTextSearchIndexField>>((Func<KeyValuePair<string, FullTextSearchIndexField>, bool>)(f => ftsIndex.Columns.Any<FullTextSearchIndexColumn>((Func<FullTextSearchIndexColumn, bool>)(sc =>
            {
                if (sc.ColumnName.Equals(f.Key, StringComparison.OrdinalIgnoreCase))
                    return f.Value.TypeColumn.Equals(sc.TypeColumn, StringComparison.OrdinalIgnoreCase);
                return false;
            }))));
        }
    }
}

/*
 * Compares a table's current metadata with its new metadata and collects what the database must
 * change: stored fields with their localized columns, indexes, the primary key constraint and a
 * full-text search delta. GetTableMetaDiff runs the field comparison first, because the index step
 * reads ChangedFields to flag indexes on altered columns; the full-text delta comes last. The
 * index loop writes into the new table's own index objects, setting key ordinals and the Changed
 * origin.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;
using Index = MetaDataDefinition.Revisions.R1.IndexMetaData;
using Field = MetaDataDefinition.Revisions.R1.FieldMetaData;

namespace DataLayer.DbMaintenance
{
    public class TableMetaDiff
    {
        public List<FieldMetaData> NewFields = new List<FieldMetaData>();
        public List<FieldMetaData> ChangedFields = new List<FieldMetaData>();
        public List<FieldMetaData> DeletedFields = new List<FieldMetaData>();
        public List<IndexMetaData> NewIndexes = new List<IndexMetaData>();
        public List<IndexMetaData> ChangedIndexes = new List<IndexMetaData>();
        public List<IndexMetaData> DeletedIndexes = new List<IndexMetaData>();
        public FTSDelta FullTextSearchDelta = new FTSDelta();
        /// <summary>
        /// At most one of these three is set, by the if/else chain in GetTableMetaDiff.
        /// </summary>
        public ColumnConstraint NewPrimaryKeyConstraint;
        public ColumnConstraint ChangedPrimaryKeyConstraint;
        public string DeletedPrimaryKeyConstraintName;

        public static TableMetaDiff GetTableMetaDiff(TableMetaData currentTable, TableMetaData newTable, IConnection connection, ISessionContext context, bool forceLocalizedFields = false)
        {
            TableMetaDiff tableMetaDiff = new TableMetaDiff();
            // Must run first: the index pass below reads ChangedFields.
            TableMetaDiff._GetFieldsDiff(tableMetaDiff, currentTable, newTable, connection, context, forceLocalizedFields);
            List<Index> unChangedIndexes = new List<Index>();
            if (newTable.Indexes != null)
            {
                foreach (Index index in (IEnumerable<Index>)newTable.Indexes.Values)
                {
                    // Numbers key columns from 1 in list order, skipping included ones: fields A
                    // (key), B (included), C (key) give A=1 and C=2, with B's KeyOrdinal
                    // untouched. This runs before the Equals test below.
                    int ordinal = 1;
                    index.Fields.ForEach(new System.Action<IndexField>(f =>
                    {
                        if (f.Included)
                            return;
                        IndexField indexField = f;
                        int num = ordinal;
                        ordinal = num + 1;
                        indexField.KeyOrdinal = num;
                    }));
                    // Indexes are matched by name. One missing from the current table is new, and
                    // a differing match is changed. The rest are kept for the changed-field pass
                    // below.
                    IIndexMetaData currentIndex = TableExtension.FindObjectIndex(currentTable, index.IndexName);
                    if (currentIndex == null)
                        tableMetaDiff.NewIndexes.Add(index);
                    else if (!index.Equals(currentIndex))
                    {
                        // Sets the origin on the same instance that goes into ChangedIndexes.
                        index.Origin = IndexOrigin.Changed;
                        tableMetaDiff.ChangedIndexes.Add(index);
                    }
                    else
                        unChangedIndexes.Add(index);
                }
            }
            // Current indexes whose names are gone from the new table are deleted, except when a
            // DocumentType table becomes a LegacyDocumentType one.
            if (currentTable.Indexes != null && (currentTable.ObjectType != ObjectType.DocumentType || newTable.ObjectType != ObjectType.LegacyDocumentType))
                tableMetaDiff.DeletedIndexes.AddRange(currentTable.Indexes.Values.Where<Index>((Func<Index, bool>)(index => TableExtension.FindObjectIndex(newTable, index.IndexName) == null)));
            // No key before and one now gives a new constraint. One before and none now gives only
            // the old name to drop. Names that differ beyond case give a changed constraint;
            // otherwise nothing is set.
            if (currentTable.PrimaryKeyFieldRef == null && newTable.PrimaryKeyFieldRef != null)
                tableMetaDiff.NewPrimaryKeyConstraint = DBMaintainOperations.TableMetaData2GetColumnConstraint(newTable);
            else if (currentTable.PrimaryKeyFieldRef != null && newTable.PrimaryKeyFieldRef == null)
                tableMetaDiff.DeletedPrimaryKeyConstraintName = DBMaintainOperations.GetPrimaryKeyConstraintName(currentTable);
            else if (currentTable.PrimaryKeyFieldRef != null && newTable.PrimaryKeyFieldRef != null && !string.Equals(currentTable.PrimaryKeyFieldRef, newTable.PrimaryKeyFieldRef, StringComparison.OrdinalIgnoreCase))
                tableMetaDiff.ChangedPrimaryKeyConstraint = DBMaintainOperations.TableMetaData2GetColumnConstraint(newTable);
            // An unchanged index that references an altered field (names compared ignoring case)
            // must still be rebuilt. An index covering altered fields X and Y is yielded twice, so
            // the reference check adds it only once.
            foreach (Index index in tableMetaDiff.ChangedFields.SelectMany<Field, Index>((Func<Field, IEnumerable<Index>>)(f => unChangedIndexes.Where<Index>((Func<Index, bool>)(i => i.Fields.Any<IndexField>((Func<IndexField, bool>)(fi => string.Equals(fi.FieldRef, f.FieldName, StringComparison.OrdinalIgnoreCase))))))))
            {
                if (!tableMetaDiff.ChangedIndexes.Any<Index>((Func<Index, bool>)(ci => object.ReferenceEquals(ci, index))))
                    tableMetaDiff.ChangedIndexes.Add(index);
            }
            tableMetaDiff.FullTextSearchDelta.BuildDeltaFromMetaData(currentTable, newTable, connection, context);
            return tableMetaDiff;
        }

        /// <summary>
        /// Pairs fields through MetadataUtils.FindTableField. Unpaired stored new fields are added,
        /// and unpaired current fields, stored or not, are removed. Pairs are compared column by
        /// column.
        /// </summary>
        private static void _GetFieldsDiff(TableMetaDiff tableDiff, TableMetaData currentTable, TableMetaData newTable, IConnection connection, ISessionContext sessionContext, bool forceLocalizedFields = false)
        {
            List<FieldMetaData> addedFields = new List<FieldMetaData>();
            List<FieldMetaData> removedFields = new List<FieldMetaData>();
            List<CommonFieldsStore> commonFieldsStoreList = new List<CommonFieldsStore>();
            foreach (Field newTableField in newTable.Fields.Values.Where<Field>((Func<Field, bool>)(f => f.Stored)))
            {
                Field currentTableField = (Field)(object)MetadataUtils.FindTableField(currentTable, newTableField);
                if (currentTableField == null)
                    addedFields.Add(newTableField);
                else
                    commonFieldsStoreList.Add(new CommonFieldsStore()
                    {
                        CurrentField = currentTableField,
                        NewField = newTableField
                    });
            }
            foreach (FieldMetaData currentTableField in (IEnumerable<Field>)currentTable.Fields.Values)
            {
                if ((Field)(object)MetadataUtils.FindTableField(newTable, currentTableField) == null)
                    removedFields.Add(currentTableField);
            }
            SchemaQuery.GetTableSchema(connection, (ITableMetaData)newTable);
            // The current table's live schema is where the localized-field helpers look for
            // existing localized columns.
            SchemaTableInfo tableSchema = SchemaQuery.GetTableSchema(connection, (ITableMetaData)currentTable);
            // A localizable field brings along the localized columns that GetNewLocalizedFields
            // returns for it. A removed localizable field likewise takes its existing localized
            // columns with it.
            foreach (FieldMetaData newField in addedFields)
            {
                tableDiff.NewFields.Add(newField);
                if (newField.IsLocalizable)
                    tableDiff.NewFields.AddRange((IEnumerable<FieldMetaData>)DBMaintainOperations.GetNewLocalizedFields(connection, sessionContext, newField, tableSchema));
            }
            foreach (FieldMetaData field in removedFields)
            {
                tableDiff.DeletedFields.Add(field);
                if (field.IsLocalizable)
                    tableDiff.DeletedFields.AddRange((IEnumerable<FieldMetaData>)DBMaintainOperations.GetExistingLocalizedFields(field, tableSchema));
            }
            foreach (CommonFieldsStore commonFieldsStore in commonFieldsStoreList)
            {
                DBColumn currentColumn = DBDataTypeMetaData.FieldMetaDataToDBColumn(commonFieldsStore.CurrentField);
                DBColumn newColumn = DBDataTypeMetaData.FieldMetaDataToDBColumn(commonFieldsStore.NewField);
                // a column that already holds the field's values is not narrowed (that would lose data): an unbounded text column
                // (nvarchar(max); PostgreSQL's citext, also what the stand-in makes of uniqueidentifier) for a text or guid field, a number column for a number field without its precision
                bool holdsValues = (currentColumn.Nullable || !newColumn.Nullable) && (currentColumn.DataType == MetaDataDefinition.DBDataType.CLUnicodeText && (newColumn is DBColumnText || newColumn.DataType == MetaDataDefinition.DBDataType.CLGuid)
                    || currentColumn is DBColumnNumber && newColumn is DBColumnNumber && currentColumn.DataType == newColumn.DataType && ((DBColumnNumber)newColumn).Precision == 0
                    || currentColumn is DBColumnNumber current && current.Scale >= 4 && newColumn.DataType == MetaDataDefinition.DBDataType.CLMoney);
                // A field counts as changed only if the columns differ and the current column
                // cannot already hold the values. A nullable unbounded text column against a
                // non-null text field of length 50 stays as is. A non-null current column against
                // a nullable new one is changed, because the nullability term is false.
                if (!currentColumn.IsEqual(newColumn) && !holdsValues)
                    tableDiff.ChangedFields.Add(commonFieldsStore.NewField);
                // Localized columns are reworked when localizability flips, or for every
                // localizable field when forceLocalizedFields is set.
                if (commonFieldsStore.NewField.IsLocalizable != commonFieldsStore.CurrentField.IsLocalizable || forceLocalizedFields && commonFieldsStore.CurrentField.IsLocalizable)
                {
                    IEnumerable<FieldMetaData> newLocalizedFields = DBMaintainOperations.GetNewLocalizedFields(connection, sessionContext, commonFieldsStore.CurrentField, tableSchema);
                    List<FieldMetaData> existingLocalizedFields = DBMaintainOperations.GetExistingLocalizedFields(commonFieldsStore.NewField, tableSchema);
                    IEnumerable<FieldMetaData> unusedLocalizedFields = DBMaintainOperations.GetUnusedLocalizedFields(connection, sessionContext, commonFieldsStore.CurrentField, tableSchema);
                    tableDiff.NewFields.AddRange(newLocalizedFields);
                    // Existing localized columns are marked changed whenever the base columns
                    // differ, without the holdsValues exception used above.
                    if (!currentColumn.IsEqual(newColumn))
                        tableDiff.ChangedFields.AddRange((IEnumerable<FieldMetaData>)existingLocalizedFields);
                    tableDiff.DeletedFields.AddRange(unusedLocalizedFields);
                }
            }
        }

        /// <summary>
        /// Only the three field lists count here, not primary key or full-text changes;
        /// HasIndexDiff does the same for the index lists.
        /// </summary>
        public static bool HasFieldDiff(TableMetaDiff diff)
        {
            return diff.NewFields.Any<FieldMetaData>() || diff.ChangedFields.Any<FieldMetaData>() || diff.DeletedFields.Any<FieldMetaData>();
        }

        public static bool HasIndexDiff(TableMetaDiff diff)
        {
            return diff.NewIndexes.Any<IndexMetaData>() || diff.ChangedIndexes.Any<IndexMetaData>() || diff.DeletedIndexes.Any<IndexMetaData>();
        }
    }
}

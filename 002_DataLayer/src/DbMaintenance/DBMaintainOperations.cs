/*
 * Keeps database tables, views, columns and indexes in step with table metadata, and keeps the
 * related metadata records up to date. CreateTable builds a new table from its metadata.
 * AlterTable applies a TableMetaDiff in a fixed order: it drops indexes and constraints first,
 * then changes columns, then rebuilds any composite view, and last it recreates indexes and
 * primary keys. AlterColumn uses IsAlterable to choose between an in-place ALTER and copying the
 * data through a temporary column, with GenerateValues supplying the SQL fill and cast
 * expressions. The localization helpers work out which per-language columns a localizable field
 * needs, already has or no longer needs. The audit-history helpers keep grid metadata and
 * relationships in step with audited tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MetaDataDefinition;
using JsonReadWrite;
using ServiceManager.Logging;
using System.Data;
using System.Configuration;
using Telemetry.EventsAndCounters;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.CompositeObjects;
using DataLayer.Localization;
using System.Globalization;

namespace DataLayer.DbMaintenance
{
    /// <summary>
    /// Stateless helpers; every method takes the connection and session context it needs, and the
    /// only static state is the logger.
    /// </summary>
    public static class DBMaintainOperations
    {
        /// <summary>
        /// Removes system tables from the caller's own list, so the caller sees the list shrink.
        /// Builds table sets with that list between two empty lists, updates the audit-history
        /// database tables, and only then writes the metadata.
        /// </summary>
        public static void UpdateAuditHistoryForTables(List<ITableMetaData> tables, ISessionContext context, IConnection connection)
        {
            tables.RemoveAll(t => t.System);
            Dictionary<string, TableSet> tableSetDictionary = TableSet.GetTableSetDictionary(new List<TableMetaData>(), tables, new List<TableMetaData>(), context, connection);
            // Database tables are changed before the metadata is written, so the metadata is only
            // stored after the schema work has run without throwing.
            UpdateAuditHistoryDbTables(tableSetDictionary, context, connection);
            UpdateMetaData(tableSetDictionary, context, connection);
        }

        #region MultiLang Support
        /// <summary>
        /// Returns existing localized version of the field. 
        /// </summary>
        /// <param name="field">metadata</param>
        /// <param name="tableSchema">table with columns</param>
        public static IEnumerable<SchemaColumnInfo> GetExistingLocalizedColumns(IFieldMetaData field, SchemaTableInfo tableSchema)
        {
            // Every localized column of the field starts with this prefix; the real column itself
            // can match it too, which is why it is excluded by exact name below.
            string localizableColumnPrefix = LocalizationUtils.GetLocalizedColumnPrefix(field.FieldName);
            // The prefix test ignores case, but the exclusion of the field's own column is an
            // exact ordinal match, so a column that differs from the field name only in case is
            // still returned as a localized column.
            return tableSchema.columns
                              .Where(c => c.Value.name.StartsWith(localizableColumnPrefix, StringComparison.OrdinalIgnoreCase)
                                          && string.CompareOrdinal(c.Value.name, field.FieldName) != 0)
                              .Select(c => c.Value);
        }

        /// <summary>
        /// Returns column names of localized fields those exist in the table but not be supported anymore.
        /// </summary>
        /// <param name="connection">connection</param>
        /// <param name="sessionContext">context to supporting language packs</param>
        /// <param name="field">metadata</param>
        /// <param name="tableSchema">table with columns, </param>
        public static IEnumerable<string> GetUnusedLocalizedColumnNames(IConnection connection, ISessionContext sessionContext, IFieldMetaData field, SchemaTableInfo tableSchema)
        {
            // Unused means present in the table but not produced by any supported language pack.
            // For example, if the existing names are {A, B} and the must-have names are {B, C},
            // the result is {A}.
            IEnumerable<string> existingColumns = GetExistingLocalizedColumnNames(field, tableSchema);
            IEnumerable<string> mustHaveColumnNames = GetMustHaveLocalizedColumnNames(field.FieldName, sessionContext, connection);
            // Except compares with the default, case-sensitive string comparer, although the
            // prefix match above ignores case.
            return existingColumns.Except(mustHaveColumnNames);
        }

        /// <summary>
        /// Builds FieldMetaData copies of the field for the unused localized columns, for example
        /// so they can be dropped through the normal field-deletion path.
        /// </summary>
        public static IEnumerable<FieldMetaData> GetUnusedLocalizedFields(IConnection connection, ISessionContext sessionContext, IFieldMetaData field, SchemaTableInfo tableSchema)
        {
            // Evaluated lazily; the language packs and the schema are read when
            // CreateLocalizableFieldsMetaData enumerates the names.
            IEnumerable<string> unusedFields = GetUnusedLocalizedColumnNames(connection, sessionContext, field, tableSchema);
            return CreateLocalizableFieldsMetaData(field, unusedFields);
        }

        public static IEnumerable<string> GetExistingLocalizedColumnNames(IFieldMetaData field, SchemaTableInfo tableSchema)
        {
            return GetExistingLocalizedColumns(field, tableSchema).Select(c => c.name);
        }

        /// <summary>
        /// Returns metadata for the localized columns that physically exist, each cloned from the
        /// real field by CreateLocalizableFieldMetaData.
        /// </summary>
        public static List<FieldMetaData> GetExistingLocalizedFields(IFieldMetaData field, SchemaTableInfo tableSchema)
        {
            IEnumerable<string> existingColumns = GetExistingLocalizedColumnNames(field, tableSchema);
            return CreateLocalizableFieldsMetaData(field, existingColumns);
        }

        /// <summary>
        /// Returns a list of localized columns for localizable real field. It depends on supporting language packs, context.
        /// </summary>
        /// <param name="realColumnName">source column of field</param>
        /// <param name="context">context to supporting language packs</param>
        /// <param name="connection">connection</param>
        public static IEnumerable<string> GetMustHaveLocalizedColumnNames(string realColumnName, ISessionContext context, IConnection connection)
        {
            // enabledOnly is false, so disabled language packs still get columns; turning a pack
            // off does not mark its column as unused.
            return LocalizationUtils.GetSupportedLanguagePacks(enabledOnly: false, context, connection)
                                    .Select(languagePack => LocalizationUtils.GetLocalizedColumnName(realColumnName, languagePack));
        }

        /// <summary>
        /// Returns a list of localized fields of localizable real field depending on supporting language packs, context.
        /// </summary>
        public static IEnumerable<FieldMetaData> GetMustHaveLocalizedFields(IConnection connection, ISessionContext sessionContext, IFieldMetaData field)
        {
            // One field per supported language pack, whether or not the column exists yet.
            IEnumerable<string> mustHaveColumnNames = GetMustHaveLocalizedColumnNames(field.FieldName, sessionContext, connection);
            return CreateLocalizableFieldsMetaData(field, mustHaveColumnNames);
        }

        /// <summary>
        /// Returns column names which is not currently exists for localizable real field. It depends on supporting language packs, context and database values.
        /// </summary>
        /// <param name="field">real field</param>
        /// <param name="tableSchema">database table</param>
        public static IEnumerable<string> GetNewLocalizedColumnNames(IConnection connection, ISessionContext sessionContext, IFieldMetaData field, SchemaTableInfo tableSchema)
        {
            // The reverse of the unused set: with must-have {B, C} and existing {A, B}, the new
            // names are {C}.
            IEnumerable<string> mustHaveColumnNames = GetMustHaveLocalizedColumnNames(field.FieldName, sessionContext, connection);
            IEnumerable<string> existingColumns = GetExistingLocalizedColumnNames(field, tableSchema);
            return mustHaveColumnNames.Except(existingColumns);
        }

        /// <summary>
        /// Returns fields which is not currently exists for localizable real field. It depends on supporting language packs, context and database values.
        /// </summary>
        /// <param name="field">real field</param>
        /// <param name="tableSchema">database table</param>
        public static IEnumerable<FieldMetaData> GetNewLocalizedFields(IConnection connection, ISessionContext sessionContext, IFieldMetaData field, SchemaTableInfo tableSchema)
        {
            IEnumerable<string> newLocalizedFieldNames = GetNewLocalizedColumnNames(connection, sessionContext, field, tableSchema);
            return CreateLocalizableFieldsMetaData(field, newLocalizedFieldNames);
        }

        /// <summary>
        /// The capacity comes from Count(), which enumerates fieldNames once, and the loop
        /// enumerates it again. Lazy inputs such as the Except results above are therefore
        /// evaluated twice.
        /// </summary>
        public static List<FieldMetaData> CreateLocalizableFieldsMetaData(IFieldMetaData field, IEnumerable<string> fieldNames)
        {
            List<FieldMetaData> newLocalizedFieldsMetaData = new List<FieldMetaData>(fieldNames.Count());
            foreach (string localizedField in fieldNames)
            {
                newLocalizedFieldsMetaData.Add(CreateLocalizableFieldMetaData(field, localizedField));
            }
            return newLocalizedFieldsMetaData;
        }

        public static FieldMetaData CreateLocalizableFieldMetaData(IFieldMetaData field, string fieldName)
        {
            // Works on a clone, so the real field's metadata is never changed. The cast needs the
            // field to implement ICloneable and to clone to a FieldMetaData.
            FieldMetaData newLocalizedFieldMetaData = (FieldMetaData)((ICloneable)field).Clone();
            // Localized columns are always nullable, so adding them to a table that has rows needs
            // no default values, and a language with no translation can stay empty.
            newLocalizedFieldMetaData.Nullable = true;
            newLocalizedFieldMetaData.FieldName = fieldName;

            #region Convert DataType to Localized version
            // Only SingleLine and MultipleLine are mapped to their localizable types; any other
            // data type is kept unchanged.
            if (newLocalizedFieldMetaData.DataType == DBDataType.SingleLine)
            {
                newLocalizedFieldMetaData.DataType = DBDataType.SingleLineLocalizable;
            }
            else if (newLocalizedFieldMetaData.DataType == DBDataType.MultipleLine)
            {
                newLocalizedFieldMetaData.DataType = DBDataType.MultipleLineLocalizable;
            }
            #endregion

            //NOTE: Contract fields always have SourceFieldName, Localized version of the field has SourceFieldName property assigned with localized version name.
            if (field.IsContractField)
            {
                // The contract's localized field points to its own localized name rather than to
                // the real field's source column.
                newLocalizedFieldMetaData.SourceFieldName = newLocalizedFieldMetaData.FieldName;
            }

            return newLocalizedFieldMetaData;
        }

        /// <summary>
        /// Clones the real column once for each must-have localized name that is neither in the
        /// database table nor declared as a field of its own in the metadata. A declared localized
        /// field gets its column from its own field entry in CreateTable, so skipping it here
        /// avoids defining the column twice.
        /// </summary>
        private static IEnumerable<DBColumn> GetNewLocalizedColumns(
            TableMetaData table, 
            IConnection connection, 
            ISessionContext context, 
            DBColumn column, 
            SchemaTableInfo tableSchema)
        {
            var newLocalizedColumns = new List<DBColumn>();
            var mustHaveColumnNames = GetMustHaveLocalizedColumnNames(column.Name, context, connection);

            // tableSchema is null when the table does not exist yet, and then only the metadata
            // check can exclude a name.
            var newColumnNames = mustHaveColumnNames.Where(f => (tableSchema == null || tableSchema.GetColumn(f) == null) 
                                                                && !table.Fields.ContainsKey(f));

            foreach (var localizedColumnName in newColumnNames)
            {
                // Each localized column copies the real column's type and settings; only the name
                // changes.
                DBColumn localizedColumn = column.Clone() as DBColumn;
                localizedColumn.Name = localizedColumnName;
                newLocalizedColumns.Add(localizedColumn);
            }

            return newLocalizedColumns;
        }
        #endregion

        /// <summary>
        /// Builds a new table from metadata. Indexes are validated first, then columns for stored
        /// non-contract fields and their localized versions are created, then the primary key. For
        /// a non-composite table, indexes and the full-text index follow.
        /// </summary>
        public static void CreateTable(TableMetaData tableMeta, IConnection connection, ISessionContext context)
        {
            // Index warnings, such as a unique index on nullable fields without a filter, are
            // fatal only when the change comes from the admin UI; from other sources
            // ValidateIndexes logs them.
            bool throwExceptionOnWarning = ChangeLogger.GetSourceInfoFromSessionContext(context).Source == ChangeLogger.AdminUi;
            ValidateIndexes(tableMeta.Indexes.Values, tableMeta, context, throwExceptionOnWarning);

            string tableName = MetadataUtils.GetDatabaseTableName(tableMeta);
            // The schema is read before the table is created, so GetNewLocalizedColumns can skip
            // localized columns that already exist in the database.
            SchemaTableInfo tableSchema = SchemaQuery.GetTableSchema(connection, tableMeta);
            
            List<DBColumn> columns = new List<DBColumn>();

            // Contract fields are not physical columns of this table, and unstored fields have no
            // column, so neither is created here.
            foreach (FieldMetaData field in tableMeta.Fields.Values.Where(f => f.Stored && !f.IsContractField))
            {
                DBColumn column = DBDataTypeMetaData.FieldMetaDataToDBColumn(field);
                columns.Add(column);

                #region MultiLang No Data Loss
                // Non-localizable fields get only their own column; localizable ones also get one
                // column per supported language pack.
                if (!field.IsLocalizable)
                {
                    continue;
                }
                #endregion

                #region Create Localized Version of column
                columns.AddRange(GetNewLocalizedColumns(tableMeta, connection, context, column, tableSchema));
                #endregion
            }

            // The cast to QuerySyntax.Table turns the plain table name into the type that the DDL
            // helper takes.
            DDL.CreateTable(connection, (QuerySyntax.Table)tableName, columns);

            // Only one column can be the primary key here, because the metadata holds a single
            // PrimaryKeyFieldRef.
            if (tableMeta.PrimaryKeyFieldRef != null)
            {
                DDL.AddPrimaryKeyConstraint(connection, tableName, 
                                TableMetaData2GetColumnConstraint(tableMeta));
            }

            // A table with a CompositeType stops after its columns and primary key; its indexes
            // and the full-text index are not created by this method.
            if (tableMeta.CompositeType != null)
            {
                return; // We don't need to handle indexes/derivatives for the view
            }

            foreach (IndexMetaData index in tableMeta.Indexes.Values)
            {
                DBMaintainOperations.CreateIndex(tableName, index, connection, checkWithDbSchema:true);
            }

            if(tableMeta.FullTextSearchIndex != null)
            {
                FTSDelta ftsDelta = new FTSDelta();
                // Passing null for the old states builds a delta that only adds, so ApplyAddPhase
                // creates the whole full-text index.
                ftsDelta.BuildDeltaFromSchema(tableMeta, null, null, connection, context);
                ftsDelta.ApplyAddPhase(connection, tableName);
            }
        }

        /// <summary>
        /// Builds the single-column primary key constraint from metadata, using the shared PK_
        /// naming rule and the table's clustered setting.
        /// </summary>
        internal static ColumnConstraint TableMetaData2GetColumnConstraint(ITableMetaData table)

        {
            return new ColumnConstraint { 
                            name = GetPrimaryKeyConstraintName(table),      
                            clustered = table.ClusteredPrimaryKey,          
                            columns = new List<string> { table.PrimaryKeyFieldRef }
                        };
        }

        /// <summary>
        /// Gets the primary key constraint name for the given metadata
        /// </summary>
        internal static string GetPrimaryKeyConstraintName(ITableMetaData table)
        {
            // For table "Order" this gives "PK_Order". AlterTable and RecreateCompositeView rely
            // on this same name to find and skip the constraint.
            return "PK_" + table.TableName;
        }

        /// <summary>
        /// Gets the name of cluster index for the given metadata
        /// </summary>
        private static string GetViewClusteredIndexName(ITableMetaData viewTableMeta)
        {
            // For view "Order" this gives "CL_Order"; RecreateCompositeView uses it to tell the
            // clustered index apart from ordinary indexes.
            return "CL_" + viewTableMeta.TableName;
        }

        /// <summary>
        /// Checks records (including history) has value in table
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <param name="connection">Connection to database</param>
        public static bool TableHasRecords(string tableName, IConnection connection)
        {
            // When DDL tracking is on, the existence check comes from DmlController instead of a
            // plain row count.
            if (DdlController.IsTrackingEnabled(connection))
            {
                return DmlController.GetRecordExist(connection, tableName) > 0;
            }
            return CommandUtility.GetRecordCount(connection, tableName) > 0;
        }

        /// <summary>
        /// Applies a metadata diff to an existing table. The steps run in this order: validate the
        /// indexes, check the row-count limit, drop changed and deleted indexes and a deleted
        /// primary key, drop any composite view, change the columns, rebuild the view, recreate
        /// indexes, and add or replace the primary key.
        /// </summary>
        internal static void AlterTable(SchemaTableInfo tableSchema, TableMetaDiff diff, ITableMetaData tableMeta, ISessionContext sessionContext, IConnection connection)
        {
            string source = ChangeLogger.GetSourceInfoFromSessionContext(sessionContext).Source;
            bool isChangedByAdminUi = source == ChangeLogger.AdminUi;
            // Only new and changed indexes are validated; deleted ones are about to be dropped
            // anyway.
            ValidateIndexes(diff.NewIndexes, tableMeta, sessionContext, isChangedByAdminUi);
            ValidateIndexes(diff.ChangedIndexes, tableMeta, sessionContext, isChangedByAdminUi);

            // Counted once and reused, both for the size limit and to decide whether new
            // non-nullable columns need default values.
            long recordCount = CommandUtility.GetRecordCount(connection, MetadataUtils.GetDatabaseTableName(tableMeta));
            if (diff.DeletedFields.Any(f => !f.IsContractField) || diff.NewFields.Any(f => !f.IsContractField) || diff.ChangedFields.Any(f => !f.IsContractField))
            {
                // The limit applies only to admin-UI changes, is skipped for one hard-coded login
                // ID, and is enforced only when the LimitSchemaChangesForAboveNRows setting parses
                // as a number. With the setting at 1,000,000 and 1,500,000 rows, the change is
                // refused before any DDL runs.
                if (source == ChangeLogger.AdminUi && !string.Equals(sessionContext.LoginID(), "bradalin.admin", StringComparison.OrdinalIgnoreCase) && long.TryParse(ConfigurationManager.AppSettings.Get("LimitSchemaChangesForAboveNRows"), out long limitSchemaChangesForAboveNRows) && recordCount > limitSchemaChangesForAboveNRows)
                {
                    throw new DatabaseSchemaOperationException(S._E("Table '{0}' record count {1:N0} exceeds the maximum allowed ({2:N0}) for operations requiring changes in table schema. Please contact support to assist on schema changes for this object.", tableMeta.TableName, recordCount, limitSchemaChangesForAboveNRows));
                }
            }

            bool isComposite;
            // Changed indexes are dropped here and recreated after the columns change. Removing
            // them from tableSchema also stops AlterColumn from dropping and recreating them
            // itself on the old definition.
            foreach (IndexMetaData index in diff.ChangedIndexes)
            {
                DDL.DropIndex(connection, tableMeta.TableName, index.IndexName);
                tableSchema.indexes.Remove(index.IndexName);
            }
            foreach (IndexMetaData index in diff.DeletedIndexes)
            {
                DDL.DropIndex(connection, tableMeta.TableName, index.IndexName);
                tableSchema.indexes.Remove(index.IndexName);
            }

            // The old primary key goes before the column changes, so a primary-key column can be
            // altered or dropped.
            if (diff.DeletedPrimaryKeyConstraintName != null)
            {
                DDL.DropConstraint(connection, tableMeta.TableName, diff.DeletedPrimaryKeyConstraintName);
            }

            // ** Before modifying Comoposite columns, the composite view must be dropped and then recreatd at the end.
            isComposite = ((tableMeta.CompositeContracts != null) && (tableMeta.CompositeContracts.Count > 0));
           
            // A composite table always goes through this block, even with no column changes, so
            // that its view is rebuilt.
            if (isComposite || diff.ChangedFields.Any(f => !f.IsContractField) || diff.DeletedFields.Any(f => !f.IsContractField) || diff.NewFields.Any(f => !f.IsContractField))
            {
                if (isComposite)
                {
                    // Dropped first because the column changes below can affect columns the view
                    // reads; the finally block always rebuilds it.
                    CompositeContractController.DropCompositeView(connection, tableMeta.TableName);
                }

                // Becomes true only after every drop, add and alter below has finished. The
                // finally block then rebuilds the view from the full metadata; otherwise it uses
                // only the fields that really exist in the database.
                bool isTryingSkipped = false;
                try { 
                    // Defaults for non-nullable columns are needed only when rows exist and
                    // tracking is off. With tracking on this is false even for a table full of
                    // rows.
                    bool willAlterTableHaveDataOnColumnValue = !DdlController.IsTrackingEnabled(connection) && recordCount > 0;
                    string tableName = MetadataUtils.GetDatabaseTableName(tableMeta);
                    // Deletes run before adds, so a field removed and re-added with the same name
                    // does not clash with its old column.
                    foreach (FieldMetaData field in diff.DeletedFields.Where(f => !f.IsContractField))
                    {
                        DDL.DropColumn(connection, tableName, field.FieldName);
                    }

                    foreach (FieldMetaData field in diff.NewFields.Where(f => !f.IsContractField))
                    {
                        AddColumn(tableName, willAlterTableHaveDataOnColumnValue, field, connection);
                    }

                    foreach (FieldMetaData field in diff.ChangedFields.Where(f => !f.IsContractField))
                    {
                        AlterColumn(tableName, tableSchema, willAlterTableHaveDataOnColumnValue, field, connection);
                    }

                    isTryingSkipped = true;
                }
                finally 
                {
                    #region Rebuild Composite view
                    if (isComposite)
                    {
                        // When the column changes did not complete, the view is rebuilt only with the fields that exist in the database.
                        RecreateCompositeView(isTryingSkipped ? tableMeta : GetViewMetaWithFieldsFromDatabase(tableMeta, sessionContext, connection), sessionContext, connection);
                    }
                    #endregion
                }
            }

            // Any failure is rethrown with the index and table names. The original exception's
            // message is kept, but the exception itself is not kept as the inner exception.
            foreach (IndexMetaData index in diff.ChangedIndexes)
            {
                try
                {
                    #region Create Index
                    // Plain tables always get the index; on a composite table
                    // CanCreateCompositeViewIndex decides.
                    bool createIndex = isComposite == false || CanCreateCompositeViewIndex(index, tableMeta, sessionContext, connection);
                    if (createIndex)
                    {
                        DBMaintainOperations.CreateIndex(tableMeta.TableName, index, connection, true);
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    throw new DatabaseSchemaOperationException(S._E("Update of index {0} in table {1} failed: {2}.", index.IndexName, tableMeta.TableName, e.Message));
                }
            }

            foreach (IndexMetaData index in diff.NewIndexes)
            {
                #region Create Index
                // skipIndexCreation is true only for an index that did not come from the admin UI
                // and is identical to the one already in the table metadata.
                bool skipIndexCreation = source != ChangeLogger.AdminUi                       // Index is not coming from Admin Ui
                                         && tableMeta.Indexes.ContainsKey(index.IndexName)    // Index exists in table meta
                                         && index.Equals(tableMeta.Indexes[index.IndexName]); // And is exactly the same in both meta and new its
                // A non-composite table always gets the index dropped and recreated; only on a
                // composite table can skipIndexCreation leave an index alone.
                if (isComposite == false || skipIndexCreation == false)
                {
                    // Drops any index of the same name first, so a stale index in the database is
                    // replaced. The CreateIndex call below then finds no such index and goes on to
                    // create it.
                    DDL.DropIndex(connection, tableMeta.TableName, index.IndexName);
                    bool createIndex = isComposite == false || CanCreateCompositeViewIndex(index, tableMeta, sessionContext, connection);
                    if (createIndex)
                    {
                        DBMaintainOperations.CreateIndex(tableMeta.TableName, index, connection, checkWithDbSchema: true);
                    }
                }
                #endregion
            }

            if (diff.NewPrimaryKeyConstraint != null)
            {
                DDL.AddPrimaryKeyConstraint(connection, tableMeta.TableName, diff.NewPrimaryKeyConstraint);
            }

            // A changed primary key is dropped and added again, because a constraint cannot be
            // altered in place.
            if (diff.ChangedPrimaryKeyConstraint != null)
            {
                DDL.DropConstraint(connection, tableMeta.TableName, diff.ChangedPrimaryKeyConstraint.name);
                DDL.AddPrimaryKeyConstraint(connection, tableMeta.TableName, diff.ChangedPrimaryKeyConstraint);
            }
        }

        /// <summary>
        /// Returns the meta data view by removing unavailabe fields from database table.
        /// </summary>
        /// <param name="viewTableMeta">the current view table meta</param>
        /// <param name="connection">The connection to DB</param>
        public static ITableMetaData GetViewMetaWithFieldsFromDatabase(ITableMetaData viewTableMeta, ISessionContext sessionContext, IConnection connection)
        {
            // Rebuilds view metadata with only the fields the database can support, for use when
            // column changes stopped part-way. Contract fields are kept untouched; each other
            // field is removed if its column is missing, or if it is localizable and any of its
            // localized columns is missing.
            SchemaTableInfo baseTableSchema = SchemaQuery.GetTableSchema(connection, viewTableMeta);
            List<string> removeFieldRefs = new List<string>(); //list is to assembled all the fields in view'meta data file
            IEnumerable<string> languagePacks = null;
            foreach (var fieldRef in viewTableMeta.Fields.Where(f => !f.Value.IsContractField))
            {
                IFieldMetaData field;
                //view'meta doesn't have this field(contract field of base table) in the data
                if (baseTableSchema.columns.ContainsKey(fieldRef.Key) == false)
                {
                    removeFieldRefs.Add(fieldRef.Key);
                    continue;
                }

                field = fieldRef.Value;
                if (field.IsLocalizable)
                {
                    // The language packs are loaded only once, and only when a localizable field
                    // is present.
                    if (languagePacks == null)
                    {
                        languagePacks = LocalizationUtils.GetSupportedLanguagePacks(sessionContext, connection);
                    }

                    // A single missing language column is enough to drop the field, because the
                    // view would otherwise refer to a column that does not exist.
                    bool localizedFieldNotExists = languagePacks.Select(lp => LocalizationUtils.GetLocalizedColumnName(field.FieldName, lp))
                                                                .Any(f => !baseTableSchema.columns.ContainsKey(f));
                    if (localizedFieldNotExists)
                    {
                        removeFieldRefs.Add(fieldRef.Key);
                    }
                }
            }

            if (removeFieldRefs.Count == 0) //every filed existed, no need to change the meta data
            {
                // Nothing to remove, so the caller gets the same instance, not a copy.
                return viewTableMeta;
            }

            //screen down all the fields which should be removed, then it is ready to rebuild the build the view
            TableMetaData unavialableFieldRemovedMeta = JsonObject.JsonToObject<TableMetaData>(JsonObject.ObjectToJson(viewTableMeta));
            // Fields are removed from a deep copy made by a JSON round trip, so the caller's
            // metadata stays as it was.
            foreach (string fieldRef in removeFieldRefs)
            {
                unavialableFieldRemovedMeta.Fields.Remove(fieldRef);
            }

            return unavialableFieldRemovedMeta;
        }

        /// <summary>
        /// Decides whether an index may be created on a composite view. Filtered indexes are never
        /// created. Indexes on base-table columns only are always created. An index that uses
        /// contract fields is created only when no contract already defines an equal index of the
        /// same name.
        /// </summary>
        private static bool CanCreateCompositeViewIndex(IndexMetaData index, ITableMetaData viewTableMeta, ISessionContext sessionContext, IConnection connection = null)
        {
            if (index.HasConditions())
            {
                return false;
            }

            // Maps contract field name to source field name; only the keys are used, to test
            // whether an index field comes from a contract. Duplicate contract field names would
            // make ToDictionary throw.
            var contractFieldDictionary = viewTableMeta.Fields.Values
                                            .Where(f => f.IsContractField)
                                            .ToDictionary(f => f.FieldName, f => f.SourceFieldName);
            // Index only on the base table columns can be created
            if (index.Fields.All(f => !contractFieldDictionary.ContainsKey(f.FieldRef)))
            {
                return true;
            }

            // Don't create the index if a contract already defines the same index.
            return !viewTableMeta.CompositeContracts.Select(c => Meta.Readonly.Get<ITableMetaData>(c, sessionContext, connection))
                                                   .Any(contractMeta => contractMeta.Indexes.TryGetValue(index.IndexName, out IIndexMetaData contractIndex) 
                                                                        && contractIndex.Equals(index));
        }

        #region Metadata Revision DDL
        /// <summary>
        /// Lets each table set's schema-change object update its own audit-history database table;
        /// all the logic is in UpdateAuditHistoryDbTable.
        /// </summary>
        internal static void UpdateAuditHistoryDbTables(Dictionary<string, TableSet> groups, ISessionContext context, IConnection connection)
        {
            foreach (TableSet group in groups.Values)
            {
                group.TableSchemaChange.UpdateAuditHistoryDbTable(context, connection);
            }
        }

        /// <summary>
        /// Within each table set, new tables are inserted, then updated tables are updated, then
        /// deleted tables are deleted by TableRef.
        /// </summary>
        internal static void UpdateMetaData(Dictionary<string, TableSet> tableSets, ISessionContext context, IConnection connection)
        {
            foreach (TableSet tableSet in tableSets.Values)
            {
                foreach (TableMetaData newTable in tableSet.NewTableDictionary.Values)
                {
                    Meta.Writable.Insert<TableMetaData>(newTable, context, connection);
                }

                foreach (TableMetaData newTable in tableSet.UpdatedTableDictionary.Values)
                {
                    Meta.Writable.Update<TableMetaData>(newTable, context, connection);
                }

                foreach (TableMetaData oldTable in tableSet.DeletedTableDictionary.Values)
                {
                    Meta.Writable.Delete<TableMetaData>(oldTable.TableRef, context, connection);
                }
            }
        }

        /// <summary>
        /// Syncs audit-history metadata for each table set. auditHistoryIgnored starts true and
        /// becomes false when the audit table's metadata is new, or when a diff against the stored
        /// copy shows any field or index change. If there is no audit table, or it is already in
        /// updatingTableRefSet, the value stays true.
        /// </summary>
        internal static void UpdateAuditMetaData(Dictionary<string, TableSet> groups, ISessionContext context, IConnection connection, HashSet<string> updatingTableRefSet, HashSet<string> gridSetSet)
        {
            foreach (TableSet group in groups.Values)
            {
                TableMetaData auditTable = group.TableSchemaChange.GetAuditTable();
                bool auditHistoryIgnored = true;
                if (auditTable != null)
                {
                    // A null result means this audit table was never stored, so it has to be
                    // written even though there is nothing to compare.
                    TableMetaData oldAuditTableMetadata = Meta.Readonly.Get<TableMetaData>(auditTable.TableRef, context, connection);
                    if (oldAuditTableMetadata != null)
                    {
                        if (!updatingTableRefSet.Contains(auditTable.TableRef))
                        {
                            TableMetaDiff diff = TableMetaDiff.GetTableMetaDiff(oldAuditTableMetadata, auditTable, connection, context);
                            // Only fields and indexes are compared; primary-key differences in the
                            // diff do not count.
                            auditHistoryIgnored = diff.NewFields.Count == 0 && diff.ChangedFields.Count == 0 && diff.DeletedFields.Count == 0 && diff.NewIndexes.Count == 0
                                && diff.ChangedIndexes.Count == 0 && diff.DeletedIndexes.Count == 0;
                        }
                    }
                    else
                    {
                        auditHistoryIgnored = false;
                    }
                }
                foreach (TableMetaData newTable in group.NewTableDictionary.Values)
                {
                    // Audit tables themselves never get audit-history metadata.
                    if (AuditHistoryTableMetadata.IsAuditTableName(newTable.TableRef))
                        continue;
                    InsertAuditHistoryMetadataForTable(newTable, group.TableSchemaChange.GetAuditTable(), context, connection);
                }
                foreach (TableMetaData newTable in group.UpdatedTableDictionary.Values)
                {
                    // Updated tables are skipped when the audit table has not changed. New tables
                    // above are handled whatever the flag.
                    if (AuditHistoryTableMetadata.IsAuditTableName(newTable.TableRef) || auditHistoryIgnored)
                        continue;
                    UpdateAuditHistoryMetadataForTable(newTable, group.TableSchemaChange.GetAuditTable(), context, connection, gridSetSet);
                }
                foreach (TableMetaData oldTable in group.DeletedTableDictionary.Values)
                {
                    // Only tables that had audited fields or relationships have a grid to delete.
                    if (AuditHistoryTableMetadata.IsAuditTableName(oldTable.TableRef) || oldTable.AuditedFieldsAndRelationships == null || oldTable.AuditedFieldsAndRelationships.Count <= 0)
                        continue;
                    DeleteAuditHistoryMetadataForTable(oldTable, context, connection);
                }
                // Runs for every table set, with the flag passed on so the schema-change object
                // can skip unchanged audit tables.
                group.TableSchemaChange.UpdateAuditHistoryTableMetadata(context, connection, auditHistoryIgnored);
            }
        }

        #endregion Metadata Revision DDL

        #region Autoschema(SyncSystemMetadata)
        /// <summary>
        /// Forces the database to match the given system table's metadata. When updateMetadata is
        /// set, the stored metadata is replaced by a delete and then an insert. The table is then
        /// either created, or altered from a metadata snapshot built from the live schema.
        /// </summary>
        public static void SyncSystemMetadata(TableMetaData newTable, bool updateMetadata, ISessionContext context, IConnection connection)
        {
            // Only system tables are allowed; any other table throws before metadata or schema is
            // touched.
            if (!newTable.System)
            {
                throw new ApplicationException(S._S("SyncSystemMetadata: Table {0} must be system", newTable.DisplayName));
            }
            if (updateMetadata)
            {
                // Update metadata: Delete and insert
                Meta.Writable.Delete<TableMetaData>(newTable.TableRef, context, connection);
                Meta.Writable.Insert<TableMetaData>(newTable, context, connection);
            }

            // Get schema
            SchemaTableInfo tableSchema = SchemaQuery.GetTableSchema(connection, newTable);
            // A null schema means the table does not exist in the database.
            if (tableSchema == null)
            {
                CreateTable(newTable, connection, context);
            }
            else
            {
                // The live schema is turned into TableMetaData so that the normal alter path can
                // diff it against the target metadata.
                TableMetaData schemaDerivedTableMeta = CreateTableMetaDataFromSchema(newTable.TableName, tableSchema, connection);
                DbTableSchemaChange_Alter schemaChange = new DbTableSchemaChange_Alter(schemaDerivedTableMeta, newTable, null, context);
                DBMaintain.SyncResult syncResult = new DBMaintain.SyncResult();
                // Init must run before SyncWithDb; the SyncResult collects the results but is not
                // read here.
                schemaChange.Init(syncResult, connection, context);
                schemaChange.SyncWithDb(connection, context);
            }
        }

        /// <summary>
        /// Builds TableMetaData from the live schema, using the table name plus "#" as TableRef. A
        /// single-column primary key is carried over. A primary key on two or more columns is
        /// dropped from the database, because metadata can only hold one key column.
        /// </summary>
        internal static TableMetaData CreateTableMetaDataFromSchema(string tableName, SchemaTableInfo tableSchema, IConnection connection)
        {
            TableMetaData schemaDerivedTableMeta = new TableMetaData
            {
                TableName = tableName,
                TableRef = tableName + "#",
                Fields = tableSchema.columns.Values.Select(CreateFieldMetaDataFromSchema).ToDictionary(f => f.FieldName, f => f),
                Indexes = tableSchema.indexes.Values.Select(CreateIndexMetaDataFromSchema).ToDictionary(i => i.IndexName, i => i)
            };
            if (tableSchema.primaryKeyConstraint != null)
            {
                if (tableSchema.primaryKeyConstraint.columns.Count == 1)
                {
                    schemaDerivedTableMeta.PrimaryKeyFieldRef = tableSchema.primaryKeyConstraint.columns[0];
                    schemaDerivedTableMeta.ClusteredPrimaryKey = tableSchema.primaryKeyConstraint.clustered;
                }
                else
                {
                    // This is a side effect on the database: reading the schema here drops a
                    // composite primary key constraint.
                    DDL.DropConstraint(connection, tableName, tableSchema.primaryKeyConstraint.name);
                }
            }

            return schemaDerivedTableMeta;
        }

        /// <summary>
        /// Copies a database index into IndexMetaData. Column order, include flags and key ordinals
        /// are kept, and the SQL filter expression is parsed back into conditions.
        /// </summary>
        public static IndexMetaData CreateIndexMetaDataFromSchema(SchemaIndexInfo schemaIndex)
        {
            return new IndexMetaData
            {
                IndexName = schemaIndex.Name,
                Unique = schemaIndex.IsUnique,
                IsDisabled = schemaIndex.IsDisabled,
                IsClustered = schemaIndex.Type == IndexType.Clustered,
                Fields = schemaIndex.Columns.Select(c => new IndexField
                {
                    FieldRef = c.Name,
                    Order = c.IsDescending ? IndexFieldOrder.Descending : IndexFieldOrder.Ascending,
                    Included = c.IsIncluded,
                    KeyOrdinal = c.KeyOrdinal,
                }).ToList(),
                Conditions = IndexFilterDefinitionParser.Parse(schemaIndex.FilterExpression).ToList(),
                IsPrimaryKey = schemaIndex.IsPrimaryKey
            };
        }
        #endregion Autoschema(SyncSystemMetadata)

        private static FieldMetaData CreateFieldMetaDataFromSchema(SchemaColumnInfo columnSchema)
        {
            // The size is the character length when present, otherwise the numeric precision,
            // otherwise 0. A column with precision 10 and no length gets Length 10.
            int length = columnSchema.length ?? columnSchema.precision ?? 0;
            FieldMetaData fieldMetaData = new FieldMetaData
            {
                FieldName = columnSchema.name,
                DataType = DBDataTypeMetaData.SqlTypeToDBDataType(columnSchema.sqlType, length),
                Stored = true,
                Nullable = columnSchema.nullable,
                Length = length,
                Scale = columnSchema.precision == null ? 0 : (columnSchema.scale ?? 0)
            };
            return fieldMetaData;
        }

        /// <summary>
        /// Renders one index condition as SQL. FieldRef "Status" becomes "[Status]", and a FieldRef
        /// that already starts with "[" is used as is. Equal with value "1" gives "[Status] = 1",
        /// and In with value "1,2" gives "[Status] IN (1,2)".
        /// </summary>
        private static string GetSqlString(IIndexCondition condition)
        {
            var sqlText = new StringBuilder();
            if (condition.FieldRef.StartsWith("["))
            {
                sqlText.Append(condition.FieldRef);
            }
            else
            {
                sqlText.Append("[" + condition.FieldRef + "]");
            }

            switch (condition.Operation)
            {
                case IndexConditionOperation.Equal:
                    sqlText.Append(" = ");
                    break;
                case IndexConditionOperation.In:
                    sqlText.Append(" IN ");
                    break;
                case IndexConditionOperation.NotEqual:
                    sqlText.Append(" <> ");
                    break;
                case IndexConditionOperation.IsNotNull:
                    sqlText.Append(" IS NOT NULL ");
                    break;
                default:
                    // Any operation other than these four cannot be turned into a filter, so the
                    // index is rejected.
                    throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "{0} is not supported.", condition.Operation));
            }

            if (condition.Operation == IndexConditionOperation.In)
            {
                sqlText.Append("(" + condition.Value + ")");
            }
            else
            {
                // The value is added as raw SQL text after the operator, IS NOT NULL included, so
                // any quotes must already be part of Value.
                sqlText.Append(condition.Value);
            }
            return sqlText.ToString();
        }

        /// <summary>
        /// Creates an index from metadata. Key columns keep their sort order, included columns are
        /// added without sort order, and conditions are joined with " AND " into a filter.
        /// </summary>
        public static void CreateIndex(string tableName, IIndexMetaData index, IConnection connection, bool checkWithDbSchema = true)
        {
            if (checkWithDbSchema)
            {
                // Return if the index exists in db.
                if (SchemaQuery.IndexExists(connection, tableName, index.IndexName) || (index.IsClustered && SchemaQuery.ClusteredIndexExists(connection, tableName)))
                {
                    return;
                }
            }

            string filterCondition = null;
            if (index.HasConditions())
            {
                filterCondition = string.Join(" AND ", index.Conditions.Select(GetSqlString).ToArray());
            }

            // Keyed columns
            var columns = index.Fields.Where(f => f.Included == false).Select(f => new IndexColumn { name = f.FieldRef, bAscOrder = f.Order == IndexFieldOrder.Ascending });

            // Included columns
            var included = index.Fields.Where(f => f.Included == true).Select(f => new IndexColumn { name = f.FieldRef });

            DDL.CreateIndex(connection, (QuerySyntax.Table)tableName, index.IndexName, index.Unique, columns, index.IsClustered, included, filterCondition);
        }

        /// <summary>
        /// Checks indexes against the table metadata before any DDL runs. Unknown fields,
        /// unindexable types, bad filters, and filtered or nullable unique indexes on
        /// contract-implementing tables always throw. A unique index on nullable fields without a
        /// filter throws or only logs, depending on throwExceptionOnWarning.
        /// </summary>
        private static void ValidateIndexes(IEnumerable<IndexMetaData> indexes, ITableMetaData tableMeta, ISessionContext sessionContext, bool throwExceptionOnWarning = true)
        {
            foreach (IndexMetaData index in indexes)
            {
                foreach (IndexField field in index.Fields)
                {
                    // Every index field must be a metadata field; this check also makes the Fields
                    // indexer in the unique check below safe.
                    if (tableMeta.Fields.TryGetValue(field.FieldRef, out IFieldMetaData fieldMeta) == false)
                    {
                        throw new DatabaseSchemaOperationException(S._E("Table {0} index '{1}' has field '{2}', which is not found in object definition.", tableMeta.TableName, index.IndexName, field.FieldRef));
                    }

                    if (IsFieldIndexable(fieldMeta, field) == false)
                    {
                        throw new DatabaseSchemaOperationException(S._E("Table {0} index '{1}' has field '{2}' with data type {3}, which cannot be indexed.", tableMeta.TableName, index.IndexName, fieldMeta.FieldName, fieldMeta.DataType));
                    }
                }

                if (index.Unique)
                {
                    // A unique index with a nullable column would treat null as a value that may
                    // occur only once, so a filter is required. An index with conditions passes
                    // this check.
                    if (index.Fields.Any(f => tableMeta.Fields[f.FieldRef].Nullable) && !index.HasConditions())
                    {
                        // Composite-base tables never get this warning downgraded to a log entry.
                        if (tableMeta.ObjectType == ObjectType.CompositeBase)
                        {
                            throw new DatabaseSchemaOperationException(S._E("Unique index '{0}' contains nullable field(s) in table {2} and cannot be defined for {1} because it implements contracts.", index.IndexName, tableMeta.CompositeType, tableMeta.TableName));
                        }

                        var exception = new DatabaseSchemaOperationException(S._E("Table {0} unique index '{1}' contains nullable field(s) and must be defined with a filter expression.", tableMeta.TableName, index.IndexName));
                        if (throwExceptionOnWarning)
                        {
                            throw exception;
                        }
                        else
                        {
                            _logger.LogWarn
                            (
                                "DAT-LYR-000500",
                                SubSystemID.SE,
                                LoggingContext.FromHttpContext(sessionContext.GetHttpContext()),
                                exception
                            );
                        }
                    }
                }

                if (index.HasConditions())
                {
                    // Composite-base tables cannot have filtered indexes at all, which matches
                    // CanCreateCompositeViewIndex refusing filtered indexes on the view.
                    if (tableMeta.ObjectType == ObjectType.CompositeBase)
                    {
                        throw new DatabaseSchemaOperationException(S._E("The index '{0}' with filter expression cannot be defined in table {2} for {1} because it implements contracts.", index.IndexName, tableMeta.CompositeType, tableMeta.TableName));
                    }

                    // The filter is rendered with the same GetSqlString used by CreateIndex, so a
                    // filter that parses here is the one that will be sent to the database.
                    string filterExpression = string.Join(" AND ", index.Conditions.Select(GetSqlString).ToArray());
                    try
                    {
                        // Just validate filter definition. Do not use results.
                        IndexFilterDefinitionParser.Parse(filterExpression);
                    }
                    catch (Exception e)
                    {
                        throw new DatabaseSchemaOperationException(S._E("Parsing of table {0} index '{1}' conditions '{2}' failed: {3}.", tableMeta.TableName, index.IndexName, filterExpression, e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a field type can appear in an index. String, StringFixed, BLOBData and
        /// Image never can. The multiple-line types can only as included columns, not as key
        /// columns. Every other type can.
        /// </summary>
        private static bool IsFieldIndexable(IFieldMetaData fieldMeta, IIndexField indexField)
        {
            switch (fieldMeta.DataType)
            {
                case DBDataType.String: 
                case DBDataType.StringFixed:    
                case DBDataType.BLOBData:      
                case DBDataType.Image:
                    return false;
                // These kind of fields are not indexable unless it has Included = true flag originally
                case DBDataType.MultipleLine:
                case DBDataType.MultipleLineLocalizable:
                case DBDataType.MultipleLineMD:
                    return indexField.Included == true;
                default: 
                    return true;
            }
        }

        /// <summary>
        /// Adds a column for a new field. A non-nullable column on a table with rows is added as
        /// nullable first, filled with GenerateValues' default, and then altered to NOT NULL;
        /// otherwise it is added as is.
        /// </summary>
        private static void AddColumn(string tableName, bool tableHasRecords, FieldMetaData field, IConnection connection)
        {
            DBColumn column = DBDataTypeMetaData.FieldMetaDataToDBColumn(field);
            // tableHasRecords comes from AlterTable's willAlterTableHaveDataOnColumnValue, so with
            // tracking on a table with rows takes the plain path.
            if ((column.Nullable == false) && tableHasRecords)
            {
                column.Nullable = true;
                DDL.AddColumn(connection, tableName, column);

                string dataValue, castValue;
                // The type is passed as both the target and the source because only dataValue is
                // used: '' for text types, 0 for numbers, '1/1/1900' for dates.
                GenerateValues(field.DataType, field.Length, field.DataType, out dataValue, out castValue);

                // A non-nullable Decimal field Amount on table T would run "update T set Amount=0"
                // before the column becomes NOT NULL.
                var updateCommand = new SimpleCommand(string.Format("update {0} set {1}={2}", 
                                            tableName, field.FieldName, dataValue))
                    {
                        Connection = connection,
                        Timeout = DDL.GetQueryTimeout()
                    };
                updateCommand.Execute();

                column.Nullable = false;
                DDL.AlterColumn(connection, tableName, column);
            }
            else
            {
                DDL.AddColumn(connection, tableName, column);
            }
        }

        /// <summary>
        /// Decides whether the existing column can be changed in place to the field's new type, and
        /// sets shrinking when existing values may be longer than the new size. A false result
        /// sends AlterColumn to the temporary-column copy path.
        /// </summary>
        private static bool IsAlterable(SchemaColumnInfo from, FieldMetaData to, out bool shrinking)
        {
            // The same size rule as the schema import: length, otherwise precision, otherwise 0.
            // It decides the type mapping and the Decimal-to-integer limits below.
            int length = from.length ?? from.precision ?? 0;
            var fromDBDatatype = DBDataTypeMetaData.SqlTypeToDBDataType(from.sqlType, length);

            shrinking = false;
            switch (to.DataType)
            {
                case DBDataType.String:
                case DBDataType.StringFixed:
                case DBDataType.MultipleLine:
                case DBDataType.MultipleLineLocalizable:
                case DBDataType.MultipleLineMD:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.String:
                            // String to StringFixed, and StringFixed to String, are refused, so a
                            // switch between those two always goes through a copy.
                            return to.DataType != DBDataType.StringFixed;
                        case DBDataType.StringFixed:
                            return to.DataType != DBDataType.String;
                        case DBDataType.SingleLine:
                        case DBDataType.SingleLineLocalizable:
                        case DBDataType.Email:
                        case DBDataType.PhoneNumber:
                        case DBDataType.Url:
                        case DBDataType.UserName:
                        case DBDataType.ColorCode:
                        case DBDataType.MultipleLine:
                        case DBDataType.MultipleLineLocalizable:
                        case DBDataType.MultipleLineMD:
                        case DBDataType.Json:
                            return true;
                        case DBDataType.BitFlag:
                            return false;
                        case DBDataType.Decimal:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            return false;
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            return false;
                        case DBDataType.ObjectHandle:
                        case DBDataType.BLOBData:
                        case DBDataType.Image:
                            return false;
                        default: return false;
                    }
                case DBDataType.SingleLine:
                case DBDataType.SingleLineLocalizable:
                case DBDataType.Email:
                case DBDataType.PhoneNumber:
                case DBDataType.Url:
                case DBDataType.UserName:
                case DBDataType.ColorCode:
                case DBDataType.Json:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.String:
                        case DBDataType.StringFixed:
                        case DBDataType.MultipleLineMD:
                            return false;
                        case DBDataType.MultipleLine:
                        case DBDataType.MultipleLineLocalizable:
                            // Going from multiple-line text to a single-line type always counts as
                            // shrinking, so over-long values are cut down before the ALTER.
                            shrinking = true;
                            return true;
                        case DBDataType.SingleLine:
                        case DBDataType.SingleLineLocalizable:
                        case DBDataType.Url:
                        case DBDataType.UserName:
                        case DBDataType.ColorCode:
                        case DBDataType.Json:
                            // A length of -1 marks a maximum-size column, so going from it to any
                            // fixed length is shrinking. So is going from 100 to 50; going from 50
                            // to 100 is not.
                            shrinking = from.length == -1 || to.Length < from.length;
                            return true;
                        case DBDataType.Email:
                        case DBDataType.PhoneNumber:
                            // Email and PhoneNumber sources can only stay the same size or grow; a
                            // source of maximum size (-1) or with no length is not alterable in
                            // place.
                            if ((from.length ?? -1) != -1)
                            {
                                return to.Length >= from.length;
                            }
                            return false;
                        case DBDataType.BitFlag:
                            return true;
                        case DBDataType.Decimal:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            return false;
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            return false;
                        case DBDataType.ObjectHandle:
                        case DBDataType.BLOBData:
                        case DBDataType.Image:
                            return false;
                        default: return false;
                    }
                case DBDataType.Decimal:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.String:
                        case DBDataType.StringFixed:
                        case DBDataType.MultipleLine:
                        case DBDataType.MultipleLineLocalizable:
                        case DBDataType.MultipleLineMD:
                            return false;
                        case DBDataType.SingleLine:
                        case DBDataType.SingleLineLocalizable:
                        case DBDataType.Email:
                        case DBDataType.PhoneNumber:
                        case DBDataType.Url:
                        case DBDataType.UserName:
                        case DBDataType.ColorCode:
                            return false;
                        case DBDataType.BitFlag:        return true;
                        case DBDataType.Decimal:        return true;
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            return true;
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            return false;
                        case DBDataType.ObjectHandle:
                        case DBDataType.BLOBData:
                        case DBDataType.Image:
                            return false;
                        default: return false;
                    }
                case DBDataType.BitFlag:
                    return fromDBDatatype == DBDataType.BitFlag;
                case DBDataType.ByteDecimal:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.BitFlag:
                        case DBDataType.ByteDecimal:
                            return true;
                        case DBDataType.Decimal:
                            // A Decimal source fits a byte only at 2 digits or fewer. Decimal(3)
                            // is refused, because values up to 999 do not fit in 0..255.
                            return length <= 2;
                        default: return false;
                    }
                case DBDataType.ShortDecimal:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.BitFlag:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                            return true;
                        case DBDataType.Decimal:
                            // At 4 digits or fewer, any value fits in a 16-bit integer (up to
                            // 9999, under 32767).
                            return length <= 4;
                        default: return false;
                    }
                case DBDataType.IntegerDecimal:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.BitFlag:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                            return true;
                        case DBDataType.Decimal:
                            // At 9 digits or fewer, any value fits in a 32-bit integer (up to
                            // 999,999,999).
                            return length <= 9;
                        default: return false;
                    }
                case DBDataType.BigIntegerDecimal:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.BitFlag:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            return true;
                        case DBDataType.Decimal:
                            // At 18 digits or fewer, any value fits in a 64-bit integer.
                            return length <= 18;
                        default: return false;
                    }
                case DBDataType.Date:
                case DBDataType.DateTime:
                case DBDataType.DateTimeWithTimezone:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            return true;
                        default: return false;
                    }
                case DBDataType.ObjectHandle:
                    return false;
                case DBDataType.BLOBData:
                case DBDataType.Image:
                    // Binary targets accept any source in place.
                    return true;
                case DBDataType.GenSeqNumber:
                    switch (fromDBDatatype)
                    {
                        case DBDataType.Decimal:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                        case DBDataType.GenSeqNumber:
                            return true;
                        default: return false;
                    }
                default: return false;
            }
        }

        /// <summary>
        /// Generate a default value(dataValue) for empty new data column in database or 
        /// an casted value(castValue) for existed data column to be casted to new column.
        /// </summary>
        /// <param name="toDbDataType">new column data type</param>
        /// <param name="newLength">new column length</param>
        /// <param name="fromDbDataType">existing column data type</param>
        /// <param name="dataValue">default empty value for new data column</param>
        /// <param name="castValue">an expression for new column casting</param>
        public static void GenerateValues(DBDataType toDbDataType, int newLength, DBDataType fromDbDataType, out string dataValue, out string castValue)
        {
            // Returns two SQL fragments for the target type. dataValue is a literal that fills
            // rows which have no value. castValue is a format string with {0} for the source
            // column name. A null castValue tells AlterColumn that no SQL cast exists and the rows
            // must be converted one by one.
            switch (toDbDataType)
            {
                case DBDataType.String:
                case DBDataType.StringFixed:
                case DBDataType.MultipleLine:
                case DBDataType.MultipleLineLocalizable:
                case DBDataType.MultipleLineMD:
                    dataValue = "''";
                    castValue = "CAST({0} AS VARCHAR(MAX))";
                    break;
                case DBDataType.SingleLine:
                case DBDataType.SingleLineLocalizable:
                case DBDataType.Email:
                case DBDataType.PhoneNumber:
                case DBDataType.Url:
                case DBDataType.UserName:
                case DBDataType.ColorCode:
                case DBDataType.Json:
                    dataValue = "''";
                    switch (fromDbDataType)
                    {
                        case DBDataType.String:
                        case DBDataType.StringFixed:
                        case DBDataType.MultipleLine:
                        case DBDataType.MultipleLineLocalizable:
                        case DBDataType.MultipleLineMD:
                            // Text to a single-line type of length 50 gives "CAST({0} AS
                            // VARCHAR(50))", which becomes "CAST(Name AS VARCHAR(50))" once the
                            // column name is filled in.
                            castValue = string.Format("CAST({{0}} AS VARCHAR({0}))", newLength);
                            break;
                        case DBDataType.SingleLine:
                        case DBDataType.SingleLineLocalizable:
                        case DBDataType.Email:
                        case DBDataType.PhoneNumber:
                        case DBDataType.Url:
                        case DBDataType.UserName:
                        case DBDataType.ColorCode:
                        case DBDataType.Json:
                            castValue = string.Format("CAST({{0}} AS VARCHAR({0}))", newLength);
                            break;
                        case DBDataType.BitFlag:
                            // A bit value needs no cast and is copied as is.
                            castValue = "{0}";
                            break;
                        case DBDataType.Decimal:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            castValue = string.Format("CAST({{0}} AS VARCHAR({0}))", newLength);
                            break;
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            castValue = string.Format("CAST({{0}} AS VARCHAR({0}))", newLength);
                            break;
                        case DBDataType.ObjectHandle:
                        case DBDataType.BLOBData:
                        case DBDataType.Image:
                            castValue = string.Format("CAST({{0}} AS VARCHAR({0}))", newLength);
                            break;
                        default:
                            castValue = string.Format("CAST({{0}} AS VARCHAR({0}))", newLength);
                            break;
                    }
                    break;
                case DBDataType.Decimal:
                    dataValue = "0";
                    switch (fromDbDataType)
                    {
                        case DBDataType.String:
                        case DBDataType.StringFixed:
                        case DBDataType.MultipleLine:
                        case DBDataType.MultipleLineLocalizable:
                        case DBDataType.MultipleLineMD:
                            // Text cannot be cast to a number safely, so every row gets 0 instead
                            // of a converted value.
                            castValue = "0";
                            break;
                        case DBDataType.SingleLine:
                        case DBDataType.SingleLineLocalizable:
                        case DBDataType.Email:
                        case DBDataType.PhoneNumber:
                        case DBDataType.Url:
                        case DBDataType.UserName:
                        case DBDataType.ColorCode:
                        case DBDataType.ObjectIdentity:
                        case DBDataType.Json:
                            castValue = "0";
                            break;
                        case DBDataType.BitFlag:
                            castValue = "{0}";
                            break;
                        case DBDataType.Decimal:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            castValue = "{0}";
                            break;
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            castValue = "0";
                            break;
                        case DBDataType.ObjectHandle:
                        case DBDataType.BLOBData:
                        case DBDataType.Image:
                            castValue = "0";
                            break;
                        default:
                            castValue = "0";
                            break;
                    }
                    break;
                case DBDataType.BitFlag:
                case DBDataType.ByteDecimal:
                case DBDataType.ShortDecimal:
                case DBDataType.IntegerDecimal:
                case DBDataType.BigIntegerDecimal:
                    dataValue = "0";
                    switch (fromDbDataType)
                    {
                        case DBDataType.String:
                        case DBDataType.StringFixed:
                        case DBDataType.MultipleLine:
                        case DBDataType.MultipleLineLocalizable:
                        case DBDataType.MultipleLineMD:
                            castValue = "0";
                            break;
                        case DBDataType.SingleLine:
                        case DBDataType.SingleLineLocalizable:
                        case DBDataType.Email:
                        case DBDataType.PhoneNumber:
                        case DBDataType.Url:
                        case DBDataType.UserName:
                        case DBDataType.ColorCode:
                        case DBDataType.ObjectIdentity:
                        case DBDataType.Json:
                            castValue = "0";
                            break;
                        case DBDataType.BitFlag:
                            castValue = "{0}";
                            break;
                        case DBDataType.Decimal:
                            // Decimal to an integer type has no SQL cast here; the null sends
                            // AlterColumn to per-row conversion with the Convert methods.
                            castValue = null;
                            break;
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            castValue = "CAST({0} AS BINARY)";
                            break;
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            castValue = "0";
                            break;
                        case DBDataType.ObjectHandle:
                        case DBDataType.BLOBData:
                        case DBDataType.Image:
                            castValue = "{0}";
                            break;
                        default:
                            castValue = "0";
                            break;
                    }
                    break;
                case DBDataType.Date:
                case DBDataType.DateTime:
                case DBDataType.DateTimeWithTimezone:
                    dataValue = "'1/1/1900'";
                    switch (fromDbDataType)
                    {
                        case DBDataType.String:
                        case DBDataType.StringFixed:
                        case DBDataType.MultipleLine:
                        case DBDataType.MultipleLineLocalizable:
                        case DBDataType.MultipleLineMD:
                            // Text to a date also converts row by row, so each value is parsed in
                            // .NET instead of by SQL.
                            castValue = null;
                            break;
                        case DBDataType.SingleLine:
                        case DBDataType.SingleLineLocalizable:
                        case DBDataType.Email:
                        case DBDataType.PhoneNumber:
                        case DBDataType.Url:
                        case DBDataType.UserName:
                        case DBDataType.ColorCode:
                        case DBDataType.ObjectIdentity:
                        case DBDataType.Json:
                            castValue = null;
                            break;
                        case DBDataType.Decimal:
                        case DBDataType.BitFlag:
                        case DBDataType.ByteDecimal:
                        case DBDataType.ShortDecimal:
                        case DBDataType.IntegerDecimal:
                        case DBDataType.BigIntegerDecimal:
                            // Numbers and binaries cannot become dates, so every row gets the
                            // fixed default date.
                            castValue = "'1/1/1900'";
                            break;
                        case DBDataType.Date:
                        case DBDataType.DateTime:
                        case DBDataType.DateTimeWithTimezone:
                            castValue = "{0}";
                            break;
                        case DBDataType.ObjectHandle:
                        case DBDataType.BLOBData:
                        case DBDataType.Image:
                            castValue = "'1/1/1900'";
                            break;
                        default:
                            castValue = "'1/1/1900'";
                            break;
                    }
                    break;
                case DBDataType.ObjectHandle:
                    dataValue = "0";
                    castValue = string.Format("CAST({{0}} AS VARBINARY({0}))", newLength);
                    break;
                case DBDataType.BLOBData:
                case DBDataType.Image:
                    dataValue = "0";
                    castValue = "CAST({0} AS VARBINARY)";
                    break;
                case DBDataType.ObjectIdentity:
                    // Each call builds a new GUID literal.
                    dataValue = "'" + Guid.NewGuid().ToString() + "'";
                    castValue = "CAST({0} AS UNIQUEIDENTIFIER)";
                    break;
                default:
                    dataValue = "''";
                    castValue = "{0}";
                    break;
            }
        }

        /// <summary>
        /// Changes an existing column to match its field, inside a transaction. An unstored field
        /// loses its column. A type IsAlterable refuses is copied through a new temporary column.
        /// Any other type is altered in place, after cutting values that are too long and filling
        /// nulls. Indexes that use the column are dropped first and rebuilt from tableSchema
        /// afterwards.
        /// </summary>
        private static void AlterColumn(string tableName, SchemaTableInfo tableSchema, bool tableHasRecords, FieldMetaData field, IConnection connection)
        {
            if (field.Stored == false)
            {
                // An unstored field keeps no column, so the change turns into a drop, outside any
                // transaction.
                DDL.DropColumn(connection, tableName, field.FieldName);
                return;
            }

            var column = DBDataTypeMetaData.FieldMetaDataToDBColumn(field);
            // The column must be in tableSchema, since a missing key throws here.
            var schemaColumn = tableSchema.columns[column.Name];
            bool shrinking;

            var length = schemaColumn.length ?? schemaColumn.precision ?? 0;
            var schemaDBDataType = DBDataTypeMetaData.SqlTypeToDBDataType(schemaColumn.sqlType, length);
            if (IsAlterable(schemaColumn, field, out shrinking) == false)
            {
                // The counter goes up before first use, so the first name tried ends in 2, then 3,
                // and so on, until a name that is not yet a column is found.
                int count = 1;
                string tempColumnName;
                do
                {
                    count += 1;
                    tempColumnName = string.Format("bradalin_temp_col{0}", count);
                }
                while (tableSchema.columns.ContainsKey(tempColumnName));

                DBColumn tempColumn = DBDataTypeMetaData.FieldMetaDataToDBColumn(field);
                tempColumn.Name = tempColumnName;
                // The temporary column starts nullable so it can be added to a table with rows;
                // NOT NULL is applied after the rename.
                tempColumn.Nullable = true;

                ITransaction transaction = null;
                try
                {
                    // Everything from adding the temporary column to rebuilding the indexes is
                    // committed together or rolled back together.
                    transaction = connection.StartTransaction();

                    DDL.AddColumn(connection, tableName, tempColumn);

                    if (tableHasRecords)
                    {
                        string dataValue, castValue;
                        GenerateValues(field.DataType, field.Length, schemaDBDataType, out dataValue, out castValue);

                        // No SQL cast for this type change, so values are read and converted in
                        // .NET.
                        if (castValue is null)
                        {
                            // Incompatible column should be casted using GetValue() for enum types
                            if (tableSchema.primaryKeyConstraint != null)
                            {
                                using (Query q = new Query())
                                {
                                    q.AddTable(new QuerySyntax.Table(tableName));
                                    q.AddField(column.Name);
                                    foreach (string pkc in tableSchema.primaryKeyConstraint.columns)
                                    {
                                        q.AddField(pkc);
                                    }

                                    q.Connection = connection;
                                    foreach (Record record in q)
                                    {
                                        var updateCommand = new Update(tableName)
                                        {
                                            Connection = connection,
                                            Timeout = DDL.GetQueryTimeout()
                                        };
                                        using (Update u = updateCommand)
                                        {
                                            object data;
                                            // The value is read from the original column; the
                                            // target type decides which conversion below is
                                            // applied.
                                            var value = record.tf[column.Name].GetValue();
                                            try
                                            {
                                                switch (field.DataType)
                                                {
                                                    case DBDataType.String:
                                                    case DBDataType.StringFixed:
                                                    case DBDataType.MultipleLine:
                                                    case DBDataType.MultipleLineLocalizable:
                                                    case DBDataType.MultipleLineMD:
                                                        data = value.ToString();
                                                        break;
                                                    case DBDataType.SingleLine:
                                                    case DBDataType.SingleLineLocalizable:
                                                    case DBDataType.Email:
                                                    case DBDataType.PhoneNumber:
                                                    case DBDataType.Url:
                                                    case DBDataType.UserName:
                                                    case DBDataType.ColorCode:
                                                    case DBDataType.Json:
                                                        // Values are cut to the new field length with
                                                        // Substring.
                                                        data = value.ToString().Substring(0, field.Length);
                                                        break;
                                                    case DBDataType.BitFlag:
                                                        // Any non-zero number becomes 1 and zero becomes 0,
                                                        // so 5 and -2 both become 1.
                                                        data = Convert.ToDecimal(value) != 0 ? 1 : 0;
                                                        break;
                                                    case DBDataType.Decimal:
                                                        data = Convert.ToDecimal(value);
                                                        break;
                                                    case DBDataType.ByteDecimal:
                                                        data = Convert.ToByte(value);
                                                        break;
                                                    case DBDataType.ShortDecimal:
                                                        data = Convert.ToInt16(value);
                                                        break;
                                                    case DBDataType.IntegerDecimal:
                                                        data = Convert.ToInt32(value);
                                                        break;
                                                    case DBDataType.BigIntegerDecimal:
                                                        data = Convert.ToInt64(value);
                                                        break;
                                                    case DBDataType.Date:
                                                    case DBDataType.DateTime:
                                                    case DBDataType.DateTimeWithTimezone:
                                                        data = Convert.ToDateTime(value);
                                                        break;
                                                    case DBDataType.ObjectHandle:
                                                    case DBDataType.BLOBData:
                                                    case DBDataType.Image:
                                                        data = value.ToString();
                                                        break;
                                                    case DBDataType.ObjectIdentity:
                                                        data = new Guid(value.ToString());
                                                        break;
                                                    default:
                                                        data = dataValue;
                                                        break;
                                                }
                                            }
                                            catch (Exception) //throws exeception for enum types when it is changed to decimal, int, short or byte in that case do not update that field
                                            {
                                                // A value that cannot be converted is not lost as an
                                                // error; the row gets the type's default value
                                                // instead.
                                                data = dataValue;
                                            }
                                            u.SetValue(tempColumnName, data);
                                            foreach (string pkc in tableSchema.primaryKeyConstraint.columns)
                                            {
                                                object pk = record.tf[pkc].GetValue();
                                                // The update matches every primary-key column, so
                                                // only this one row is changed.
                                                u.AddWhere(w => w.tf[pkc] == pk);
                                            }

                                            u.Execute();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                var command = new SimpleCommand(string.Format("update {0} set {1}={2} where {3} is not null", tableName, tempColumnName, dataValue, column.Name))
                                    {
                                        Connection = connection,
                                        Timeout = DDL.GetQueryTimeout()
                                    };
                                command.Execute();
                            }
                        }
                        else
                        {
                            // castValue gets the original column name, so with a cast to
                            // VARCHAR(50) the statement is "update T set tmp=CAST(Col AS
                            // VARCHAR(50)) where Col is not null".
                            var command = new SimpleCommand(string.Format("update {0} set {1}={2} where {3} is not null", tableName, tempColumnName, string.Format(castValue, column.Name), column.Name))
                                {
                                    Connection = connection,
                                    Timeout = DDL.GetQueryTimeout()
                                };
                            command.Execute();
                        }

                        // Needed only when the column goes from nullable to NOT NULL: null rows
                        // get the default, otherwise the NOT NULL change after the rename would
                        // fail.
                        if (column.Nullable == false && schemaColumn.nullable)
                        {
                            var command = new SimpleCommand(string.Format("update {0} set {1}={2} where {3} is null", tableName, tempColumnName, dataValue, column.Name))
                                {
                                    Connection = connection,
                                    Timeout = DDL.GetQueryTimeout()
                                };
                            command.Execute();
                        }
                    }

                    // Indexes that use the column must be dropped before the column can be
                    // dropped. Indexes AlterTable already dropped were removed from tableSchema
                    // and are not touched here.
                    foreach (var indexEntry in tableSchema.indexes)
                    {
                        var index = indexEntry.Value;
                        if (index.FindColumn(column.Name) != null)
                        {
                            DDL.DropIndex(connection, tableName, indexEntry.Key);
                        }
                    }

                    DDL.DropColumn(connection, tableName, column.Name);
                    // The temporary column takes the original name, so views, triggers and queries
                    // that use the name keep working.
                    DDL.RenameColumn(connection, tableName, tempColumnName, column.Name);

                    if (field.Nullable == false)
                    {
                        column.Nullable = false;
                        DDL.AlterColumn(connection, tableName, column);
                    }

                    // Rebuilds the dropped indexes from the definitions read before the change;
                    // they are always recreated as non-clustered, with their original filter text.
                    foreach (var indexEntry in tableSchema.indexes)
                    {
                        var index = indexEntry.Value;
                        if (index.FindColumn(column.Name) != null)
                        {
                            var columns = new List<IndexColumn>();
                            var included = new List<IndexColumn>();
                            foreach (var schemaIndexColumn in index.Columns)
                            {
                                var indexColumn = new IndexColumn
                                {
                                    name = schemaIndexColumn.Name,
                                    bAscOrder = !schemaIndexColumn.IsDescending
                                };

                                if (schemaIndexColumn.IsIncluded)
                                {
                                    included.Add(indexColumn);
                                }
                                else
                                {
                                    columns.Add(indexColumn);
                                }
                            }

                            DDL.CreateIndex(connection, (QuerySyntax.Table)tableName, indexEntry.Key, index.IsUnique, columns, false, included, index.FilterExpression);
                        }
                    }

                    transaction.Commit();
                }
                catch (Exception)
                {
                    // The rollback undoes the temporary column and copied data, and the original
                    // exception is rethrown unchanged.
                    if (transaction != null)
                        transaction.Rollback();
                    throw;
                }
            }
            else
            {
                ITransaction transaction = null;
                try
                {
                transaction = connection.StartTransaction();

                // Drop indexes for the column
                foreach (var indexEntry in tableSchema.indexes)
                {
                    var index = indexEntry.Value;
                    if (index.FindColumn(column.Name) != null)
                    {
                        DDL.DropIndex(connection, tableName, indexEntry.Key);
                    }
                }

                if (tableHasRecords)
                {
                    // Rows longer than the new length are cut with the cast before the ALTER. For
                    // a new length of 50: "update T set Col=CAST(Col AS VARCHAR(50)) where
                    // len(Col) > 50".
                    if (shrinking)
                    {
                        string dataValue, castValue;
                        GenerateValues(field.DataType, field.Length, schemaDBDataType, out dataValue, out castValue);

                        var command = new SimpleCommand(string.Format("update {0} set {1}={2} where len({1}) > {3} ", tableName, column.Name, string.Format(castValue, column.Name), field.Length))
                            {
                                Connection = connection,
                                Timeout = DDL.GetQueryTimeout()
                            };
                        command.Execute();
                    }

                    // When the column becomes NOT NULL, its nulls are filled with the type's
                    // default first.
                    if (field.Nullable == false && schemaColumn.nullable)
                    {
                        string dataValue, castValue;
                        GenerateValues(field.DataType, field.Length, schemaDBDataType, out dataValue, out castValue);

                        var command = new SimpleCommand(string.Format("update {0} set {1}={2} where {1} is null", tableName, column.Name, dataValue))
                            {
                                Connection = connection,
                                Timeout = DDL.GetQueryTimeout()
                            };
                        command.Execute();
                    }
                }

                // Applies the new type, size and nullability from the field in one ALTER.
                DDL.AlterColumn(connection, tableName, column);
                foreach (var indexEntry in tableSchema.indexes)
                {
                    var index = indexEntry.Value;
                    if (index.FindColumn(column.Name) != null)
                    {
                        var columns = new List<IndexColumn>();
                        var included = new List<IndexColumn>();
                        foreach (var schemaIndexColumn in index.Columns)
                        {
                            var indexColumn = new IndexColumn
                            {
                                name = schemaIndexColumn.Name,
                                bAscOrder = !schemaIndexColumn.IsDescending
                            };
                            if (schemaIndexColumn.IsIncluded)
                            {
                                included.Add(indexColumn);
                            }
                            else
                            {
                                columns.Add(indexColumn);
                            }
                        }
                        // As in the copy path, the indexes are rebuilt from the stored definitions
                        // as non-clustered.
                        DDL.CreateIndex(connection, (QuerySyntax.Table)tableName, indexEntry.Key, index.IsUnique, columns, false, included, index.FilterExpression);
                    }
                }

                transaction.Commit();
                }
                catch (Exception)
                {
                    if (transaction != null)
                        transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// For a table with audited fields or relationships, inserts its audit-history grid and
        /// adds relationships to the audit table with the flag true and with false; tables without
        /// audited items are skipped.
        /// </summary>
        private static void InsertAuditHistoryMetadataForTable(TableMetaData baseTable, TableMetaData auditTable, ISessionContext context, IConnection connection)
        {
            if (baseTable.AuditedFieldsAndRelationships == null || baseTable.AuditedFieldsAndRelationships.Count == 0)
            {
                return;
            }

            GridMetaData newAuditHistoryGridMetadata = AuditHistoryMetadata.GenGridMetaData(baseTable, context);
            Meta.Writable.Insert<GridMetaData>(newAuditHistoryGridMetadata, context, connection);
            // The relationships are added to baseTable's own metadata object; storing them is left
            // to the caller.
            AuditHistoryMetadata.AddRelationship(baseTable, auditTable, true);
            AuditHistoryMetadata.AddRelationship(baseTable, auditTable, false);
        }

        /// <summary>
        /// Works out the audit grid's name the same way as when inserting, then deletes by that
        /// name.
        /// </summary>
        private static void DeleteAuditHistoryMetadataForTable(TableMetaData table, ISessionContext context, IConnection connection)
        {
            DeleteAuditHistoryMetadataForTable(AuditHistoryMetadata.GenGridMetaData(table, context).Name, table, context, connection);
        }

        private static void DeleteAuditHistoryMetadataForTable(string gridName, TableMetaData table, ISessionContext context, IConnection connection)
        {
            // Deletes the grid, then removes the first relationship whose designer name is
            // "AuditHistoryRelationship" from the table's in-memory metadata.
            Meta.Writable.Delete<GridMetaData>(gridName, context, connection);
            foreach (string relationshipName in table.Relationships.Keys) 
            {
                if (table.Relationships[relationshipName].DesignerName == "AuditHistoryRelationship")
                {
                    table.Relationships.Remove(relationshipName);
                    // Stops after the first match. This also keeps the Relationships dictionary
                    // from being changed while it is still being enumerated.
                    break;
                }
            }
        }

        /// <summary>
        /// Inserts or updates the audit grid for an audited table, unless its name is in
        /// gridSetSet, and then adds the two audit relationships to the table's metadata.
        /// </summary>
        private static void UpdateAuditHistoryMetadataForTable(TableMetaData baseTable, TableMetaData auditTable, ISessionContext context, IConnection connection, HashSet<string> gridSetSet)
        {
            if (baseTable.AuditedFieldsAndRelationships == null || baseTable.AuditedFieldsAndRelationships.Count == 0)
            {
                return;
            }

            GridMetaData newGridMetadata = AuditHistoryMetadata.GenGridMetaData(baseTable, context);
            // gridSetSet holds grid names that are already being written, and leaving them out
            // here avoids writing them twice.
            if (!gridSetSet.Contains(newGridMetadata.Name))
            {
                GridMetaData oldGridMetadata = Meta.Writable.Get<GridMetaData>(newGridMetadata.Name, context, connection);
                if (oldGridMetadata == null)
                {
                    Meta.Writable.Insert<GridMetaData>(newGridMetadata, context, connection);
                }
                else
                {
                    Meta.Writable.Update<GridMetaData>(newGridMetadata, context, connection);
                }
            }
            AuditHistoryMetadata.AddRelationship(baseTable, auditTable, true);
            AuditHistoryMetadata.AddRelationship(baseTable, auditTable, false);
        }

        /// <summary>
        /// Rebuilds a composite view and everything on it, in this order: the view, its primary-key
        /// and clustered indexes, the three INSTEAD OF triggers, and the other indexes.
        /// languagePacks goes on to the view and trigger builders.
        /// </summary>
        public static void RecreateCompositeView(ITableMetaData viewTableMeta, ISessionContext context, IConnection connection, IEnumerable<string> languagePacks = null)
        {
            CompositeContractController.RecreateCompositeView(context, connection, viewTableMeta, languagePacks);

            // The composite view is equipped with a primary key constraint and a clustered index.
            string primaryKeyConstraintName = GetPrimaryKeyConstraintName(viewTableMeta);
            string clusteredIndexName = GetViewClusteredIndexName(viewTableMeta);
            // The clustered index is created before the other indexes. SQL Server needs a unique
            // clustered index on a view before any non-clustered index can be added.
            CreateCompositeViewPrimaryKeyAndClusteredIndexes(viewTableMeta, primaryKeyConstraintName: primaryKeyConstraintName, clusteredIndexName: clusteredIndexName, connection: connection);

            // Trigger names come from the view name, so view "Order" gets
            // "Order_InsteadOf_Insert", "Order_InsteadOf_Update" and "Order_InsteadOf_Delete".
            AlterViewInsertTrigger(triggerName: viewTableMeta.TableName + "_InsteadOf_Insert", viewTable: viewTableMeta, connection: connection, context: context, languagePacks);
            AlterViewUpdateTrigger(triggerName: viewTableMeta.TableName + "_InsteadOf_Update", viewTable: viewTableMeta, connection: connection, context: context, languagePacks);
            AlterViewDeleteTrigger(triggerName: viewTableMeta.TableName + "_InsteadOf_Delete", viewTable: viewTableMeta, connection: connection, context: context, languagePacks);

            if (viewTableMeta.Indexes == null)
            {
                return;
            }

            // Create the remaining indexes of the composite view.
            foreach (System.Collections.Generic.KeyValuePair<string, IIndexMetaData> index in viewTableMeta.Indexes.Where(i => !(i.Value.HasConditions() || i.Key.Equals(primaryKeyConstraintName, StringComparison.OrdinalIgnoreCase) || i.Key.Equals(clusteredIndexName, StringComparison.OrdinalIgnoreCase))))
            {
                CreateIndex(viewTableMeta.TableName, index.Value, connection, checkWithDbSchema: true);
            }
        }

        private static void AlterViewUpdateTrigger(string triggerName, ITableMetaData viewTable, IConnection connection, ISessionContext context, IEnumerable<string> languagePacks = null)
        {
            // Each trigger is dropped, if it exists, and then created, so running this again
            // replaces the trigger instead of failing.
            DropTriggerIfExists(triggerName: triggerName, tableName: viewTable.TableName, connection: connection);
            DDL.CreateInsteadOfUpdateTrigger(triggerName: triggerName, viewTable: viewTable, context: context, connection: connection, languagePacks: languagePacks);
        }

        private static void AlterViewInsertTrigger(string triggerName, ITableMetaData viewTable, IConnection connection, ISessionContext context, IEnumerable<string> languagePacks = null)
        {
            DropTriggerIfExists(triggerName: triggerName, tableName: viewTable.TableName, connection: connection);
            DDL.CreateInsteadOfInsertTrigger(triggerName: triggerName, viewTable: viewTable, context: context, connection: connection, languagePacks: languagePacks);
        }

        private static void AlterViewDeleteTrigger(string triggerName, ITableMetaData viewTable, IConnection connection, ISessionContext context, IEnumerable<string> languagePacks = null)
        {
            DropTriggerIfExists(triggerName: triggerName, tableName: viewTable.TableName, connection: connection);
            DDL.CreateInsteadOfDeleteTrigger(triggerName: triggerName, viewTable: viewTable, context: context, connection: connection, languagePacks: languagePacks);
        }

        /// <summary>
        /// Uses the quiet drop, so a trigger that does not exist causes no error.
        /// </summary>
        private static void DropTriggerIfExists(string triggerName, string tableName, IConnection connection)
        {
            DDL.QuietDropTrigger(connection, triggerName: triggerName, tableName: tableName);
        }

        private static void CreateCompositeViewPrimaryKeyAndClusteredIndexes(ITableMetaData viewTableMeta, string primaryKeyConstraintName, string clusteredIndexName, IConnection connection)
        {
            // An empty name passed in falls back to the PK_ naming rule.
            if (string.IsNullOrEmpty(primaryKeyConstraintName))
            {
                primaryKeyConstraintName = GetPrimaryKeyConstraintName(viewTableMeta);
            }

            if (!SchemaQuery.IndexExists(connection, viewTableMeta.TableName, clusteredIndexName))
            {
                // Chooses the first contract field of type ObjectIdentity marked unique, ordered
                // by name. If there is none, the view gets no clustered index here.
                IFieldMetaData clusteredIndexedField = viewTableMeta.Fields.Values.Where(f => f.DataType == DBDataType.ObjectIdentity && f.Unique && f.IsContractField).OrderBy(f => f.FieldName).FirstOrDefault();
                if (clusteredIndexedField != null)
                {
                    DDL.CreateIndex(connection, (QuerySyntax.Table)viewTableMeta.TableName, clusteredIndexName, true, new IndexColumn[] { new IndexColumn { name = clusteredIndexedField.FieldName } }, true, null, null);
                }
            }

            if (!SchemaQuery.IndexExists(connection, viewTableMeta.TableName, primaryKeyConstraintName))
            {
                // The primary key on the view is a unique non-clustered index named like a
                // constraint. If the index already exists, it is not recreated.
                DDL.CreateIndex(connection, (QuerySyntax.Table)viewTableMeta.TableName, primaryKeyConstraintName, true, new IndexColumn[] { new IndexColumn { name = viewTableMeta.PrimaryKeyFieldRef } }, false, null, null);
            }
        }

        /// <summary>
        /// Reports index differences between metadata and database for a table. With includeParent,
        /// the group base table of a group member is checked too. A null or empty tableRef throws,
        /// and a group base that cannot be found throws.
        /// </summary>
        public static IEnumerable<object> GetObjectIndexesDiscrepancies(string tableRef, ISessionContext sessionContext, bool includeParent = false)
        {
            if (string.IsNullOrEmpty(tableRef))
            {
                throw new ArgumentNullException("tableRef");
            }

            List<IndexDiscrepancy> discrepancies = new List<IndexDiscrepancy>();
            ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            discrepancies.AddRange(GetObjectIndexesDiscrepancies(tableMeta, sessionContext));
            // includeParent has no effect for a table that is not a group member.
            if (tableMeta.IsGroupMember() && includeParent)
            {
                    ITableMetaData groupMeta = Meta.Readonly.Get<ITableMetaData>(tableMeta.GroupBaseTableRef(),
                        sessionContext);
                    if (groupMeta == null)
                    {
                        throw new DatabaseSchemaOperationException(S._E("The base business object of {0} does not exist.",
                            tableMeta.TableName));
                    }

                    discrepancies.AddRange(GetObjectIndexesDiscrepancies(groupMeta, sessionContext));
            }

            return discrepancies;
        }

        /// <summary>
        /// Gives three kinds of discrepancy: an index in both with different definitions, one only
        /// in the database, and one only in the metadata. They are sorted by kind and then by index
        /// name.
        /// </summary>
        static IEnumerable<IndexDiscrepancy> GetObjectIndexesDiscrepancies(ITableMetaData tableMeta, ISessionContext sessionContext)
        {
            List<IndexDiscrepancy> discrepancies = new List<IndexDiscrepancy>();
            var metaIndexes = tableMeta.Indexes;
            var schemaIndexes = tableMeta.GetIndexesFromDatabaseSchema(sessionContext, true, true, null);
            // An index in both places is compared with Equals; the two lookups are by exact key,
            // so a name that differs only in case counts as missing on one side.
            foreach (var index in schemaIndexes.Keys.Where(k => metaIndexes.ContainsKey(k) && schemaIndexes[k].Equals(metaIndexes[k]) == false))
            {
                    discrepancies.Add(new IndexDiscrepancy
                        {
                            IndexName = index,
                            DiscrepancyType = IndexDiscrepancyType.IndexDiffersInMetadataAndSchema,
                            DiscrepancyText = S._S("{0} metadata differs from database.", index),
                            TableRef = tableMeta.TableRef
                        });
            }

            foreach (var index in schemaIndexes.Keys.Where(k => metaIndexes.ContainsKey(k) == false))
            {
                discrepancies.Add(new IndexDiscrepancy
                    {
                        IndexName = index,
                        DiscrepancyType = IndexDiscrepancyType.IndexIsNotDefinedInMetadata,
                        DiscrepancyText = S._S("{0} is not defined in metadata.", index),
                        TableRef = tableMeta.TableRef
                    });
            }

            foreach (var index in metaIndexes.Keys.Where(k => schemaIndexes.ContainsKey(k) == false))
            {
                discrepancies.Add(new IndexDiscrepancy
                    {
                        IndexName = index,
                        DiscrepancyType = IndexDiscrepancyType.IndexIsNotDefinedInSchema,
                        DiscrepancyText = S._S("{0} is not defined in database.", index),
                        TableRef = tableMeta.TableRef
                    });
            }

            return discrepancies.OrderBy(im => im.DiscrepancyType).ThenBy(im => im.IndexName);
        }

        /// <summary>
        /// Used only by ValidateIndexes, to log the unique-index warning when it is not thrown.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
    }
}

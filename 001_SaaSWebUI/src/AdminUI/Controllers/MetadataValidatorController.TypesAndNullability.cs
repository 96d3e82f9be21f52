/*
 * Repairs mismatches between business-object field metadata and the actual database columns, one
 * table at a time, for a batch of validator records. Both methods expect the records for one
 * TableRef to sit next to each other. Each outer pass loads writable metadata and the live schema
 * for a table, an inner loop consumes every record of that table, and a trailing i-- hands the
 * next table's first record back to the for loop. FixFieldDataTypeErros either rewrites field
 * metadata and saves it, or alters columns while dropping and recreating the indexes that depend
 * on them. FixFieldNullable copies each column's nullability into the metadata, and a table name
 * that is an existing view gets sp_refreshview instead.
 */
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using SaaS.WebUI.MetadataValidation;
using System.Data.SqlTypes;

namespace SaaS.WebUI.AdminUI.Controllers
{
		public partial class MetadataValidatorController
    {
        /// <summary>
        /// Aligns each reported field's data type with its column, deciding per field whether to
        /// change the metadata (tracked by metadataChanged) or the column (queued in
        /// fieldsToAlter). A field is touched only when CheckSchemaConsistency.IsTypeAcceptable
        /// rejects its metadata type for the column's SQL type. A record whose field or column is
        /// absent is skipped without an error. The returned array is empty when every step
        /// succeeded.
        /// </summary>
        public ErrorElement[] FixFieldDataTypeErros(ValidatorData[] validatorDatas, ISessionContext ctx)
        {
            // Exact field names treated as record-id fields; together with the suffixes below they
            // select the id branch of the text checks.
            string[] csharpTypes = new string[]
            {
                "RecId"
            };
            string[] suffixTypes = new string[]
            {
                "_RecId",
                "_Valid"
            };
            string[] ipAddressTypes = new string[]
            {
                "IPAddress"
            };
            string[] categorySuffixes = new string[]
            {
                "_Category"
            };
            List<ErrorElement> errors = new List<ErrorElement>();
            List<KeyValuePair<string, string[]>> fixedTables = new List<KeyValuePair<string, string[]>>();
            // One connection serves every metadata fetch, schema query and DDL statement of the
            // call, and it is disposed when the method returns.
            using (DataLayer.Connection connection = new DataLayer.Connection(ctx))
            {
                // These hold the table being processed across iterations of the for loop, so the
                // reload check below can compare TableRef values.
                SchemaTableInfo schemaTableInfo = null;
                TableMetaData tableMetaData = null;
                for (int i = 0; i < validatorDatas.Length; i++)
                {
                    string tableRef = validatorDatas[i].TableRef;
                    // Metadata and schema are reloaded only when the TableRef changes; consecutive
                    // records of the same table reuse what was loaded.
                    if (tableMetaData == null || tableMetaData.TableRef != tableRef)
                    {
                        tableMetaData = DataLayer.Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
                        if (tableMetaData == null)
                        {
                            // With no metadata the whole group is skipped: i moves to the group's
                            // last record, and the for loop's i++ then lands on the next table.
                            // Example: refs A, A, B with A unreadable leaves i at 1 after this
                            // loop, then 2 for B.
                            while (i + 1 < validatorDatas.Length && tableRef == validatorDatas[i + 1].TableRef)
                            {
                                i++;
                            }
                            continue;
                        }
                        // The live columns (type, length, nullability) are read by table name; a
                        // null result skips the group in the same way as missing metadata.
                        schemaTableInfo = SchemaQuery.GetTableSchema(connection, tableMetaData.TableName, null, true);
                        if (schemaTableInfo == null)
                        {
                            while (i + 1 < validatorDatas.Length && tableRef == validatorDatas[i + 1].TableRef)
                            {
                                i++;
                            }
                            continue;
                        }
                    }
                    StringBuilder stringBuilder = new StringBuilder();
                    List<FieldMetaData> fieldsToAlter = new List<FieldMetaData>();
                    List<string> changedFields = new List<string>();
                    // Set when any field's metadata was edited in memory; only then is the table
                    // saved through SaveBusinessObject below.
                    bool metadataChanged = false;
                    // Consumes every adjacent record of this table; on exit i points one past the
                    // group, which the i-- at the end of the for body compensates for.
                    while (i < validatorDatas.Length && !(tableRef != validatorDatas[i].TableRef))
                    {
                        ValidatorData validatorData = validatorDatas[i];
                        // A record is acted on only when its JsonIdValue maps to a field, that
                        // field's FieldName has a column, and the metadata type is not acceptable
                        // for the column type.
                        if (tableMetaData.Fields.TryGetValue(validatorData.JsonIdValue, out var field) && schemaTableInfo.columns.TryGetValue(field.FieldName, out var schemaColumn) && !CheckSchemaConsistency.IsTypeAcceptable(field.DataType, schemaColumn.sqlType))
                        {
                            // For text-typed metadata, the name decides first, then ANSI versus
                            // Unicode on each side, then the length.
                            if (CheckSchemaConsistency.IsTextType(field.DataType))
                            {
						                // Fields named RecId or ending in _RecId or _Valid, such
						                // as Owner_RecId, are forced to ANSIString with the length
						                // of a freshly generated id from ODB.NewGuid. The suffix
						                // match is case-sensitive, so Owner_RECID does not
						                // qualify.
						                if (((IEnumerable<string>)csharpTypes).Contains(field.FieldName) || ((IEnumerable<string>)suffixTypes).Any((string suffix) => field.FieldName.EndsWith(suffix)))
						                {
						                	// If the metadata is not yet in that shape, only the
						                	// metadata is changed. Otherwise the metadata is
						                	// already right, and the column is altered when it is
						                	// not a char of that length.
						                	if (field.DataType != DBDataType.ANSIString || field.Length != ODB.NewGuid(ctx.ApplicationID()).Length)
						                		{
						                			field.DataType = DBDataType.ANSIString;
						                			field.Length = ODB.NewGuid(ctx.ApplicationID()).Length;
						                			changedFields.Add(field.FieldName);
						                			metadataChanged = true;
						                		}
						                	else
						                	{
						                		if (schemaColumn.length != ODB.NewGuid(ctx.ApplicationID()).Length || schemaColumn.sqlType != "char")
						                		{
						                			fieldsToAlter.Add(field);
						                			changedFields.Add(field.FieldName);
						                		}
						                	}
						   								}
                                else if (CheckSchemaConsistency.IsUnicodeTextSqlType(schemaColumn.sqlType) && CheckSchemaConsistency.IsAnsiTextType(field.DataType))
                                {
                                    // The column is Unicode but the metadata is ANSI, so the
                                    // metadata switches to the matching Unicode type. If
                                    // GetUnicodeCompatibleType finds none, the field is left
                                    // unchanged and not reported.
                                    if (CheckSchemaConsistency.GetUnicodeCompatibleType(field.DataType, out var unicodeType))
                                    {
                                        field.DataType = unicodeType;
                                        changedFields.Add(field.FieldName);
                                        metadataChanged = true;
                                    }
                                }
                                else if (CheckSchemaConsistency.IsAnsiTextSqlType(schemaColumn.sqlType) && CheckSchemaConsistency.IsUnicodeTextType(field.DataType))
                                {
                                    // The column is ANSI but the metadata is Unicode, so the
                                    // column is altered to the metadata's type rather than
                                    // changing the metadata.
                                    fieldsToAlter.Add(field);
                                    changedFields.Add(field.FieldName);
                                }
                                else if ((CheckSchemaConsistency.IsAnsiTextType(field.DataType) && CheckSchemaConsistency.IsAnsiTextSqlType(schemaColumn.sqlType)) || (CheckSchemaConsistency.IsUnicodeTextType(field.DataType) && CheckSchemaConsistency.IsUnicodeTextSqlType(schemaColumn.sqlType)))
                                {
                                    // Both sides are in the same text family, so only the length
                                    // differs. A missing, negative, int.MaxValue or 1073741823
                                    // column length, or metadata longer than the column, alters
                                    // the column; for example, metadata length 200 against a
                                    // column of 100 alters it.
                                    if (!schemaColumn.length.HasValue || schemaColumn.length < 0 || schemaColumn.length == int.MaxValue || schemaColumn.length == 1073741823 || field.Length > schemaColumn.length)
                                    {
                                        fieldsToAlter.Add(field);
                                        changedFields.Add(field.FieldName);
                                    }
                                    else if (schemaColumn.length > field.Length)
                                    {
                                        // The column is longer than the metadata (for example a
                                        // column of 400 against metadata of 200). The metadata
                                        // takes the type SqlTypeToDBDataType derives from the
                                        // column's SQL type and length; only DataType is assigned
                                        // here.
                                        field.DataType = DBDataTypeMetaData.SqlTypeToDBDataType(schemaColumn.sqlType, schemaColumn.length);
                                        changedFields.Add(field.FieldName);
                                        metadataChanged = true;
                                    }
                                }
                                else if (!CheckSchemaConsistency.IsTextSqlType(schemaColumn.sqlType) && !CheckSchemaConsistency.IsBinarySqlType(schemaColumn.sqlType))
                                {
                                    // The column is neither text nor binary while the metadata is
                                    // text, so the metadata adopts the column's type. A binary
                                    // column falls through and leaves the field unchanged.
                                    field.DataType = DBDataTypeMetaData.SqlTypeToDBDataType(schemaColumn.sqlType, schemaColumn.length);
                                    changedFields.Add(field.FieldName);
                                    metadataChanged = true;
                                }
                            }
                            else if (CheckSchemaConsistency.IsTextSqlType(schemaColumn.sqlType))
                            {
                                // Non-text metadata on a text column: the column is altered to the
                                // metadata's type.
                                fieldsToAlter.Add(field);
                                changedFields.Add(field.FieldName);
                            }
                            else if (CheckSchemaConsistency.IsNumberType(field.DataType) && CheckSchemaConsistency.IsNumberSqlType(schemaColumn.sqlType))
                            {
                                // Both sides are numeric but not acceptable to each other, so the
                                // column follows the metadata.
                                fieldsToAlter.Add(field);
                                changedFields.Add(field.FieldName);
                            }
                        }
                        i++;
                    }
                    // Work is applied only when some field changed. A table name that is an
                    // existing view takes the sp_refreshview branch below instead of the save and
                    // ALTER steps.
                    if (changedFields.Count > 0 && !SchemaQuery.ViewExists(connection, tableMetaData.TableName))
                    {
                        if (metadataChanged)
                        {
                            try
                            {
                            		string message =  string.Format("Autofix:Updating tableRef '{0}'", tableMetaData.TableRef);
                            		_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                                // For a View object, the root table's metadata supplies the second
                                // LastModified passed to SaveBusinessObject; otherwise both
                                // timestamps come from the same table.
                                TableMetaData rootTableMetaData = tableMetaData;
                                if (tableMetaData.ObjectType == ObjectType.View)
                                {
                                    rootTableMetaData = DataLayer.Meta.Readonly.Get<TableMetaData>(tableMetaData.GetRootTableRef(), ctx, connection);
                                }
                                DDLResult dDLResult = BusinessObjectCtrl.SaveBusinessObject(ctx, tableMetaData, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), tableMetaData.LastModified, rootTableMetaData.LastModified, isTableExtend: false);
                                if (!dDLResult.Ok)
                                {
                                    // A failed save is recorded as one table-level error that
                                    // joins all DDL messages without separators; the column
                                    // alterations below still run.
                                    errors.Add(new ErrorElement(tableMetaData.TableRef, "", string.Concat(dDLResult.Errors.ToArray())));
                                }
                            }
                            catch (Exception ex)
                            {
                                errors.Add(new ErrorElement(tableMetaData.TableRef, "", ex.Message));
                                _logAccess.LogInfo(SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx), ex, string.Format("Error fixing Metadata validations '{0}':", tableMetaData.TableRef));
                            }
                        }
                        // Columns are altered inside a drop-and-recreate of dependent indexes. The
                        // full-text index, if any, is dropped first and rebuilt last, since SQL
                        // Server rejects ALTER COLUMN on a column an index depends on.
                        if (fieldsToAlter.Count > 0)
                        {
                            bool fullTextSearchIndexExists = SchemaQuery.FullTextIndexExists(connection, tableMetaData.TableName);
                            if (fullTextSearchIndexExists)
                            {
                            			string  message =  string.Format("Autofix:Dropping FTS Index on table '{0}'", tableMetaData.TableName);
                            			_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                                DDL.DropFullTextSearchIndex(connection, tableMetaData.TableName);
                            }
                            List<SchemaIndexInfo> droppedIndexes = new List<SchemaIndexInfo>();
                            // Only editable indexes that contain at least one column being altered
                            // are dropped. Each one is kept in droppedIndexes so it can be rebuilt
                            // from the same SchemaIndexInfo afterwards.
                            foreach (KeyValuePair<string, SchemaIndexInfo> editableIndex in SchemaQuery.GetEditableIndexes(tableMetaData, ctx, connection))
                            {
                                if (fieldsToAlter.Any((FieldMetaData field) => editableIndex.Value.FindColumn(field.FieldName) != null))
                                {
                                    droppedIndexes.Add(editableIndex.Value);
                                    string  message =  string.Format("Autofix:Dropping index '{0}' on table '{1}'", editableIndex.Value.Name, tableMetaData.TableName);
                                    _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                                    DDL.DropIndex(connection, tableMetaData.TableName, editableIndex.Value.Name);
                                }
                            }
                            foreach (FieldMetaData item in fieldsToAlter)
                            {
                                try
                                {
                                    // The column definition is built from the field's current
                                    // metadata. A failure affects only this field and is recorded
                                    // under its name, while the remaining columns are still
                                    // attempted.
                                    DBColumn dBColumn = DBDataTypeMetaData.DBColumnForType(item.DataType);
                                    dBColumn.FromFieldMetaData(item);
                                    string  message =  string.Format("Autofix:Altering column '{0}' on table '{1}'", item.FieldName, tableMetaData.TableName);
                                    _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                                    DDL.AlterColumn(connection, tableMetaData.TableName, dBColumn);
                                }
                                catch (Exception ex)
                                {
                                    errors.Add(new ErrorElement(tableMetaData.TableRef, item.FieldName, ex.Message));
                                }
                            }
                            // Indexes are recreated even when some alterations failed; a
                            // recreation failure is only logged and is not returned as an error.
                            foreach (SchemaIndexInfo index in droppedIndexes)
                            {
                                try
                                {
                                	 	string message =  string.Format("Autofix:Creating index '{0}' on table '{1}'", index.Name, tableMetaData.TableName);
                                    _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                                    CreateIndex(connection, tableMetaData.TableName, index);
                                }
                                catch (Exception ex)
                                {
                                    _logAccess.LogError(SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx), ex, string.Format("Error recreating index '{0}' for '{1}':", index.Name, tableMetaData.TableRef));
                                }
                            }
                            // The full-text index is rebuilt from the table metadata, not from a
                            // saved definition.
                            if (fullTextSearchIndexExists)
                            {
                                try
                                {
                                	 	string message =  string.Format("Autofix:Creating FTS index on table '{0}'", tableMetaData.TableName);
                                    _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                                    DDL.RecreateFullTextSearchIndex(connection, ctx, tableMetaData);
                                }
                                catch (Exception ex)
                                {
                                    _logAccess.LogError(SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx), ex, string.Format("Error recreating fulltext index for '{0}':", tableMetaData.TableRef));
                                }
                            }
                        }
                        fixedTables.Add(new KeyValuePair<string, string[]>(tableMetaData.TableRef, changedFields.ToArray()));
                    }
                    else if (changedFields.Count > 0)
                    {
                        // On the view path, sp_refreshview is called with the dbo-qualified name
                        // so that the view's column metadata matches its underlying tables. The
                        // in-memory metadata edits and the queued ALTERs are not applied on this
                        // path.
                        DbCommand dbCommand = connection.CreateCommand();
                        DbParameter dbParameter = dbCommand.CreateParameter();
                        dbParameter.ParameterName = "@viewname";
                        dbParameter.DbType = DbType.String;
                        dbParameter.Value = "dbo." + tableMetaData.TableName;
                        dbCommand.CommandType = CommandType.StoredProcedure;
                        dbCommand.CommandText = "sp_refreshview";
                        dbCommand.Parameters.Add(dbParameter);
                        try
                        {
                        	  string message =  string.Format("Autofix:Executing sp_refreshView on table '{0}' for tableRef '{1}'",tableMetaData.TableName,tableMetaData.TableRef);
                            _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                            dbCommand.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            errors.Add(new ErrorElement(tableMetaData.TableRef, "", ex.Message));
                            _logAccess.LogError(SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx), ex, string.Format("Error refreshing view for '{0}':", tableMetaData.TableRef));
                        }
                        finally
                        {
                            dbCommand.Dispose();
                        }
                    }
                    // Undoes the inner loop's final increment, so the for loop's i++ lands on the
                    // first record of the next table instead of skipping it.
                    i--;
                }
            }
            return errors.ToArray();
        }

        /// <summary>
        /// Copies each reported column's nullability from the database into the field metadata,
        /// then saves the table once for each changed field. For a View object, a field that also
        /// exists on the root table is taken from the root's metadata.
        /// </summary>
        public ErrorElement[] FixFieldNullable(ValidatorData[] validatorDatas, ISessionContext ctx)
        {
            List<ErrorElement> errors = new List<ErrorElement>();
            List<KeyValuePair<string, string[]>> fixedTables = new List<KeyValuePair<string, string[]>>();
            using (DataLayer.Connection connection = new DataLayer.Connection(ctx))
            {
                SchemaTableInfo schemaTableInfo = null;
                TableMetaData tableMetaData = null;
                // Cached root metadata for the current view; it is cleared whenever a new table
                // group starts, so a root from an earlier group is never reused.
                TableMetaData rootTableMetaData = null;
                for (int i = 0; i < validatorDatas.Length; i++)
                {
                    string tableRef = validatorDatas[i].TableRef;
                    if (tableMetaData == null || tableMetaData.TableRef != tableRef)
                    {
                        rootTableMetaData = null;
                        tableMetaData = DataLayer.Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
                        if (tableMetaData == null)
                        {
                            while (i + 1 < validatorDatas.Length && tableRef == validatorDatas[i + 1].TableRef)
                            {
                                i++;
                            }
                            continue;
                        }
                        schemaTableInfo = SchemaQuery.GetTableSchema(connection, tableMetaData.TableName, null, true);
                        if (schemaTableInfo == null)
                        {
                            while (i + 1 < validatorDatas.Length && tableRef == validatorDatas[i + 1].TableRef)
                            {
                                i++;
                            }
                            continue;
                        }
                    }
                    StringBuilder stringBuilder = new StringBuilder();
                    List<KeyValuePair<string, bool>> changedFields = new List<KeyValuePair<string, bool>>();
                    while (i < validatorDatas.Length && !(tableRef != validatorDatas[i].TableRef))
                    {
                        ValidatorData validatorData = validatorDatas[i];
                        // A view resolves the field against its root table when the root has the
                        // same JsonIdValue. After the first switch, tableMetaData refers to the
                        // root for all later records of the group.
                        if (tableMetaData.ObjectType == ObjectType.View)
                        {
                            string rootTableRef = tableMetaData.GetRootTableRef();
                            if (rootTableMetaData == null)
                            {
                                rootTableMetaData = DataLayer.Meta.Writable.Get<TableMetaData>(rootTableRef, ctx, connection);
                            }
                            if (rootTableMetaData != null && rootTableMetaData.Fields.TryGetValue(validatorData.JsonIdValue, out _))
                            {
                                tableMetaData = rootTableMetaData;
                            }
                        }
                        // Schema columns are still the ones read for the original table name; only
                        // the metadata side may now be the root's.
                        if (tableMetaData.Fields.TryGetValue(validatorData.JsonIdValue, out var field) && schemaTableInfo.columns.TryGetValue(field.FieldName, out var schemaColumn) && field.Nullable != schemaColumn.nullable)
                        {
                            // The metadata is changed in memory, and the name and new value are
                            // queued so they can be reapplied to a freshly loaded object before
                            // each save.
                            field.Nullable = schemaColumn.nullable;
                            changedFields.Add(new KeyValuePair<string, bool>(field.FieldName, schemaColumn.nullable));
                        }
                        i++;
                    }
                    // ViewExists is checked against tableMetaData.TableName, which is the root's
                    // name if a switch happened above.
                    if (changedFields.Count > 0 && !SchemaQuery.ViewExists(connection, tableMetaData.TableName))
                    {
                        foreach (KeyValuePair<string, bool> item in changedFields)
                        {
                            try
                            {
                                // Each changed field reloads the writable metadata by the group's
                                // TableRef, reapplies only its own nullability, and saves, so N
                                // changed fields cause N saves. First throws when no field has
                                // that FieldName, and the catch records that failure against the
                                // field.
                                tableMetaData = DataLayer.Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
                                FieldMetaData fieldMetaData = tableMetaData.Fields.Values.First((FieldMetaData e) => e.FieldName == item.Key);
                                fieldMetaData.Nullable = item.Value;
                                string  message =  string.Format("Autofix:Updating Field '{0}' on table '{1}'", fieldMetaData.FieldName, tableMetaData.TableRef);
                                _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                                // The second timestamp is the root's LastModified when a root was
                                // loaded for this group, and the table's own LastModified
                                // otherwise.
                                DDLResult dDLResult = BusinessObjectCtrl.SaveBusinessObject(ctx, tableMetaData, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), tableMetaData.LastModified, (rootTableMetaData ?? tableMetaData).LastModified, isTableExtend: false);
                                if (!dDLResult.Ok)
                                {
                                    errors.Add(new ErrorElement(tableMetaData.TableRef, "", string.Concat(dDLResult.Errors.ToArray())));
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                errors.Add(new ErrorElement(tableMetaData.TableRef, item.Key, ex.Message));
                                continue;
                            }
                        }
                        fixedTables.Add(new KeyValuePair<string, string[]>(tableMetaData.TableRef, changedFields.Select((KeyValuePair<string, bool> e) => e.Key).ToArray()));
                    }
                    else if (changedFields.Count > 0)
                    {
                        // Same refresh as in the data-type fix: nothing is saved for a view; only
                        // sp_refreshview is executed on the dbo-qualified name.
                        DbCommand dbCommand = connection.CreateCommand();
                        DbParameter dbParameter = dbCommand.CreateParameter();
                        dbParameter.ParameterName = "@viewname";
                        dbParameter.DbType = DbType.String;
                        dbParameter.Value = "dbo." + tableMetaData.TableName;
                        dbCommand.CommandType = CommandType.StoredProcedure;
                        dbCommand.CommandText = "sp_refreshview";
                        dbCommand.Parameters.Add(dbParameter);
                        try
                        {
                            string  message =  string.Format("Autofix:Executing sp_refreshview on table '{0}' for tableRef '{1}'", tableMetaData.TableName, tableMetaData.TableRef);
                            _logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx),  message);
                            dbCommand.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            errors.Add(new ErrorElement(tableMetaData.TableRef, "", ex.Message));
                            _logAccess.LogError(SubSystemID.MetaDataModel, LoggingContext.FromSessionContext(ctx), ex, string.Format("Error refreshing view for '{0}':", tableMetaData.TableRef));
                        }
                        finally
                        {
                            dbCommand.Dispose();
                        }
                    }
                    // Same i-- adjustment as in FixFieldDataTypeErros, so the for loop resumes at
                    // the next table's first record.
                    i--;
                }
            }
            return errors.ToArray();
        }
    }
}

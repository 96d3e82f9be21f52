/*
 * Brings database schema and table metadata into agreement, driven by validator findings in which
 * TableRef names the table and JsonIdValue names the field, index or key. Each public fix opens
 * one connection, loads writable metadata and compares it with schema read back from the database.
 * It then either alters the database (widening columns, adding indexes, keys and full-text
 * indexes) or changes the metadata and saves it. Failures are collected as ErrorElement entries
 * rather than thrown, so one bad table does not stop the rest. Several fixes treat consecutive
 * findings for one table as a group.
 */
using System;
using SaaS.WebUI.Helpers;
using SaaS.WebUI.MetadataValidation;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition;
using System.Text;
using ServiceManager.Logging;
using System.Linq;
using static DataLayer.QuerySyntax;
using DataLayer.DbMaintenance;
using System.Data;
using System.Data.Common;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public partial class MetadataValidatorController
	{
		/// <summary>
		/// Processes findings in runs of consecutive entries with the same TableRef. For each field
		/// it compares the metadata length with the column's schema length and decides either to
		/// widen the database column from the metadata, or to copy the database length or type into
		/// the metadata. Widening is collected in expandedTextFields and metadata changes set
		/// updated. Both cases add the field to validatedFields, which gates every later step.
		/// </summary>
		public ErrorElement[] FixFieldLength(ValidatorData[] validatorDatas, ISessionContext ctx)
		{
			var systemSubFields = new[] { "RecId" };
			var historyFields = new[] { "_RecId", "_Valid" };
			var transactionFields = new[] { "IPAddress" };
			var categoryFields = new[] { "_Category" };

			List<ErrorElement> errElements = new List<ErrorElement>();
			List<KeyValuePair<string, string[]>> updatedFields = new List<KeyValuePair<string, string[]>>();
			using (Connection connection = new Connection(ctx))
			{
				// The table and its schema are cached across iterations and reloaded only when
				// TableRef changes, so a non-consecutive repeat of the same table reuses the
				// earlier load.
				SchemaTableInfo tableSchema = null;
				TableMetaData table = null;
				for (int i = 0; i < validatorDatas.Length; i++)
				{
					string tableRef = validatorDatas[i].TableRef;
					if (table == null || table.TableRef != tableRef)
					{
						table = Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
						tableSchema = table == null ? null : SchemaQuery.GetTableSchema(connection, table.TableName);
						// When the metadata or the schema is missing, the whole run is skipped. i
						// is left on the run's last entry so that the for loop's increment lands
						// on the next table.
						if (tableSchema == null)
						{
							// Skip the remaining entries of this table
							while (i + 1 < validatorDatas.Length && tableRef == validatorDatas[i + 1].TableRef)
							{
								i++;
							}
							continue;
						}
					}
					StringBuilder sqlBuilder = new StringBuilder();
					List<FieldMetaData> expandedTextFields = new List<FieldMetaData>();
					List<string> validatedFields = new List<string>();
					bool updated = false;
					// Consumes the run and advances i past its last entry. Fields missing from the
					// metadata, or columns missing from the schema, are passed over without an
					// error.
					while (i < validatorDatas.Length && tableRef == validatorDatas[i].TableRef)
					{
						ValidatorData vd = validatorDatas[i];
						FieldMetaData field;
						if (table.Fields.TryGetValue(vd.JsonIdValue, out field))
						{
							SchemaColumnInfo columnSchema;
							if (tableSchema.columns.TryGetValue(field.FieldName, out columnSchema))
							{
								if (CheckSchemaConsistency.IsTextType(field.DataType))
								{
									// Fix for Bug 22153: Update password field to include hash
									if (field.DataType == DBDataType.Password && field.ComputeHash && field.Length < PasswordField.GetDataLength())
									{
										// A password field that stores a hash is raised to the
										// stored-hash length. It counts as validated here only
										// when that new length already equals the column length;
										// otherwise the checks below may widen the column.
										field.Length = PasswordField.GetDataLength();
										if (columnSchema.length.HasValue && field.Length == columnSchema.length.Value)
											validatedFields.Add(field.FieldName);
										updated = true;
									}
									// Is a text type
									if (field.Length >= 0)
									{
										// The column needs attention when its length is null,
										// negative, equal to one of the two fixed values tested,
										// or shorter than the metadata length. A text SQL column
										// is then altered to the metadata definition (e.g.
										// metadata 100, column 50 gives a column of 100). A
										// non-text column instead has its SQL type copied into the
										// metadata DataType.
										if (columnSchema.length == null || columnSchema.length < 0 || columnSchema.length == int.MaxValue || columnSchema.length == 1073741823 || field.Length > columnSchema.length)
										{
											if (CheckSchemaConsistency.IsTextSqlType(columnSchema.sqlType))
											{
												expandedTextFields.Add(field);
												// Validated
												validatedFields.Add(field.FieldName);
											}
											else
											{
												field.DataType = DBDataTypeMetaData.SqlTypeToDBDataType(columnSchema.sqlType, columnSchema.length);
												validatedFields.Add(field.FieldName);
												updated = true;
											}
										}
										else if (columnSchema.length != null && field.Length < columnSchema.length)
										{
											// Metadata shorter than the column is raised to the
											// column length, leaving the database unchanged; e.g.
											// metadata 50 and column 200 give metadata 200.
											field.Length = columnSchema.length.Value;
											validatedFields.Add(field.FieldName);
											updated = true;
										}
									}
									else if (columnSchema.length != null && columnSchema.length >= 0)
									{
										// A negative metadata length takes the column's
										// non-negative length.
										field.Length = columnSchema.length.Value;
										validatedFields.Add(field.FieldName);
										updated = true;
									}
								}
								else if (CheckSchemaConsistency.IsBinaryType(field.DataType))
								{
									// Is a binary type
									if (field.Length >= 0)
									{
										// Binary fields follow the same rules, except that a
										// column with a null or negative length, or one shorter
										// than the metadata, is always altered, with no SQL type
										// check.
										if (columnSchema.length == null || columnSchema.length < 0 || field.Length > columnSchema.length)
										{
											expandedTextFields.Add(field);
											validatedFields.Add(field.FieldName);
										}
										else if (columnSchema.length != null && field.Length < columnSchema.length)
										{
											field.Length = columnSchema.length.Value;
											validatedFields.Add(field.FieldName);
											updated = true;
										}
									}
									else if (columnSchema.length != null && columnSchema.length >= 0)
									{
										field.Length = columnSchema.length.Value;
										validatedFields.Add(field.FieldName);
										updated = true;
									}
								}
								else if (CheckSchemaConsistency.IsTextSqlType(columnSchema.sqlType))
								{
									// A field of any other type stored in a text SQL column is
									// aligned by altering the column to the field's own metadata
									// type.
									expandedTextFields.Add(field);
									validatedFields.Add(field.FieldName);
								}
							}
						}
						i++;
					}
					// Nothing is done for a run with no validated fields. For tables, the database
					// is altered first and the metadata is saved afterwards; for views, only the
					// view is refreshed.
					if (validatedFields.Count > 0 && !SchemaQuery.ViewExists(connection, table.TableName))
					{
						if (expandedTextFields.Count > 0)
						{
							// The full-text index, and any editable index covering an altered
							// column, are dropped before the columns are altered so they cannot
							// block the change, and are rebuilt afterwards.
							bool hadFTS = SchemaQuery.FullTextIndexExists(connection, table.TableName);
							if (hadFTS)
							{
								var msg = $"Autofix:Dropping FTS index on table '{table.TableName}'";
								_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
								DDL.DropFullTextSearchIndex(connection, table.TableName);
							}
							List<SchemaIndexInfo> droppedEditableIndexes = new List<SchemaIndexInfo>();
							// Indexes are matched to the expanded fields by column name. Each
							// dropped index is kept so that the private CreateIndex can rebuild it
							// with its original columns, order, uniqueness and filter.
							foreach (var pair in SchemaQuery.GetEditableIndexes(table, ctx, connection))
							{
								if (expandedTextFields.Any(field => pair.Value.FindColumn(field.FieldName) != null))
								{
									droppedEditableIndexes.Add(pair.Value);
									var msg = $"Autofix:Dropping index '{pair.Value.Name}' on table '{table.TableName}'";
									_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
									DDL.DropIndex(connection, table.TableName, pair.Value.Name);
								}
							}
							foreach (FieldMetaData field in expandedTextFields)
							{
								try
								{
									DBColumn column = DBDataTypeMetaData.DBColumnForType(field.DataType);
									column.FromFieldMetaData(field);
									var msg = $"Autofix:Altering column '{field.FieldName}' on table '{table.TableName}'";
									_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
									DDL.AlterColumn(connection, table.TableName, column);
								}
								catch (Exception ex)
								{
									// A failed column alteration is reported under that field, and
									// the loop continues with the next field.
									errElements.Add(new ErrorElement(table.TableRef, field.FieldName, ex.Message));
								}
							}
							foreach (SchemaIndexInfo szInfo in droppedEditableIndexes)
							{
								try
								{
									var msg = $"Autofix:Creating index '{szInfo.Name}' on table '{table.TableName}'";
									_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
									CreateIndex(connection, table.TableName, szInfo);
								}
								catch (Exception ex)
								{
									// Failures while recreating an index or the full-text index
									// are only logged, not returned in the result.
									_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error recreating index '{szInfo.Name}' for '{table.TableRef}':");
								}
							}
							if (hadFTS)
							{
								try
								{
									var msg = $"Autofix:Creating FTS index on table '{table.TableName}'";
									_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
									DDL.RecreateFullTextSearchIndex(connection, ctx, table);
								}
								catch (Exception ex)
								{
									_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error recreating fulltext index for '{table.TableRef}':");
								}
							}
						}
						if (updated)
						{
							try
							{
								var msg = $"Autofix:Updating tableRef '{table.TableRef}'";
								_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);

								// Business rule tables pass their root table's LastModified as the
								// value to validate against; other tables pass their own.
								TableMetaData tableToValidate = table;
								if (table.ObjectType == ObjectType.BusinessRule)
								{
									tableToValidate = Meta.Readonly.Get<TableMetaData>(table.GetRootTableRef(), ctx, connection);
								}

								// Saves the metadata with its changed lengths or types and with
								// empty change collections. A failed result has its error strings
								// concatenated into one message for the table.
								DDLResult res = BusinessObjectCtrl.SaveBusinessObject(ctx, table, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, tableToValidate.LastModified, false);
								if (!res.Ok)
								{
									errElements.Add(new ErrorElement(table.TableRef, "", string.Concat(res.Errors.ToArray())));
								}
							}
							catch (Exception ex)
							{
								errElements.Add(new ErrorElement(table.TableRef, "", ex.Message));
								_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error fixing Metadata validations '{table.TableRef}':");
							}
						}
						// Every processed run adds its table and validated field names to
						// updatedFields.
						updatedFields.Add(new KeyValuePair<string, string[]>(table.TableRef, validatedFields.ToArray()));
					}
					// Refresh the view to update the schema
					else if (validatedFields.Count > 0)
					{
						// Calls the SQL Server procedure sp_refreshview on the dbo-qualified name
						// so the view picks up column changes. A failure becomes a table error,
						// and the command is disposed either way. Metadata changes made above are
						// not saved for views.
						DbCommand cmd = connection.CreateCommand();
						DbParameter viewNameParam = cmd.CreateParameter();
						viewNameParam.ParameterName = "@viewname";
						viewNameParam.DbType = DbType.String;
						viewNameParam.Value = "dbo." + table.TableName;
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.CommandText = "sp_refreshview";
						cmd.Parameters.Add(viewNameParam);
						try
						{
							var msg = $"Autofix:Executing sp_refreshview on table '{table.TableName}'";
							_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
							cmd.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							errElements.Add(new ErrorElement(table.TableRef, "", ex.Message));
							_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error refreshing view for '{table.TableRef}':");
						}
						finally
						{
							cmd.Dispose();
						}
					}
					// Steps i back onto the run's last entry, because the inner loop already moved
					// past it and the for loop increments again. Without this, the first entry of
					// the next table would be skipped.
					i--;
				}
			}
			return errElements.ToArray();
		}

		/// <summary>
		/// Adds to the metadata an index that exists in the database but not in the metadata, by
		/// saving the table with the AddToMetadata index sync method. The table is reloaded for
		/// every finding, so several missing indexes on one table cause several saves. A finding is
		/// skipped when its table cannot be loaded, the metadata already has an index named
		/// JsonIdValue (ignoring case), or the database has no index under that name.
		/// </summary>
		public ErrorElement[] AddIndexToMetadata(ValidatorData[] validatorDatas, ISessionContext ctx)
		{
			List<ErrorElement> errElements = new List<ErrorElement>();
			using (Connection connection = new Connection(ctx))
			{
				Dictionary<string, SchemaIndexInfo> schemaIndexInfos = null;
				TableMetaData table = null;
				List<TableMetaData> updatedTables = new List<TableMetaData>();
				for (int i = 0; i < validatorDatas.Length; i++)
				{
					string tableRef = validatorDatas[i].TableRef;
					table = Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
					// Brokan TableObject Reference. No source found.
					if (table == null)
					{
						continue;
					}
					if(table.Indexes != null && table.Indexes.Keys.Any(idxName => string.Compare(idxName, validatorDatas[i].JsonIdValue, ignoreCase: true) == 0))
					{
						continue;
					}
					schemaIndexInfos = SchemaQuery.GetTableIndexes(connection, table.TableName, true);
					if (schemaIndexInfos == null)
					{
						continue;
					}
					if (!schemaIndexInfos.ContainsKey(validatorDatas[i].JsonIdValue))
					{
						continue;
					}
					try
					{
						var msg = $"Autofix:Updating tableRef '{table.TableRef}'";
						_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);

						TableMetaData tableToValidate = table;
						if (table.ObjectType == ObjectType.BusinessRule)
						{
							tableToValidate = Meta.Readonly.Get<TableMetaData>(table.GetRootTableRef(), ctx, connection);
						}

						DDLResult res = BusinessObjectCtrl.SaveBusinessObject(ctx, table, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), table.LastModified, tableToValidate.LastModified, false, DBMaintain.SyncIndexMethod.AddToMetadata.ToString());
						if (!res.Ok)
						{
							errElements.Add(new ErrorElement(table.TableRef, "", string.Concat(res.Errors.ToArray())));
						}
					}
					catch (Exception ex)
					{
						errElements.Add(new ErrorElement(table.TableRef, "", ex.Message));
						_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error fixing indexes for '{table.TableRef}':");
					}
				}
			}
			return errElements.ToArray();
		}

		/// <summary>
		/// Creates in the database the index that the metadata defines under JsonIdValue. The table
		/// is reloaded for every finding. Findings whose table or metadata index is missing, or
		/// whose table is a view, are skipped. A failure is reported under the index name, and the
		/// loop goes on.
		/// </summary>
		public ErrorElement[] CreateIndex(ValidatorData[] validatorDatas, ISessionContext ctx)
		{
			List<ErrorElement> errElements = new List<ErrorElement>();
			using (Connection connection = new Connection(ctx))
			{
				TableMetaData table = null;
				IndexMetaData indexMetaData = null;
				for (int i = 0; i < validatorDatas.Length; i++)
				{
					string tableRef = validatorDatas[i].TableRef;
					// Must refresh table
					TableMetaData tbData = Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
					table = tbData;
					if (tbData == null || table.Indexes == null || !table.Indexes.TryGetValue(validatorDatas[i].JsonIdValue, out indexMetaData) || SchemaQuery.ViewExists(connection, table.TableName))
					{
						continue;
					}
					try
					{
						var msg = $"Autofix:Creating index '{indexMetaData.IndexName}' on table '{table.TableName}'";
						_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
						DBMaintainOperations.CreateIndex(table.TableName, indexMetaData, connection, true);
					}
					catch (Exception ex)
					{
						errElements.Add(new ErrorElement(table.TableRef, indexMetaData.IndexName, ex.Message));
						_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error fixing indexes for '{table.TableRef}':");
					}
				}
			}
			return errElements.ToArray();
		}

		/// <summary>
		/// Adds a non-clustered primary key constraint named PK_&lt;table&gt; on the metadata's
		/// primary key field, then records the resulting index in the metadata. The checks run only
		/// when TableRef differs from the last table loaded, so only the first finding of each
		/// consecutive run per table is examined. updatedTables stops a later run of the same table
		/// from trying again.
		/// </summary>
		public ErrorElement[] CreatePrimaryKey(ValidatorData[] validatorDatas, ISessionContext ctx)
		{
			List<ErrorElement> errElements = new List<ErrorElement>();
			List<string> updatedTables = new List<string>();
			using (Connection connection = new Connection(ctx))
			{
				TableMetaData table = null;
				for (int i = 0; i < validatorDatas.Length; i++)
				{
					string tableRef = validatorDatas[i].TableRef;
					if (table == null || table.TableRef != tableRef)
					{
						TableMetaData tbData = Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
						table = tbData;
						// Skips when the finding does not name the metadata primary key field
						// (ignoring case), the field is missing, or the table is a view. It also
						// skips when a constraint named PK_<table> already exists.
						if (tbData == null || string.Compare(table.PrimaryKeyFieldRef, validatorDatas[i].JsonIdValue, true) != 0 || !table.Fields.TryGetValue(validatorDatas[i].JsonIdValue, out FieldMetaData field) || SchemaQuery.ViewExists(connection, table.TableName))
						{
							continue;
						}
						string pkName = $"PK_{table.TableName}";
						//Get constraints
						if (SchemaQuery.ConstraintExists(connection, table.TableName, pkName))
						{
							continue;
						}
						Dictionary<string, SchemaIndexInfo> indexes = SchemaQuery.GetTableIndexes(connection, table.TableName, true);
						string uniqueConstraintName = $"PK_{table.TableName}";
						// A unique, non-primary index that already uses the PK_<table> name on
						// just the key column is dropped first, which frees the name for the
						// constraint.
						if (indexes.ContainsKey(uniqueConstraintName))
						{
							SchemaIndexInfo schemaIndexInfo = indexes[uniqueConstraintName];
							if (!schemaIndexInfo.IsPrimaryKey && schemaIndexInfo.IsUnique && schemaIndexInfo.Columns.Count == 1 && schemaIndexInfo.Columns[0].Name == validatorDatas[i].JsonIdValue)
							{
								DDL.DropIndex(connection, table.TableName, uniqueConstraintName);
							}
						}

						if (updatedTables.Contains(table.TableRef))
						{
							continue;
						}



						try
						{
							ColumnConstraint columnConstraint = new ColumnConstraint
							{
								name = pkName,
								clustered = false,
								columns = new List<string>
									{
										field.FieldName
									}
							};
							var msg = $"Autofix:Creating PK '{pkName}' on column '{field.FieldName}' on table '{table.TableName}'";
							_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
							DDL.AddPrimaryKeyConstraint(connection, table.TableName, columnConstraint);
							// Reads the new constraint back as an index. If the metadata has no
							// entry under that name, an entry built from the schema is added and
							// the metadata is written.
							SchemaQuery.GetTableIndexes(connection, table.TableName, true).TryGetValue(pkName, out SchemaIndexInfo indexInfo);
							if (indexInfo != null)
							{
								// Create metaData if it does not exists
								IndexMetaData md = DBMaintainOperations.CreateIndexMetaDataFromSchema(indexInfo);
								if (table.Indexes == null)
									table.Indexes = new Dictionary<string, IndexMetaData>();
								if (!table.Indexes.ContainsKey(pkName))
								{
									table.Indexes.Add(pkName, md);
									Meta.Writable.Update(table, ctx, connection);
								}
							}
						}
						catch (Exception ex)
						{
							errElements.Add(new ErrorElement(table.TableRef, pkName, ex.Message));
							_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error creating primary key for '{table.TableRef}':");
						}
						// The table is marked done even when creation failed, so it is not retried
						// within this call.
						updatedTables.Add(table.TableRef);
					}
				}
			}
			return errElements.ToArray();
		}

		/// <summary>
		/// Adds a non-clustered unique constraint named UN_&lt;table&gt;_&lt;field&gt; for each
		/// finding whose field is marked Unique in the metadata. It skips a finding when that
		/// constraint exists or the table is a view. Every finding is checked, and the table is
		/// reloaded only when TableRef changes. updatedTables holds constraint names here, so a
		/// duplicate finding is attempted only once per call, even after a failure.
		/// </summary>
		public ErrorElement[] CreateUniqueConstraint(ValidatorData[] validatorDatas, ISessionContext ctx)
		{
			List<ErrorElement> errElements = new List<ErrorElement>();
			List<string> updatedTables = new List<string>();
			using (Connection connection = new Connection(ctx))
			{
				TableMetaData table = null;
				for (int i = 0; i < validatorDatas.Length; i++)
				{
					string tableRef = validatorDatas[i].TableRef;
					if (table == null || table.TableRef != tableRef)
					{
						TableMetaData tbData = Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
						table = tbData;
					}
					if (table == null || !table.Fields.TryGetValue(validatorDatas[i].JsonIdValue, out FieldMetaData field) || !field.Unique || SchemaQuery.ViewExists(connection, table.TableName))
					{
						continue;
					}
					string unName = $"UN_{table.TableName}_{field.FieldName}";
					//Get constraints to see if constraint exists
					if (!SchemaQuery.ConstraintExists(connection, table.TableName, unName))
					{
						if (updatedTables.Contains(unName))
						{
							continue;
						}

						try
						{
							ColumnConstraint columnConstraint = new ColumnConstraint
							{
								name = unName,
								clustered = false,
								columns = new List<string>
								{
									field.FieldName
								}
							};
							var msg = $"Autofix:Creating Unique constraint '{unName}' on column '{field.FieldName}' on table '{table.TableName}'";
							_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
							DDL.AddUniqueConstraint(connection, table.TableName, columnConstraint);
						}
						catch (Exception ex)
						{
							errElements.Add(new ErrorElement(table.TableRef, unName, ex.Message));
							_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error creating unique key for '{table.TableRef}':");
						}
						updatedTables.Add(unName);
					}
				}
			}
			return errElements.ToArray();
		}

		/// <summary>
		/// Recreates the full-text search index for tables that lack one, at most once per table
		/// per call. As with the primary key fix, only the first finding of each consecutive run is
		/// examined.
		/// </summary>
		public ErrorElement[] CreateFullTextIndex(ValidatorData[] validatorDatas, ISessionContext ctx)
		{
			List<ErrorElement> errElements = new List<ErrorElement>();
			List<string> updatedTables = new List<string>();
			using (Connection connection = new Connection(ctx))
			{
				TableMetaData table = null;
				for (int i = 0; i < validatorDatas.Length; i++)
				{
					string tableRef = validatorDatas[i].TableRef;
					if (table == null || table.TableRef != tableRef)
					{
						TableMetaData tbData = Meta.Writable.Get<TableMetaData>(tableRef, ctx, connection);
						table = tbData;
						if (tbData == null || SchemaQuery.FullTextIndexExists(connection, table.TableName))
						{
							continue;
						}
						if (updatedTables.Contains(table.TableRef))
						{
							continue;
						}

						try
						{
							var msg = $"Autofix:Creating FTS index on table '{table.TableName}'";
							_logAccess.LogInfo("MetaDataValidator", SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), msg);
							DDL.RecreateFullTextSearchIndex(connection, ctx, table);
						}
						catch (Exception ex)
						{
							errElements.Add(new ErrorElement(table.TableRef, "", ex.Message));
							_logAccess.LogError(SubSystemID.MetaDataValidator, LoggingContext.FromSessionContext(ctx), ex, $"Error creating fulltext index for '{table.TableRef}':");
						}
						updatedTables.Add(table.TableRef);
					}
				}
			}
			return errElements.ToArray();
		}

		// Based on logic for drop/add of index when changing its properties.
		// Duplicated here because the scan only creates, but we must drops original first. 
		private static void CreateIndex(IConnection connection, string tableName, SchemaIndexInfo index)
		{
			// Rebuilds an index from schema information. Included columns are passed separately
			// from key columns, and each column keeps its sort direction through bAscOrder.
			// Uniqueness and the filter expression are carried over.
			List<IndexColumn> ascendingColumns = new List<IndexColumn>();
			List<IndexColumn> includedColumns = new List<IndexColumn>();
			foreach (SchemaIndexColumn column in index.Columns)
			{
				IndexColumn c = new IndexColumn { name = column.Name, bAscOrder = !column.IsDescending };
				if (column.IsIncluded)
				{
					includedColumns.Add(c);
				}
				else
				{
					ascendingColumns.Add(c);
				}
			}
			DDL.CreateIndex(connection, tableName, index.Name, index.IsUnique, ascendingColumns, false, includedColumns, index.FilterExpression);
		}

		/// <summary>
		/// Raises baseField's Length and Scale to at least memberField's values and never lowers
		/// them; e.g. base 10/2 and member 12/1 give base 12/2. The two key arguments are not used.
		/// </summary>
		private static void IncreaseNumberLengthAndScale(FieldMetaData memberField, FieldMetaData baseField, string tableRefKey, string fieldRefKey) 
		{
			if(memberField.Length > baseField.Length)
			{
				baseField.Length = memberField.Length;
			}
			if(memberField.Scale > baseField.Scale)
			{
				baseField.Scale = memberField.Scale;
			}
		}
	}
}

/*
 * Works out and applies the changes that bring a table's full-text search index in line with its
 * metadata. One of the two BuildDelta methods fills the shared flags and column lists, comparing
 * either old against new metadata or the live schema against metadata. The Apply and Rollback
 * methods then act on that state in a delete phase and an add phase, each with its own undo. Every
 * phase returns without acting while the connection holds a transaction. Localizable fields expand
 * into a base column plus one column per enabled language pack.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer.Localization;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;
namespace DataLayer.DbMaintenance
{
	public class FTSDelta
	{
		private bool _createFTSIndex;
		private bool _deleteFTSIndex;
		/// <summary>
		/// Index as it exists in the database, read at the end of a build that found work.
		/// RollbackDeletePhase uses it to restore what was dropped.
		/// </summary>
		private FullTextSearchIndex _currentFullTextSearchIndex;
		/// <summary>
		/// Key index name used when a new index is created.
		/// </summary>
		private string _key;
		private readonly List<string> _deleteFTSFields = new List<string>();
		/// <summary>
		/// Not readonly because a full rebuild replaces the whole list with the new column set.
		/// </summary>
		private List<FullTextSearchIndexColumn> _addFTSFields = new List<FullTextSearchIndexColumn>();
		/// <summary>
		/// True only when the index stays in place and just its columns change.
		/// </summary>
		public bool AlterFTSIndex() => !_createFTSIndex && !_deleteFTSIndex && (_deleteFTSFields.Count > 0 || _addFTSFields.Count > 0);
		public bool AnyJob() => _createFTSIndex || _deleteFTSIndex || _deleteFTSFields.Count > 0 || _addFTSFields.Count > 0;
		public void ApplyDeletePhase(IConnection conn, string tableName)
		{
			if (conn.Transaction != null) return;
			// Dropping the whole index takes precedence over dropping columns; when the index is
			// also recreated, the add phase builds it again.
			if (_deleteFTSIndex)
				DDL.DropFullTextSearchIndex(conn, tableName);
			else if (_deleteFTSFields.Count > 0)
				DDL.AlterFullTextSearchIndex(conn, tableName, null, _deleteFTSFields);
		}
		public void RollbackDeletePhase(IConnection conn, string tableName)
		{
			// Nothing is restored when no existing index was captured.
			if (_currentFullTextSearchIndex == null || conn.Transaction != null) return;
			if (_deleteFTSIndex)
				DDL.CreateFullTextSearchIndex(conn, tableName, _currentFullTextSearchIndex);
			else if (_deleteFTSFields.Count > 0)
			{
				// Restores only the dropped columns the captured index really had, with their
				// captured settings.
				var fieldsToRestore = _currentFullTextSearchIndex.Columns.Where(c => _deleteFTSFields.Contains(c.ColumnName)).Select(c => c).ToList();
				if (fieldsToRestore.Count > 0) DDL.AlterFullTextSearchIndex(conn, tableName, fieldsToRestore, null);
			}
		}
		public void ApplyAddPhase(IConnection conn, string tableName)
		{
			if (conn.Transaction != null) return;
			if (_createFTSIndex)
				DDL.CreateFullTextSearchIndex(conn, tableName, new FullTextSearchIndex(_key, _addFTSFields));
			else if (_addFTSFields.Count > 0)
				DDL.AlterFullTextSearchIndex(conn, tableName, _addFTSFields, null);
		}
		public void RollbackAddPhase(IConnection conn, string tableName)
		{
			if (conn.Transaction != null) return;
			// Undoes the add phase by dropping a newly created index, or by removing the added
			// columns by name.
			if (_createFTSIndex)
				DDL.DropFullTextSearchIndex(conn, tableName);
			else if (_addFTSFields.Count > 0)
			{
				var fieldsToDelete = _addFTSFields.Select(column => column.ColumnName).ToList();
				if (fieldsToDelete.Count > 0) DDL.AlterFullTextSearchIndex(conn, tableName, null, fieldsToDelete);
			}
		}
		/// <summary>
		/// Maps each language pack's English culture name to its pack code, leaving out the
		/// session's default pack. With enabledOnly, only rows whose Disabled value is 0 or null
		/// are kept.
		/// </summary>
		public static Dictionary<string, string> GetLanguagesSupportedForLocalization(ISessionContext context, IConnection connection, bool enabledOnly = false)
		{
			var res = new Dictionary<string, string>();
			var defaultLanguagePack = context.DefaultLanguagePack();
			using (var query = new Query(null)
			{
				Connection = connection,
				Distinct = true
			})
			{
				query.AddTable("frs_def_Languages");
				query.AddFields("LanguagePack");

				query.AddWhere(r =>
					r.tf["LanguagePack"] != (DataValue)defaultLanguagePack);
				if (enabledOnly)
					query.AddWhere(r =>
						r.tf["Disabled"] == (DataValue)0 || r.tf["Disabled"] == null);

				foreach (Record record in query)
				{
					var pack = (string)record.tf["LanguagePack"];
					// The CultureInfo constructor throws for a pack name it does not recognise.
					var culture = new System.Globalization.CultureInfo(pack);
					// Add throws if two packs give the same English name.
					res.Add(culture.EnglishName, pack);
				}
				return res;
			}
		}
		/// <summary>
		/// Compares old and new metadata. If only the old has an index, the index is dropped; if
		/// only the new has one, it is created; if both do, columns are diffed or the index is
		/// rebuilt.
		/// </summary>
		internal void BuildDeltaFromMetaData(TableMetaData oldTableMeta, TableMetaData newTableMeta, IConnection connection,
			ISessionContext context)
		{
			if (newTableMeta.FullTextSearchIndex != null && newTableMeta.PrimaryKeyFieldRef == null)
				throw new DatabaseSchemaOperationException(S._E("Primary key is not defined in {0} metadata. Unable to construct full text index.",
					newTableMeta.TableRef));
			var supportedLanguagePacks = GetLanguagesSupportedForLocalization(context, connection, true);
			// _key is taken from the new metadata here, not from the database.
			if (newTableMeta.FullTextSearchIndex != null) _key = DBMaintainOperations.GetPrimaryKeyConstraintName(newTableMeta);
			if (oldTableMeta.FullTextSearchIndex != null)
			{
				_currentFullTextSearchIndex = new FullTextSearchIndex { KeyIndex = oldTableMeta.PrimaryKeyFieldRef };
				if (newTableMeta.FullTextSearchIndex != null)
				{
					var oldFtsFields = new List<string>();
					var newFtsFields = GetFullTextIndexColumns(newTableMeta, supportedLanguagePacks, connection, context);
					// Old fields missing from the old table's field map are skipped; localizable
					// ones count as their base and per-language column names.
					foreach (var fld in oldTableMeta.FullTextSearchIndex.Fields.Where(f => oldTableMeta.Fields.ContainsKey(f.Key)))
					{
						if (oldTableMeta.Fields[fld.Key].IsLocalizable)
						{
							var oldFullTextSearchCols = GetLocalizedColumns(new FullTextSearchIndexColumn(fld.Key)
							{
								TypeColumn = fld.Value.TypeColumn,
								LanguageTerm = fld.Value.LanguageTerm
							}, supportedLanguagePacks, connection, context);
							oldFtsFields.AddRange(oldFullTextSearchCols.Select(col => col.ColumnName));
						}
						else oldFtsFields.Add(fld.Key);
					}
					// A changed primary key forces a full drop and recreate with every new column.
					if (newTableMeta.PrimaryKeyFieldRef != oldTableMeta.PrimaryKeyFieldRef)
					{
						_deleteFTSIndex = true;
						_createFTSIndex = true;
						_addFTSFields = newFtsFields.Values.ToList();
					}
					else
					{
						// Diff by column name, e.g. old {A, B} and new {B, C} adds C and drops A.
						// Columns kept by name are not compared for settings.
						_addFTSFields.AddRange(newFtsFields.Keys.Where(f => !oldFtsFields.Contains(f)).Select(f => newFtsFields[f]));
						_deleteFTSFields.AddRange(oldFtsFields.Where(f => !newFtsFields.ContainsKey(f)));
					}
				}
				else _deleteFTSIndex = true;
			}
			else if (newTableMeta.FullTextSearchIndex != null)
			{
				_createFTSIndex = true;
				foreach (var fld in newTableMeta.FullTextSearchIndex.Fields.Where(f => newTableMeta.Fields.ContainsKey(f.Key)))
				{
					var baseFTSColumn = new FullTextSearchIndexColumn(fld.Key)
					{
						TypeColumn = fld.Value.TypeColumn,
						LanguageTerm = fld.Value.LanguageTerm
					};
					if (newTableMeta.Fields[fld.Key].IsLocalizable)
						_addFTSFields.AddRange(GetLocalizedColumns(baseFTSColumn, supportedLanguagePacks, connection, context));
					else _addFTSFields.Add(baseFTSColumn);
				}
			}
			// Reads the live index so rollback restores what the database held, not what the old
			// metadata claimed.
			if (AnyJob()) _currentFullTextSearchIndex = SchemaQuery.GetTableFullTextIndex(connection, oldTableMeta.TableName);
		}

		/// <summary>
		/// Keyed by column name; a localizable field adds its base name and each localized name.
		/// Add throws on a repeated column name.
		/// </summary>
		public static Dictionary<string, FullTextSearchIndexColumn> GetFullTextIndexColumns(
			ITableMetaData newTableMeta, Dictionary<string, string> supportedLanguagePacks,
			IConnection connection, ISessionContext sessionContext)
		{
			var res = new Dictionary<string, FullTextSearchIndexColumn>();
			foreach (var fld in newTableMeta.FullTextSearchIndex.Fields.Where(f => newTableMeta.Fields.ContainsKey(f.Key)))
			{
				var ftsCol = new FullTextSearchIndexColumn(fld.Key)
				{ TypeColumn = fld.Value.TypeColumn, LanguageTerm = fld.Value.LanguageTerm };
				if (newTableMeta.Fields[fld.Key].IsLocalizable)
				{
					foreach (var localizedCol in GetLocalizedColumns(ftsCol, supportedLanguagePacks, connection, sessionContext))
						res.Add(localizedCol.ColumnName, localizedCol);
				}
				else res.Add(fld.Key, ftsCol);
			}
			return res;

		}

		/// <summary>
		/// Same expansion, but fields are filtered by applicableFtsFields and IsLocalizable is read
		/// from that map instead of the table's fields.
		/// </summary>
		public static Dictionary<string, FullTextSearchIndexColumn> GetFullTextIndexColumns(
			ITableMetaData newTableMeta, Dictionary<string, string> supportedLanguagePacks,
			Dictionary<string, FieldMetaData> applicableFtsFields,
			IConnection connection, ISessionContext sessionContext)
		{
			var res = new Dictionary<string, FullTextSearchIndexColumn>();
			foreach (var fld in newTableMeta.FullTextSearchIndex.Fields.Where(f => applicableFtsFields.ContainsKey(f.Key)))
			{
				var ftsCol = new FullTextSearchIndexColumn(fld.Key)
				{ TypeColumn = fld.Value.TypeColumn, LanguageTerm = fld.Value.LanguageTerm };
				if (applicableFtsFields[fld.Key].IsLocalizable)
				{
					foreach (var localizedCol in GetLocalizedColumns(ftsCol, supportedLanguagePacks, connection, sessionContext))
						res.Add(localizedCol.ColumnName, localizedCol);
				}
				else res.Add(fld.Key, ftsCol);
			}
			return res;

		}

		/// <summary>
		/// Compares metadata with the live schema; changedFields forces matching existing columns
		/// to be dropped and re-added.
		/// </summary>
		public void BuildDeltaFromSchema(TableMetaData metaData, SchemaTableInfo schemaTable,
			List<FieldMetaData> changedFields, IConnection connection, ISessionContext context)
		{
			if (metaData.FullTextSearchIndex != null && metaData.PrimaryKeyFieldRef == null)
				throw new DatabaseSchemaOperationException(S._E("Primary key is not defined in {0} metadata. Unable to construct full text index.",
					metaData.TableRef));
			var supportedLanguagePacks = GetLanguagesSupportedForLocalization(context, connection, true);
			var isCompositeKey = metaData.CompositeContracts != null && metaData.CompositeContracts.Any();
			// Reuses the existing primary key constraint name unless the key is composite or the
			// table has no such constraint.
			_key = (!isCompositeKey && schemaTable != null && schemaTable.primaryKeyConstraint != null) ? schemaTable.primaryKeyConstraint.name : DBMaintainOperations.GetPrimaryKeyConstraintName(metaData);
			if (schemaTable != null && schemaTable.fullTextIndex != null)
			{
				// The metadata no longer defines an index, so it is only dropped.
				if (metaData.FullTextSearchIndex == null)
				{
					_deleteFTSIndex = true;
					return;
				}

				var newFtsCols = new Dictionary<string, FullTextSearchIndexColumn>();
				foreach (var fld in metaData.FullTextSearchIndex.Fields.Where(f => metaData.Fields.ContainsKey(f.Key)))
				{
					var ftsCol = new FullTextSearchIndexColumn(fld.Key)
					{
						TypeColumn = fld.Value.TypeColumn,
						LanguageTerm = fld.Value.LanguageTerm
					};
					if (metaData.Fields[fld.Key].IsLocalizable)
						foreach (var localizedCols in GetLocalizedColumns(ftsCol, supportedLanguagePacks, connection,
							context)) newFtsCols.Add(localizedCols.ColumnName, localizedCols);
					else newFtsCols.Add(fld.Key, ftsCol);
				}

				// Because _key was copied from the constraint in the non-composite case, the name
				// check can only fail when there is no constraint; in practice a missing
				// constraint or a composite key triggers the rebuild.
				if ((schemaTable.primaryKeyConstraint == null ||
					!string.Equals(_key, schemaTable.primaryKeyConstraint.name, System.StringComparison.OrdinalIgnoreCase)) || isCompositeKey)
				{
					_deleteFTSIndex = true;
					_createFTSIndex = true;
					_addFTSFields = newFtsCols.Values.ToList();
				}
				else
				{
					// ToDictionary throws if the live index lists a column name twice.
					var oldFtsFlds = schemaTable.fullTextIndex.Columns.ToDictionary(col => col.ColumnName, col => col);
					foreach (var fld in oldFtsFlds)
					{
						if (newFtsCols.ContainsKey(fld.Key))
						{
							// Case-insensitive lookup; a localized column name has no metadata
							// entry, so for those only changedFields can force re-adding.
							// SingleOrDefault throws if two entries differ only by case.
							var oldFieldMetaData = metaData.FullTextSearchIndex.Fields.SingleOrDefault(f =>
								string.Equals(f.Key, fld.Key, System.StringComparison.OrdinalIgnoreCase)).Value;
							// A column is dropped and re-added when its type column or language
							// differs, or when its field is among the changed fields.
							if ((oldFieldMetaData != null && !AreFullTextSearchIndexColumnsEqual(context, oldFieldMetaData,
									fld.Value)) || (changedFields != null && changedFields.Any(f =>
										string.Equals(f.FieldName, fld.Value.ColumnName, System.StringComparison.OrdinalIgnoreCase))))
							{
								//Delete the old columns so that it gets added in the following lines (For cases when values of a property gets exchanged around)
								_deleteFTSFields.Add(fld.Value.ColumnName);
								_addFTSFields.Add(newFtsCols[fld.Key]);
							}
						}
						else _deleteFTSFields.Add(fld.Key);
					}
					// Columns in the metadata but not yet in the live index.
					_addFTSFields.AddRange(newFtsCols.Where(f => !oldFtsFlds.ContainsKey(f.Key)).Select(f => f.Value));
				}
			}
			else if (metaData.FullTextSearchIndex != null)
			{
				_createFTSIndex = true;
				foreach (var fld in metaData.FullTextSearchIndex.Fields.Where(f => metaData.Fields.ContainsKey(f.Key)))
				{
					var ftsCol = new FullTextSearchIndexColumn(fld.Key)
					{ TypeColumn = fld.Value.TypeColumn, LanguageTerm = fld.Value.LanguageTerm };
					if (metaData.Fields[fld.Key].IsLocalizable)
						_addFTSFields.AddRange(GetLocalizedColumns(ftsCol, supportedLanguagePacks, connection, context));
					else _addFTSFields.Add(ftsCol);
				}
			}
		}

		/// <summary>
		/// Type columns must match. Equal language terms match; two different non-empty terms do
		/// not. If one term is empty, they match only when the other, trimmed, is the native
		/// language's LCID: native en-US gives 1033, so null against "1033" is true. Null against
		/// an empty string returns false.
		/// </summary>
		private static bool AreFullTextSearchIndexColumnsEqual(ISessionContext context,
			FullTextSearchIndexField first, FullTextSearchIndexColumn second)
		{
			if (first.TypeColumn != second.TypeColumn) return false;
			if (first.LanguageTerm == second.LanguageTerm) return true;
			if (!string.IsNullOrEmpty(first.LanguageTerm) && !string.IsNullOrEmpty(second.LanguageTerm)) return false;
			var nativeLangCulture = System.Globalization.CultureInfo.GetCultureInfo(context.NativeLanguageId());
			return first.LanguageTerm?.Trim() == nativeLangCulture.LCID.ToString()
				|| second.LanguageTerm?.Trim() == nativeLangCulture.LCID.ToString();
		}

		/// <summary>
		/// Returns the base column followed by one column per culture, named through
		/// LocalizationUtils. Each gets the four-digit LCID of its pack, or of the default pack
		/// when the pack is among the full-text-unsupported cultures.
		/// </summary>
		private static IEnumerable<FullTextSearchIndexColumn> GetLocalizedColumns(
			FullTextSearchIndexColumn defaultTextSearchIndexColumn,
			Dictionary<string, string> supportedCultures,
			IConnection outerConnection,
			ISessionContext sessionContext)
		{
			var colsToBeSet = new List<FullTextSearchIndexColumn> { defaultTextSearchIndexColumn };
			var defaultLanguagePack = sessionContext.DefaultLanguagePack();

			// Opens its own connection only when none was passed, and closes only that one.
			var connection = outerConnection ?? new Connection(sessionContext);
			try
			{
				// The unsupported-culture list is fetched again for each culture.
				colsToBeSet.AddRange(supportedCultures.Select(c => new FullTextSearchIndexColumn(
					LocalizationUtils.GetLocalizedColumnName(defaultTextSearchIndexColumn.ColumnName, c.Value))
				{
					TypeColumn = defaultTextSearchIndexColumn.TypeColumn,
					LanguageTerm = ObjectQuery.GetFullTextUnsupportedCultures(connection, sessionContext).Contains(c.Value)
						? ObjectQuery.GetFourDigitLCID(defaultLanguagePack).ToString()
						: ObjectQuery.GetFourDigitLCID(c.Value).ToString()
				}));
			}
			finally
			{
				if (outerConnection == null) connection.Close();
			}
			return colsToBeSet;
		}
	}
}

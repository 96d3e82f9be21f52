/*
 * Keeps composite views and their contract links in step with metadata: it records which contract
 * tables each composite view uses, builds the view SQL that joins a composite base table to those
 * contract tables, and derives view fields from contract fields. The contract list and the
 * view-to-contract mapping rows are read from the database and kept in the shared cache per
 * application ID. Mapping writes delete that cache entry afterwards, so the next read reloads from
 * the database. The plugin methods change table metadata in memory, while the populate and
 * depopulate methods add or remove contract rows for the existing base records.
 */
using HEAT.Cache;
using HEAT.Cache.Configuration;
using ServiceManager.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.CompositeObjects
{
    public static class CompositeContractController
    {
        /// <summary>
        /// Prefix added to a view name to get its composite base table name;
        /// GetCompositeTableNameWithoutPrefix strips it again.
        /// </summary>
        private const string CompositeTablePrefix = "Bradalin_CompositeBase_";
        /// <summary>
        /// Five-minute expiry used only when caching mapping records; the contract type list is
        /// cached with a default configuration instead.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration { Expiration = TimeSpan.FromMinutes(5) };
        private static readonly LogAccess _logger = new LogAccess();
        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// One row of the contract mapping table: a composite view, its base table and type, and
        /// one contract table it implements.
        /// </summary>
        public sealed class CompositeContractMappingModel
        {
            public Guid Id { get; set; }

            public string CompositeType { get; set; }

            public string CompositeViewRef { get; set; }

            public string CompositeBase { get; set; }

            public string ContractTableRef { get; set; }
        }

        /// <summary>
        /// Creates or updates the contract maps and views for a specific composite base.
        /// </summary>
        public static void UpdateContractMappingModel(ISessionContext sessionContext, IConnection connection, TableMetaData newTableMetadata, ITableMetaData currentTableMetadata)
        {
            // With no current metadata every contract of the new metadata counts as an addition
            // and nothing is deleted.
            var currentContracts = currentTableMetadata == null ? new List<string>() : currentTableMetadata.GetCompositeContracts().ToList();
            // Set difference by name: for current {A, B} and new {B, C}, A is deleted here and C
            // is added on the next line.
            var contractsToDelete = currentContracts.Where(cc => !newTableMetadata.GetCompositeContracts().Contains(cc)).ToList();
            var contractsToAdd = newTableMetadata.GetCompositeContracts().Where(uc => !currentContracts.Contains(uc)).ToList();

            // Deletions run before insertions in the overload below, and each step is skipped when
            // its list is empty.
            UpdateContractMappingModel(sessionContext, connection, newTableMetadata, contractsToAdd, contractsToDelete);
        }

        /// <summary>
        /// Creates or updates the contract maps and views for a specific composite base.
        /// </summary>
        public static void UpdateContractMappingModel(ISessionContext sessionContext, IConnection connection, TableMetaData newTableMetadata, IEnumerable<string> contractsToAdd, IEnumerable<string> contractsToDelete)
        {
            if (contractsToDelete.Any())
            {
                // Mapping rows are matched on the view's TableRef, which is also the
                // CompositeViewRef written by InsertContractsMapping.
                DeleteContractsMapping(sessionContext, newTableMetadata.TableRef, contractsToDelete, sessionContext.ApplicationID(), connection);
            }

            if (contractsToAdd.Any())
            {
                // The connection is passed straight on; InsertContractsMapping reads its Mode, so
                // a connection must be supplied here.
                InsertContractsMapping(sessionContext, newTableMetadata, contractsToAdd, sessionContext.ApplicationID(), connection);
            }
        }

        /// <summary>
        /// Drops the composite view if it exists.
        /// </summary>
        public static void DropCompositeView(IConnection connection, string viewName)
        {
            DDL.DropObjectIfExists(viewName, "view", connection);
        }

        /// <summary>
        /// Returns the composite base table name (with "Bradalin_CompositeBase" prefix).
        /// </summary>
        public static string CreateCompositeBaseTableName(ITableMetaData tableMetadata)
        {
            return CreateCompositeBaseTableName(tableMetadata.TableName);
        }

        /// <summary>
        /// Prefix plus name: for a view named Foo the base table name is the prefix followed by
        /// Foo.
        /// </summary>
        public static string CreateCompositeBaseTableName(string viewName)
        {
            return CompositeTablePrefix + viewName;
        }

        /// <summary>
        /// Reverse of CreateCompositeBaseTableName; a name without the prefix is returned unchanged
        /// rather than rejected.
        /// </summary>
        public static string GetCompositeTableNameWithoutPrefix(string baseTableName)
        {
            if (baseTableName.StartsWith(CompositeTablePrefix))
            {
                return baseTableName.Substring(CompositeTablePrefix.Length);
            }

            return baseTableName;
        }

        /// <summary>
        /// The view is dropped before it is created, because CreateCompositeView issues a plain
        /// CREATE VIEW that needs the name to be free.
        /// </summary>
        internal static void RecreateCompositeView(ISessionContext sessionContext, IConnection connection, ITableMetaData viewTableMeta, IEnumerable<string> languagePacks = null)
        {
            if (viewTableMeta.CompositeBase == null)
            {
                throw new InvalidOperationException($"Composite Business Object {viewTableMeta.DisplayName} must have a non-empty CompositeBase property referring to a database table.");
            }

            DropCompositeView(connection, viewTableMeta.TableName);
            CreateCompositeView(sessionContext, connection, viewTableMeta, languagePacks);
        }

        /// <summary>
        /// Builds CREATE VIEW ... WITH SCHEMABINDING AS SELECT &lt;columns&gt; FROM the base table
        /// followed by one JOIN per contract, then hands the SQL and column list to DDL.CreateView.
        /// </summary>
        public static void CreateCompositeView(ISessionContext sessionContext, IConnection connection, ITableMetaData viewTableMeta, IEnumerable<string> languagePacks = null)
        {
            // A view with no contracts gets no view at all; after RecreateCompositeView this
            // leaves the old view dropped.
            if (viewTableMeta.CompositeContracts == null || viewTableMeta.CompositeContracts.Count <= 0)
            {
                return;
            }

            // Only contract refs found in the cached contract type list are joined; a ref listed
            // on the view but missing from that list gets no JOIN. The query is lazy and runs when
            // CreateJoinsString enumerates it.
            var contractTableRefs = GetCompositeContractTypes(connection, sessionContext)
                .Where(c => viewTableMeta.CompositeContracts.Contains(c.TableRef))
                .Select(c => c.TableRef);
            
            // Columns come from stored fields only, with contract fields read from their contract
            // tables and localized copies added per language.
            Table2ViewColumn[] viewColumns = GetViewFields(viewTableMeta, sessionContext, connection, languagePacks);

            var sqlBuilder = new StringBuilder();
            sqlBuilder.AppendFormat("CREATE VIEW {0} WITH SCHEMABINDING AS SELECT ", viewTableMeta.TableName);
            sqlBuilder.AppendFormat("{0} ", CreateSelectFieldsString(viewColumns));
            sqlBuilder.AppendFormat("FROM [dbo].[{0}] ", viewTableMeta.CompositeBase);
            // The join string starts with a space, so it follows the FROM clause directly.
            sqlBuilder.Append(CreateJoinsString(viewTableMeta.CompositeBase, contractTableRefs));

            DDL.CreateView(connection, sqlBuilder.ToString(), viewTableMeta.TableName, viewColumns);
        }

        /// <summary>
        /// Drops null and empty entries and materializes the list, so callers can enumerate it
        /// several times.
        /// </summary>
        public static IEnumerable<string> GetCompositeContracts(this ITableMetaData tableMetadata)
        {
            return tableMetadata.CompositeContracts.Where(c => !string.IsNullOrEmpty(c)).ToList();
        }

        /// <summary>
        /// Opens and disposes its own connection; a missing-table error is logged with the request
        /// context and then rethrown unchanged.
        /// </summary>
        public static List<CompositeContract> GetCompositeContractTypes(ISessionContext sessionContext)
        {
            try
            {
                using (var connection = new Connection(sessionContext))
                {
                    return GetCompositeContractTypes(connection, sessionContext);
                }
            }
            catch (ObjectQueryTableNotFoundException ex)
            {
                _logger.LogError("DAT-LYR-000750", SubSystemID.DATA_WAREHOUSE, LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the contract type list from the cache keyed by application ID; on a miss it
        /// queries the database and caches the result with a default configuration.
        /// </summary>
        public static List<CompositeContract> GetCompositeContractTypes(IConnection connection, ISessionContext sessionContext)
        {
            // The key is per application ID, so each tenant keeps its own list.
            var cacheKey = new HeatCacheKey(HeatCacheItemType.SessionContextGeneralCache, sessionContext.ApplicationID(), "Bradalin_CompositeContract").ToString();
            var cachedResults = HeatCacheController.Cache.GetValue<List<CompositeContract>>(cacheKey);
            if (cachedResults == null)
            {
                cachedResults = GetCompositeContractTypesFromDb(connection, sessionContext);
                HeatCacheController.Cache.Insert(cacheKey, cachedResults, new DefaultCacheConfiguration());
            }

            return cachedResults;
        }

        /// <summary>
        /// Returns the cached mapping list for the session's application, loading it from the
        /// database on a miss.
        /// </summary>
        public static List<CompositeContractMappingModel> GetCompositeContractMappings(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            return GetCompositeContractMappingRecords(sessionContext.ApplicationID(), sessionContext, outerConnection);
        }

        /// <summary>
        /// Lists the composite types that implement the given contract, sorted by composite type;
        /// the comparison with the contract ref is exact and case-sensitive.
        /// </summary>
        public static List<string> GetContractImplementors(string contractTableRef, ISessionContext sessionContext)
        {
            return GetCompositeContractMappingRecords(sessionContext.ApplicationID(), sessionContext)
                .Where(m => m.ContractTableRef == contractTableRef)
                .OrderBy(m => m.CompositeType)
                .Select(m => m.CompositeType).ToList();
        }

        /// <summary>
        /// Same filter and sort order as GetContractImplementors, but returns each mapping's view
        /// reference instead of its type.
        /// </summary>
        public static List<string> GetContractViews(string contractTableRef, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            return GetCompositeContractMappingRecords(sessionContext.ApplicationID(), sessionContext, outerConnection)
                .Where(m => m.ContractTableRef == contractTableRef)
                .OrderBy(m => m.CompositeType)
                .Select(m => m.CompositeViewRef).ToList();
        }

        #region ************************************** Plugin Support ********************************************
        /// <summary>
        /// Derives view fields from every mappable contract field not already derived on the table;
        /// each derived field is appended to newFields and is added to the table itself only when
        /// addFieldsToTable is true.
        /// </summary>
        public static void AddContractFields(TableMetaData tableMeta, string contractTableRef, List<FieldMetaData> newFields,  ISessionContext session, IConnection outerConnection = null, bool addFieldsToTable = true)
        {
            // Fails before any connection is opened when no contract ref is given.
            if (string.IsNullOrEmpty(contractTableRef))
            {
                throw new ArgumentException($"Composite Contract is not defined for table name {tableMeta.DisplayName}.");
            }

            // A connection created here is owned and disposed in the finally block; a connection
            // passed in by the caller is left open.
            var ownedConnection = outerConnection == null;
            var connection = outerConnection ?? new Connection(session);

            try
            {
                // The metadata lookup receives the caller's connection argument as given, so it is
                // null when no connection was passed in.
                var contractMeta = Meta.Readonly.Get<ITableMetaData>(contractTableRef, session, outerConnection);
                // Fields already derived from this contract are skipped, so repeated calls do not
                // add duplicates; system fields and the contract's primary key are filtered out by
                // IsContractFieldMappable.
                foreach (var fieldDef in from IFieldMetaData f in contractMeta.Fields.Values
                                         where !IsDerivedContractField(tableMeta, f.FieldName, contractTableRef)
                                           && IsContractFieldMappable(contractMeta, f)
                                         select f)
                {
                    AddContractField(tableMeta, contractMeta, fieldDef, newFields, session, addFieldsToTable);
                }
            }
            finally
            {
                if (ownedConnection)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// A field counts as derived when its source table and source field both match; the
        /// view-side name can differ, for example after a contract display name was prepended.
        /// </summary>
        public static bool IsDerivedContractField(ITableMetaData tableMeta, string fieldName, string contractTableRef)
        {
            return tableMeta.Fields.Any(f => f.Value.SourceTableRef == contractTableRef && f.Value.SourceFieldName == fieldName);
        }

        /// <summary>
        /// With contractFields null, every field derived from the contract is removed; otherwise
        /// only those whose source field name is listed.
        /// </summary>
        public static void RemoveContractFields(TableMetaData table, string contractTableRef, IList<string> contractFields = null)
        {
            // Keys are copied into a list first, so the dictionary is not modified while it is
            // being enumerated.
            table.Fields.Where(f => contractTableRef == f.Value.SourceTableRef
            && (contractFields == null || contractFields.Contains(f.Value.SourceFieldName)))
                .Select(f => f.Key).ToList()
                .ForEach(fn =>
                {
                    table.Fields.Remove(fn);
                    if (table.ValidatedFields != null)
                    {
                        // Validation entries are keyed by the base field name, so a validation
                        // field such as Email_Valid removes the entry under Email.
                        var fieldNameTest = MetadataUtils.IsValidationField(table, fn) ? fn.Substring(0, fn.IndexOf("_Valid", StringComparison.Ordinal)) : fn;

                        table.ValidatedFields.Remove(fieldNameTest);
                    }
                });
        }

        /// <summary>
        /// Applies one contract edit to a view in a fixed order: add new fields, update changed
        /// ones (or add them if the view lacks them), remove deleted ones, then sync the full-text
        /// index so it sees the final field set.
        /// </summary>
        public static void ApplyContractChangesToTable(TableMetaData viewTableMeta, TableMetaData contractTableMeta, List<FieldMetaData> newFields, IEnumerable<string> updateFields, IList<string> removedFields, ISessionContext sessionContext)
        {
            // Collects the fields added by this call; these are only used for the name-clash
            // checks in AddContractField and are not returned.
            var actualFields = new List<FieldMetaData>();
            foreach (var fieldDef in from IFieldMetaData f in newFields
                                     where IsContractFieldMappable(contractTableMeta, f)
                                     select f)
            {
                AddContractField(viewTableMeta, contractTableMeta, fieldDef, actualFields, sessionContext);
            }         

            // Update names match contract field keys case-insensitively.
            foreach (var fieldDef in from kvp in contractTableMeta.Fields
                                     where updateFields.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase)
                                       && IsContractFieldMappable(contractTableMeta, kvp.Value)
                                     select kvp.Value)
            {
                // A changed field with no derived counterpart on the view is added as a new field
                // instead.
                if (!UpdateDerivedContractField(viewTableMeta, fieldDef, contractTableMeta))
                {
                    AddContractField(viewTableMeta, contractTableMeta, fieldDef, actualFields, sessionContext);
                }
            }

            RemoveContractFields(viewTableMeta, contractTableMeta.TableRef, removedFields);
            SyncViewFtsIndexWithContract(viewTableMeta, contractTableMeta);
        }

        /// <summary>
        /// Copies the contract's full-text index fields onto the view under their view field names,
        /// removes view index fields the contract no longer indexes, and clears the view index when
        /// it ends up empty.
        /// </summary>
        public static void SyncViewFtsIndexWithContract(TableMetaData viewTableMeta, ITableMetaData contractTableMeta)
        {
            if (contractTableMeta.FullTextSearchIndex != null)
            {
                // The view gets an index object on demand when the contract has one.
                if (viewTableMeta.FullTextSearchIndex == null)
                {
                    viewTableMeta.FullTextSearchIndex = new FullTextSearchIndexMetaData();
                }

                // Maps contract field name to view field name; ToDictionary throws if two view
                // fields share one source field name.
                var contractFieldToViewFieldMap = viewTableMeta.Fields.Values.Where(f => f.SourceTableRef == contractTableMeta.TableRef).ToDictionary(f => f.SourceFieldName, f => f.FieldName);

                foreach (var ftsFieldPair in contractTableMeta.FullTextSearchIndex.Fields)
                {
                    string viewField;
                    // An index field with no derived view field keeps the contract's field name.
                    viewField = contractFieldToViewFieldMap.TryGetValue(ftsFieldPair.Key, out viewField) ? viewField : ftsFieldPair.Key;

                    if (!viewTableMeta.FullTextSearchIndex.Fields.ContainsKey(viewField))
                    {
                        viewTableMeta.FullTextSearchIndex.Fields.Add(viewField, new FullTextSearchIndexField
                        {
                            TypeColumn = ftsFieldPair.Value.TypeColumn,
                            LanguageTerm = ftsFieldPair.Value.LanguageTerm,
                        });
                    }
                }

                // remove deleted Fts Fields if any
                var toDeleteFields = new List<string>();
                // Removals are collected first and applied after the loop, because the index
                // dictionary cannot change while it is enumerated.
                foreach (var ftsFieldPair in viewTableMeta.FullTextSearchIndex.Fields)
                {
                    // Reverse lookup from a view field name back to its contract field name,
                    // falling back to the view name itself.
                    var viewField = contractFieldToViewFieldMap.Where(p => p.Value == ftsFieldPair.Key).Select(p => p.Key).FirstOrDefault() ?? ftsFieldPair.Key;
                    
                    // Only fields that still exist on the contract but are no longer indexed there
                    // are removed; view fields with no contract counterpart stay.
                    if (contractTableMeta.Fields.ContainsKey(viewField) && !contractTableMeta.FullTextSearchIndex.Fields.ContainsKey(viewField))
                    {
                        toDeleteFields.Add(ftsFieldPair.Key);
                    }
                }

                foreach (var deleteField in toDeleteFields)
                {
                    viewTableMeta.FullTextSearchIndex.Fields.Remove(deleteField);
                }
            }
            else
            {
                // remove all Fts Fields
                if (viewTableMeta.FullTextSearchIndex != null)
                {
                    // The contract has no index, so every view index field that maps back to a
                    // contract field is removed; this map goes from view name to contract name.
                    var contractFieldToViewFieldMap = viewTableMeta.Fields.Values.Where(f => f.SourceTableRef == contractTableMeta.TableRef).ToDictionary(f => f.FieldName, f => f.SourceFieldName);
                    var toDeleteFields = new List<string>();
                    foreach (var ftsFieldPair in viewTableMeta.FullTextSearchIndex.Fields)
                    {
                        string viewField;
                        viewField = contractFieldToViewFieldMap.TryGetValue(ftsFieldPair.Key, out viewField) ? viewField : ftsFieldPair.Key;

                        // View index fields that do not resolve to a contract field are kept.
                        if (contractTableMeta.Fields.ContainsKey(viewField))
                        {
                            toDeleteFields.Add(ftsFieldPair.Key);
                        }
                    }

                    foreach (var deleteField in toDeleteFields)
                    {
                        viewTableMeta.FullTextSearchIndex.Fields.Remove(deleteField);
                    }
                }
            }
            // clean up FTS Index object
            if (viewTableMeta.FullTextSearchIndex != null && viewTableMeta.FullTextSearchIndex.Fields.Count == 0)
            {
                // An empty index object is replaced by null, so an index is only kept while it
                // holds fields.
                viewTableMeta.FullTextSearchIndex = null;
            }
        }

        /// <summary>
        /// For each contract on the new table that the old table lacks, inserts one contract row
        /// for every existing base record, keyed by that record's primary key, so the joins in the
        /// view find a row for each record.
        /// </summary>
        public static void PopulateContractData(TableMetaData cliTable, ITableMetaData oldTable, ISessionContext context, IConnection connection)
        {
            // Skipped when the table has no contracts or when the connection only tracks DDL,
            // since this writes actual data.
            if (cliTable.CompositeContracts == null || DdlController.IsTrackingEnabled(connection))
            {
                return; // only proceed if there are any contracts to be added and connection is for actual DDL execute (no tracking).
            }

            // Base record IDs are read once, on the first contract that needs them, and reused for
            // every later contract.
            List<string> ids = null;
            // With no old table or old contract list, every contract on the new table is
            // populated.
            foreach (var obsoleteContract in cliTable.CompositeContracts.Where(r => oldTable == null || oldTable.CompositeContracts == null || !oldTable.CompositeContracts.Contains(r)))
            {
                var contractMeta = Meta.Readonly.Get<ITableMetaData>(obsoleteContract, context, connection);

                if (ids == null)
                {
                    using (var q1 = new Query { Connection = connection })
                    {
                        q1.AddTable(new QuerySyntax.Table(cliTable.CompositeBase, "ct"));
                        q1.AddField(cliTable.PrimaryKeyFieldRef);
                        ids = q1.Select(r => r.tf[cliTable.PrimaryKeyFieldRef].GetString()).ToList();
                    }
                }

                // Counter for unique placeholder values; it restarts at zero for each contract and
                // is shared across all unique fields and rows of that contract.
                int n = 0;
                foreach (var id in ids)
                {
                    using (var insert = new Insert { Connection = connection })
                    {
                        insert.SetTable(contractMeta.TableName);
                        insert.SetValue(contractMeta.PrimaryKeyFieldRef, id);
                        insert.SetValue("CompositeType", cliTable.TableName);

                        // Only required fields need a value; the primary key, CompositeType and Id
                        // are excluded because they are set above or left to the database.
                        foreach (var field in contractMeta.Fields.Where(r => r.Key != contractMeta.PrimaryKeyFieldRef && r.Key != "CompositeType" && r.Key != "Id" && !r.Value.Nullable))
                        {
                            switch (field.Value.DataType)
                            {
                                case DBDataType.DBString:
                                case DBDataType.DBWebPage:
                                case DBDataType.DBText:
                                case DBDataType.DBIsoDateTime:
                                case DBDataType.DBIsoDate:
                                    // A unique text-like field gets counter plus table name, so
                                    // for table Foo the first two rows get 0Foo and 1Foo; other
                                    // text-like fields get an empty string.
                                    insert.SetValue(field.Key, field.Value.Unique ? $"{n++}{cliTable.TableName}" : "");
                                    break;
                                case DBDataType.DBInt:
                                case DBDataType.DBBigint:
                                case DBDataType.DBTinyInt:
                                case DBDataType.DBSmallInt:
                                case DBDataType.DBGuid:
                                case DBDataType.DBDecimal:
                                    // Numeric and Guid fields get 0, or the running counter when
                                    // unique.
                                    insert.SetValue(field.Key, field.Value.Unique ? n++ : 0);
                                    break;
                                case DBDataType.DBBoolean:
                                    // Booleans are always set to 0, whether or not the field is
                                    // unique.
                                    insert.SetValue(field.Key, 0);
                                    break;
                                default:
                                case DBDataType.DBAssociation:
                                case DBDataType.DBVisualLink:
                                case DBDataType.DBExternalLink:
                                case DBDataType.DBDouble:
                                case DBDataType.DBTriggerName:
                                case DBDataType.DBEmbeddedReclink:
                                    break;
                            }
                        }
                        // Each base record produces its own insert statement.
                        insert.Execute();
                    }
                }
            } // foreach upgrading contract
        }

        /// <summary>
        /// Mirror of PopulateContractData: for each contract on the old table that the new table
        /// dropped, deletes the contract rows whose primary key matches a base record.
        /// </summary>
        public static void DepopulateContractData(TableMetaData cliTable, ITableMetaData oldTable, ISessionContext context, IConnection connection)
        {
            if (oldTable == null || oldTable.CompositeContracts == null || DdlController.IsTrackingEnabled(connection))
            {
                return; // only proceed if there are any contracts to be removed and connection is for actual DDL execute (no tracking).
            }

            List<string> ids = null;
            // With no contract list on the new table, every contract of the old table is
            // depopulated.
            foreach (var obsoleteContract in oldTable.CompositeContracts.Where(r => cliTable.CompositeContracts == null || !cliTable.CompositeContracts.Contains(r)))
            {
                var contractMeta = Meta.Readonly.Get<ITableMetaData>(obsoleteContract, context, connection);
                if (ids == null)
                {
                    using (var q1 = new Query { Connection = connection })
                    {
                        // Falls back to the table's own name when it has no composite base.
                        q1.AddTable(new QuerySyntax.Table(cliTable.CompositeBase ?? cliTable.TableName, "ct") { });
                        q1.AddField(cliTable.PrimaryKeyFieldRef);
                        ids = q1.Select(r => r.tf[cliTable.PrimaryKeyFieldRef].GetString()).ToList(); // actual data, only if not tracking DDL for upgrade
                    }
                }

                // No base records means no delete is issued for this contract.
                if (ids.Any())
                {
                    using (var delete = new Delete(contractMeta.TableName) { Connection = connection })
                    {
                        // A single delete per contract removes all matched rows with an IN filter
                        // on the contract's primary key.
                        delete.AddWhere(r => r.tf[contractMeta.PrimaryKeyFieldRef].In(ids));
                        delete.Execute();
                    }                    
                }
            } // foreach upgrading contract
        }
        #endregion

        #region ************************************** Private Methods ********************************************
        /// <summary>
        /// Loads the registered contracts as TableRef and DisplayName pairs, using one of two query
        /// shapes depending on the connection.
        /// </summary>
        private static List<CompositeContract> GetCompositeContractTypesFromDb(ISessionContext sessionContext, IConnection connection)
        {
            using (var query = new Query { Connection = connection })
            {
                // With an in-memory tracking connection, the contract refs are read alone and each
                // one is resolved through the metadata reader; refs with no metadata are skipped.
                if (DmlController.IsConnectionInMemoryTracker(connection))
                {
                    query.AddTable(new QuerySyntax.Table("Bradalin_CompositeContract", "contracts"));

                    query.AddField("contracts.ContractTableRef");
                    var composite = new List<CompositeContract>();
                    foreach (var r in query)
                    {
                        var ct = Meta.Readonly.Get<ITableMetaData>((string)r.tf["contracts.ContractTableRef"], sessionContext, connection);

                        if (ct != null)
                        {
                            composite.Add(new CompositeContract { TableRef = ct.TableRef, DisplayName = ct.DisplayName });
                        }
                    }

                    return composite;
                }

                // Otherwise the display name comes from an inner join with the table definitions,
                // so contract rows without a definition are left out.
                query.AddTable(new QuerySyntax.Table("Bradalin_CompositeContract", "contracts"));
                query.AddJoin("contracts", new QuerySyntax.Table("Bradalin_def_tables", "tables"), QueryJoinKind.InnerJoin, r => r.tf["contracts.ContractTableRef"] == r.tf["tables.TableRef"]);
                query.AddField("tables.TableRef");
                query.AddField("tables.DisplayName");

                return query.Select(r => new CompositeContract { TableRef = r.tf["tables.TableRef"].GetString(), DisplayName = r.tf["tables.DisplayName"].GetString() }).ToList();
            }
        }

        /// <summary>
        /// Forwards to the overload above with the arguments reordered.
        /// </summary>
        private static List<CompositeContract> GetCompositeContractTypesFromDb(IConnection connection, ISessionContext sessionContext)
        {
            return GetCompositeContractTypesFromDb(sessionContext, connection);
        }

        /// <summary>
        /// Builds the view's column list: one column per stored field, followed by one localized
        /// column per language when the field is localizable.
        /// </summary>
        private static Table2ViewColumn[] GetViewFields(ITableMetaData tableMetadata, ISessionContext sessionContext, IConnection connection, IEnumerable<string> languagePacks)
        {
            var viewColumns = new List<Table2ViewColumn>();
            var storedFields = tableMetadata.Fields.Where(f => f.Value.Stored);
            // Contract refs map to contract table names, so each contract's metadata is loaded
            // once even when several fields derive from it.
            var contracts = new SortedList<string, string>(); // collect contract tables so every extra table is queried only once
            var baseTableName = MetadataUtils.GetDatabaseTableName(tableMetadata);

            // Language packs are looked up only when none were passed and at least one stored
            // field is localizable.
            if (languagePacks == null && storedFields.Any(f => f.Value.IsLocalizable))
            {
                languagePacks = Localization.LocalizationUtils.GetSupportedLanguagePacks(false, sessionContext, connection);
            }

            foreach (var kvp in storedFields)
            {
                var fieldDef = kvp.Value;
                if (fieldDef.IsContractField)
                {
                    string contractTableName;
                    if (!contracts.TryGetValue(fieldDef.SourceTableRef, out contractTableName))
                    {
                        var contractTableMetadata = Meta.Readonly.Get<ITableMetaData>(fieldDef.SourceTableRef, sessionContext, connection);
                        contracts[fieldDef.SourceTableRef] = contractTableName = contractTableMetadata.TableName;
                    }

                    // A contract field reads the contract table's source column and exposes it
                    // under the view field name, which can differ from the source name.
                    viewColumns.Add(new Table2ViewColumn(fieldDef.FieldName, contractTableName, fieldDef.SourceFieldName));
                    if (fieldDef.IsLocalizable)
                    {
                        GetLocalizedSelectFields(viewColumns, contractTableName, fieldDef.SourceFieldName, fieldDef.FieldName, languagePacks);
                    }
                }
                else
                {
                    // A non-contract field reads the same-named column of the base table.
                    viewColumns.Add(new Table2ViewColumn(fieldDef.FieldName, baseTableName, fieldDef.FieldName));
                    if (fieldDef.IsLocalizable)
                    {
                        GetLocalizedSelectFields(viewColumns, baseTableName, fieldDef.FieldName, fieldDef.FieldName, languagePacks);
                    }
                }
            }

            return viewColumns.ToArray();
        }

        /// <summary>
        /// Appends one column per language; an empty language list adds nothing.
        /// </summary>
        private static void GetLocalizedSelectFields(List<Table2ViewColumn> viewColumns, string tableName, string fieldName, string fieldAlias, IEnumerable<string> languagePacks)
        {
            foreach (var lang in languagePacks)
            {
                var localizedColumn = Localization.LocalizationUtils.GetLocalizedColumnName(fieldName, lang);
                string aliasLocalizedCol = null;
                // When the view name differs from the source name, the localized alias is built
                // from the view name, so a renamed field keeps its renamed localized columns.
                if (fieldName != fieldAlias)
                {
                    aliasLocalizedCol = Localization.LocalizationUtils.GetLocalizedColumnName(fieldAlias, lang);
                }
                viewColumns.Add(new Table2ViewColumn(aliasLocalizedCol ?? localizedColumn, tableName, localizedColumn));
            }
        }

        /// <summary>
        /// One inner join per contract on RecId; a trailing '#' is trimmed from each ref, so a ref
        /// Contact# joins [dbo].[Contact] ON Contact.RecId = &lt;base&gt;.RecId.
        /// </summary>
        private static string CreateJoinsString(string baseTableName, IEnumerable<string> contractTableRefs)
        {
            return string.Join(" ", contractTableRefs.Select(t => $" JOIN [dbo].[{t.TrimEnd('#')}] ON {t.TrimEnd('#')}.RecId = {baseTableName}.RecId ").ToArray());
        }

        /// <summary>
        /// Produces Table.[Column] as [ViewColumn] entries separated by commas, ending with a space
        /// before the FROM clause.
        /// </summary>
        private static string CreateSelectFieldsString(IEnumerable<Table2ViewColumn> viewColumns)
        {
            return string.Join(", ", viewColumns.Select(c => $"{c.Table}.[{c.TableColumn}] as [{c.ViewColumn}]").ToArray()) + " ";
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void DeleteContractsMapping(ISessionContext sessionContext, string compositeViewRef, IEnumerable<string> contractMappings, string tenantId, IConnection outerConnection)
        {
            // The cache key wraps the string from GetCompositeContractMappingKey for the tenant.
            var cacheKey = new HeatCacheKey(GetCompositeContractMappingKey(tenantId));
            // The mapping list is loaded only when it is already cached; otherwise no list is kept
            // in step below.
            var mappingRecords = HeatCacheController.Cache.Contains(cacheKey.ToString()) ? GetCompositeContractMappingRecords(sessionContext.ApplicationID(), sessionContext, outerConnection) : null;
            var ownedConnection = outerConnection == null;
            // A connection created here is closed in the finally block; a caller's connection is
            // left open.
            var connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                // One delete per contract ref, matching both the view ref and the contract ref.
                foreach (var contractTableRef in contractMappings)
                {
                    using (var delete = new Delete("Bradalin_CompositeContract_Mapping") { Connection = connection })
                    {
                        // The values are cast to DataValue so the comparison builds a query
                        // condition.
                        delete.AddWhere(r => r.tf["CompositeViewRef"] == (DataValue)compositeViewRef);
                        delete.AddWhere(r => r.tf["ContractTableRef"] == (DataValue)contractTableRef);
                        delete.Execute();
                        if (mappingRecords != null)
                        {
                            mappingRecords.RemoveAll(m => m.CompositeViewRef == compositeViewRef && m.ContractTableRef == contractTableRef);
                        }
                    }
                }
            }
            finally
            {
                if (ownedConnection)
                {
                    connection.Close();
                }
            }

            // The mapping cache entry is removed after all deletes succeed, so the next read
            // reloads the rows from the database.
            HeatCacheController.Cache.Delete(cacheKey);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InsertContractsMapping(ISessionContext sessionContext, ITableMetaData tableMetadata, IEnumerable<string> contractMappings, string tenantId, IConnection outerConnection)
        {
            var cacheKey = new HeatCacheKey(GetCompositeContractMappingKey(tenantId));
            var mappingRecords = HeatCacheController.Cache.Contains(cacheKey.ToString()) ? GetCompositeContractMappingRecords(sessionContext.ApplicationID(), sessionContext, outerConnection) : null;
            foreach (var contractTableRef in contractMappings)
            {
                // Inserts go through the caller's connection, which must not be null because its
                // Mode is read below.
                using (var insert = new Insert("Bradalin_CompositeContract_Mapping") { Connection = outerConnection })
                {
                    var guid = System.Guid.NewGuid();
                    // Id is written only in Execute mode; in other modes no Id value is supplied
                    // by this code.
                    if (outerConnection.Mode == ExecutionMode.Execute) // copy old data in UT, assume in memory tracking has proper Guids
                    {
                        insert.Values.Add("Id", guid);
                    }
                    insert.Values.Add("ContractTableRef", contractTableRef);
                    insert.Values.Add("CompositeViewRef", tableMetadata.TableRef);
                    insert.Values.Add("CompositeBase", tableMetadata.CompositeBase);
                    insert.Values.Add("CompositeType", tableMetadata.CompositeType);
                    insert.Execute();
                    // When the list was loaded from the cache, the new row is added to it with the
                    // same values as the insert.
                    if (mappingRecords != null)
                    {
                        var newRef = new CompositeContractMappingModel
                        {
                            CompositeType = tableMetadata.CompositeType,
                            CompositeViewRef = tableMetadata.TableRef,
                            CompositeBase = tableMetadata.CompositeBase,
                            ContractTableRef = contractTableRef,
                        };
                        if (outerConnection.Mode == ExecutionMode.Execute) // assume in memory tracking has proper Guids
                        {
                            newRef.Id = guid;
                        }

                        mappingRecords.Add(newRef);
                    }
                }
            }

            // As in DeleteContractsMapping, the cache entry is removed so later reads reload the
            // table.
            HeatCacheController.Cache.Delete(cacheKey);
        }

        /// <summary>
        /// One mapping cache key per tenant ID.
        /// </summary>
        private static string GetCompositeContractMappingKey(string tenantId)
        {
            return new HeatCacheKey(HeatCacheItemType.SessionContextGeneralCache, tenantId, "Bradalin_CompositeContract_Mapping").ToString();
        }

        /// <summary>
        /// Cache-aside read: on a miss the rows are loaded from the database and cached for five
        /// minutes.
        /// </summary>
        private static List<CompositeContractMappingModel> GetCompositeContractMappingRecords(string tenantId, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            var key = GetCompositeContractMappingKey(tenantId);
            var results = HeatCacheController.Cache.GetValue<List<CompositeContractMappingModel>>(key);
            if (results == null)
            {
                results = GetCompositeContractMappingRecordsFromDb(sessionContext, outerConnection);
                // A null result is not cached, so the next call queries again.
                if (results != null)
                {
                    HeatCacheController.Cache.Insert(key, results, _cacheConfig);
                }
            }

            return results;
        }

        /// <summary>
        /// Reads all mapping rows with no filter; callers filter by contract or view afterwards.
        /// </summary>
        private static List<CompositeContractMappingModel> GetCompositeContractMappingRecordsFromDb(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            var ownedConnection = outerConnection == null;
            var connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                using (var query = new Query { Connection = connection })
                {
                    query.AddTable(new QuerySyntax.Table("Bradalin_CompositeContract_Mapping"));
                    query.AddFields("Id", "CompositeType", "CompositeViewRef", "CompositeBase", "ContractTableRef");
                    // Id is cast straight to Guid, so each row needs a Guid Id value.
                    return query.Select(r => new CompositeContractMappingModel
                    {
                        Id = (Guid)r.tf["Id"].GetDBValue(),
                        CompositeType = r.tf["CompositeType"].FetchString(),
                        CompositeViewRef = r.tf["CompositeViewRef"].FetchString(),
                        CompositeBase = r.tf["CompositeBase"].FetchString(),
                        ContractTableRef = r.tf["ContractTableRef"].FetchString(),
                    }).ToList();
                }
            }
            finally
            {
                // Only a connection opened here is closed; a caller's connection stays open.
                if (ownedConnection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// A field maps when it is not a system field, or is a unique ID field, and is not the
        /// contract's primary key; the key test ignores case.
        /// </summary>
        private static bool IsContractFieldMappable(ITableMetaData contractTable, IFieldMetaData fieldDef)
        {
            return (!fieldDef.System || IsContractUniqueIdField(fieldDef))
                && !fieldDef.FieldName.Equals(contractTable.PrimaryKeyFieldRef, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unique ID fields get the contract display name prepended in AddContractField, so several
        /// contracts can each contribute one.
        /// </summary>
        private static bool IsContractUniqueIdField(IFieldMetaData fieldDef)
        {
            return fieldDef.Unique && fieldDef.DataType == DBDataType.DBUniqueID;
        }

        /// <summary>
        /// Clones a contract field into a derived field on the target, picking a name that clashes
        /// neither with target fields nor with fields already collected, and copies its validation
        /// entry.
        /// </summary>
        private static void AddContractField(TableMetaData targetTableMeta, ITableMetaData contractTableMeta, IFieldMetaData contractFieldMeta, ICollection<FieldMetaData> newFields, ISessionContext sessionContext, bool addToTargetTableMeta = true)
        {
            // A unique ID field always gets the contract's display name prepended, for example
            // Contact plus RecNumber gives ContactRecNumber.
            var fieldName = IsContractUniqueIdField(contractFieldMeta) ? contractTableMeta.DisplayName + contractFieldMeta.FieldName : contractFieldMeta.FieldName;

            // Clashes are checked case-insensitively against both the target's fields and the
            // fields collected so far in this batch.
            if (targetTableMeta.Fields.Keys.Any(f => f.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                || newFields.Any(f => f.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)))
            {
                // try adding composite contract name to the field name
                var tryPrependContractName = !contractFieldMeta.IsComplexField()
                                             && !(contractFieldMeta.FieldName == "LoginID" && contractTableMeta.TableRef == "Bradalin_CompositeContract_Identity#")
                                             && !(contractFieldMeta.FieldName == "PrimaryEmail" && contractTableMeta.TableRef == "Bradalin_CompositeContract_Contact#");
                // On a clash the contract display name is prepended, for example Phone becomes
                // ContactPhone; complex fields and the two listed login and email fields keep
                // their name and so fail the second check.
                fieldName = tryPrependContractName ? contractTableMeta.DisplayName + contractFieldMeta.FieldName : fieldName;

                if (targetTableMeta.Fields.Keys.Any(f => f.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                    || newFields.Any(f => f.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)))
                {
                    FieldMetaData clashedField;
                    // The error names the contract the clashing field came from when it is
                    // derived, otherwise the current contract.
                    var clashedSource = targetTableMeta.Fields.TryGetValue(fieldName, out clashedField) && clashedField.SourceTableRef != null ? Meta.Readonly.Get<ITableMetaData>(clashedField.SourceTableRef, sessionContext).DisplayName : contractTableMeta.DisplayName;
                    throw new Exception(S._S("Field with the same name '{0}' already exists in '{1}'. Field is derived from '{2}'. Please use different field name.", fieldName, targetTableMeta.DisplayName, clashedSource));
                }
            }

            // The derived field is a clone; its source table and field record where it came from,
            // which later lookups use to find it.
            var derivedField = (FieldMetaData)contractFieldMeta.Clone();
            derivedField.FieldName = fieldName;
            derivedField.SourceFieldName = contractFieldMeta.FieldName;
            derivedField.SourceTableRef = contractTableMeta.TableRef;
            if (addToTargetTableMeta)
            {
                targetTableMeta.Fields.Add(derivedField.FieldName, derivedField);
            }

            if (contractTableMeta.ValidatedFields != null)
            {
                // Validation entries are keyed by base field name, so a _Valid suffix is cut off
                // before the lookup.
                var contractFieldName = MetadataUtils.IsValidationField(contractTableMeta, contractFieldMeta.FieldName) ? contractFieldMeta.FieldName.Substring(0, contractFieldMeta.FieldName.IndexOf("_Valid", StringComparison.Ordinal)) : contractFieldMeta.FieldName;
                IValidatedFieldMetaData validatedFieldMetaData;
                if (contractTableMeta.ValidatedFields.TryGetValue(contractFieldName, out validatedFieldMetaData))
                {
                    // The view-side key keeps any prepended prefix: field ContactPhone with source
                    // Phone gives prefix Contact, and the entry is stored under Contact plus the
                    // base name.
                    targetTableMeta.ValidatedFields[fieldName.Substring(0, fieldName.Length - contractFieldMeta.FieldName.Length) + contractFieldName] = (ValidatedFieldMetaData)validatedFieldMetaData.Clone();
                }
            }

            // The field is always collected here, even when it was not added to the target table.
            newFields.Add(derivedField);
        }

        /// <summary>
        /// Replaces a derived field with a fresh clone of the changed contract field while keeping
        /// its view name; returns false when the view has no field derived from it.
        /// </summary>
        private static bool UpdateDerivedContractField(TableMetaData targetTable, IFieldMetaData contractFieldDef, ITableMetaData contractTable)
        {
            // FirstOrDefault yields a default pair, whose Value is null, when nothing matches.
            var derivedField = targetTable.Fields.FirstOrDefault(kvp => kvp.Value.SourceTableRef == contractTable.TableRef && kvp.Value.SourceFieldName == contractFieldDef.FieldName).Value;
            if (derivedField == null)
            {
                return false;
            }

            var updatedDerivedField = (FieldMetaData)contractFieldDef.Clone();
            updatedDerivedField.SourceFieldName = contractFieldDef.FieldName;
            updatedDerivedField.SourceTableRef = contractTable.TableRef;
            // The view keeps the old name, which may carry a prepended contract name.
            updatedDerivedField.FieldName = derivedField.FieldName; // restore old name
            // A link defined on the contract field wins; otherwise the view's existing link is
            // carried over.
            var keepCustomLinkDefs = updatedDerivedField.Link != null;
            if (!keepCustomLinkDefs)
            {
                updatedDerivedField.Link = derivedField.Link;
            }

            // Indexed by the old name, so the entry is replaced rather than added.
            targetTable.Fields[derivedField.FieldName] = updatedDerivedField;

            var newValidationExists = false;
            IValidatedFieldMetaData vfmd;
            // The contract's validation entry, if any, is copied under the view field name,
            // creating the dictionary when needed.
            if (contractTable.ValidatedFields != null && contractTable.ValidatedFields.TryGetValue(contractFieldDef.FieldName, out vfmd))
            {
                if (targetTable.ValidatedFields == null)
                {
                    targetTable.ValidatedFields = new Dictionary<string, ValidatedFieldMetaData>();
                }

                targetTable.ValidatedFields[updatedDerivedField.FieldName] = (ValidatedFieldMetaData)vfmd.Clone();
                newValidationExists = true;
            }

            // After a data type change, an old validation entry is removed unless a new one was
            // just copied, and an inherited link is dropped.
            if (derivedField.DataType != updatedDerivedField.DataType)
            {
                if (!newValidationExists && targetTable.ValidatedFields != null)
                {
                    targetTable.ValidatedFields.Remove(updatedDerivedField.FieldName);
                }

                if (!keepCustomLinkDefs)
                {
                    updatedDerivedField.Link = null;
                }
            }

            return true;
        }
        #endregion
    }
}

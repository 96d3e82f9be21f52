/*
 * Builds metadata definition packages and pushes them into a target database. GetDefinitions reads
 * every row of the supported tables and pairs each one with its table-specific definition.
 * ApplyDefinitionsToTarget fills in missing per-table merge operations and loads the target rows
 * for the source's tables. It then full-outer-joins source and target table by table, keeps pairs
 * that differ, hands them to MetaDataConflictResolver and runs the commands it returns on one
 * connection. The snapshot methods create or restore a database snapshot around a push, and the
 * helpers derive table lists from table and validation-list metadata by cutting refs at '#' and
 * relationship names at '.'.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using AppServer.ConnectionManagement;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.SqlServer.Management.Common;
using SaaS.WebUI.Staging.src;

#endregion Using Directives

namespace SaaS.WebUI.Staging
{
    /// <summary>
    /// Every member is static, so the class keeps no state between calls.
    /// </summary>
    public class DefinitionsUpdateManager
    {
        #region PackageConstruction

        /// <summary>
        /// One Connection is shared by every GetDefinition call, and ToArray runs the lazy
        /// SelectMany inside the using block so no record is built after the connection is
        /// disposed.
        /// </summary>
        public static ClientDataRecord[] GetDefinitions(ISessionContext sessionContext)
        {
            // Metadata tables come first, then the context's pure validation tables, and the
            // result array keeps that table order.
            var tables = SupportedTables(sessionContext);

            using (var connection = new Connection(sessionContext))
            {
                var records = tables
                              .SelectMany(table => QueryBuilder.GetDataRecords(table, sessionContext),
                                  (table, record) =>
                                      new ClientDataRecord(record,
                                          TableSpecificFunctions.GetDefinition(record, sessionContext, connection)))
                              .ToArray();

                return records;
            }
        }

        /// <summary>
        /// Concat does not deduplicate, so a name present in both lists would be read twice.
        /// </summary>
        private static IEnumerable<string> SupportedTables(ISessionContext sessionContext)
        {
            return SupportedMetadataTables()
                   .Concat(PureValidationTables(sessionContext));
        }

        #endregion PackageConstruction

        #region MetaDataPush

        #region Target Resolution

        public static IEnumerable<PushRecordState> ResolveConflicts(IEnumerable<DataRecord> sourceRecords,
            ISessionContext targetContext, string cleanPackageName, AsmxDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            // All rows of each table named in the source are loaded from the target, and rows are
            // paired by the full outer join in the overload below.
            var targetRecords = GetAllMatchingTargetDefinitions(sourceRecords, targetContext);
            // With a null package name this is an empty sequence, so no clean differences take
            // part in conflict resolution.
            var clean = CleanPackage(targetContext, cleanPackageName);
            return ResolveConflicts(sourceRecords, targetRecords, clean, tableMergeOperations);
        }

        

        public static IEnumerable<PushRecordState> ResolveConflicts(IEnumerable<DataRecord> sourceRecords,
            IEnumerable<DataRecord> targetRecords, IEnumerable<DataRecord> cleanRecords, AsmxDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            // Unchanged pairs are still kept here because their Target side is compared against
            // the clean records next.
            var rawDifferences = GetAllDifferences(sourceRecords, targetRecords);

            var cleanDifferences =
                GetAllDifferences(rawDifferences.Select(s => s.Target),
                    cleanRecords); //differences between the target records and the "clean" records organized by the same GUID

            // The array is built once, passed to the resolver and then returned, so any changes
            // the resolver makes to these states reach the caller.
            var d = rawDifferences.Where(s => s.Differences().Any()).ToArray();
            cleanDifferences = cleanDifferences.Where(s => s.Differences().Any()).ToArray(); 
            MetaDataConflictResolver.ResolveConflicts(d, cleanDifferences, tableMergeOperations);

            return d;
        }

        #endregion Target Resolution

        #region Apply to Target

        public static string ApplyDefinitionsToTarget(DataRecord[] sourceRecords, ISessionContext context,
            string cleanPackageName, AsmxDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            // A null map is replaced with defaults, where metadata and pure validation tables are
            // set to Overwrite and business-object validation tables to Ignore.
            if (tableMergeOperations == null)
            {
                tableMergeOperations = GetDefaultTableMergeOperations(context);
            }
            // This must run before ResolveConflicts so every source table has an operation; it
            // adds to the caller's map when one was passed in.
            UnifySourceAndTargetTableMergeOperations(sourceRecords, tableMergeOperations);

            var targetRecords = GetAllMatchingTargetDefinitions(sourceRecords, context);
            var clean = CleanPackage(context, cleanPackageName);

            var mergeSpec = ResolveConflicts(sourceRecords, targetRecords, clean, tableMergeOperations);
            var commands = MetaDataConflictResolver.GetDatabaseCommandsForMerge(mergeSpec);
            using (var connection = new Connection(context))
            {
                // Commands run in the order the resolver produced them, all on this single
                // connection; an exception from one stops the rest.
                foreach (var command in commands)
                {
                    command(connection, context);
                }

                // The only value returned is an empty string, so failures surface as exceptions
                // rather than through the result.
                return "";
            }
        }

        /// <summary>
        /// Existing entries are never changed; only tables absent from the map are added. Example:
        /// source tables {A, B} with map {A: Ignore} adds B as Overwrite and leaves A as Ignore.
        /// </summary>
        private static void UnifySourceAndTargetTableMergeOperations(DataRecord[] sourceRecords, AsmxDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            var sourceTables = sourceRecords.Select(r => r.TableName).Distinct();
            var tableMergeOperationTables = tableMergeOperations.Entries.Select(kvp => kvp.Key).Distinct();
            var tablesMissingMergeOperationInTarget = sourceTables.Except(tableMergeOperationTables).ToArray();

            foreach (var tableMissingMergeOperationInTarget in tablesMissingMergeOperationInTarget)
            {
                tableMergeOperations.Add(new AsmxDictionaryEntry<string, MetadataMergeOperation>
                {
                    Key = tableMissingMergeOperationInTarget,
                    Value = MetadataMergeOperation.Overwrite
                });
            }
        }

        public static AsmxDictionary<string, MetadataMergeOperation> GetDefaultTableMergeOperations(
            ISessionContext sessionContext)
        {
            // Entries are added in three passes, and a table appearing in more than one list gets
            // one entry per pass.
            var result = new AsmxDictionary<string, MetadataMergeOperation>();
            foreach (var table in SupportedMetadataTables())
            {
                result.Add(new AsmxDictionaryEntry<string, MetadataMergeOperation>
                {
                    Key = table,
                    Value = MetadataMergeOperation.Overwrite
                });
            }
            foreach (var table in PureValidationTables(sessionContext))
            {
                result.Add(new AsmxDictionaryEntry<string, MetadataMergeOperation>
                {
                    Key = table,
                    Value = MetadataMergeOperation.Overwrite
                });
            }
            // Business-object tables referenced by validation lists default to Ignore, so a push
            // leaves their rows alone unless a caller overrides the map.
            foreach (var table in BusinessObjectTablesUsedForValidation(sessionContext))
            {
                result.Add(new AsmxDictionaryEntry<string, MetadataMergeOperation>
                {
                    Key = table,
                    Value = MetadataMergeOperation.Ignore
                });
            }
            return result;
        }

        public static IEnumerable<string> SupportedMetadataTables()
        {
            // A new array of twelve fixed table names is created on each call.
            return new[]
            {
                "Frs_def_quick_actions",            
                "Frs_def_businessobjectlayouts",
                "Frs_def_counters",
                "Frs_def_forms",
                "Frs_def_grids",
                "Frs_def_role_desktops",
                "Frs_def_rules",
                "Frs_def_rulesoverride",
                "Frs_def_tables",
                "Frs_def_validation_lists",
                "Frs_def_workflow_definition",
                "Frs_def_workflow_type"
            };
        }

        #endregion Apply to Target

        #region SnapShots

        /// <summary>
        ///     Creates a snapshot of the db_name pulled from the connection string
        /// </summary>
        /// <param name="backupDirectory">
        ///     Directory passed on to the snapshot creation.
        /// </param>
        public static void CreateSnapshot(ISessionContext context, string backupDirectory)
        {
            // The parsed connection string supplies the server, credentials and database name used
            // for the snapshot.
            var connectionString = new ParsedConnectionString(ODB.GetConnectionParams(context).ConnectionString);

            var sm = new SnapshotManagement(new ServerConnection(connectionString.Server,
                connectionString.UserId, connectionString.Password));
            var snapshotName = "BeforeBRADALINPush";

            // The delete name is built as catalog + "_snapshot_" + name. For a catalog Sales this
            // gives Sales_snapshot_BeforeBRADALINPush, which is removed before a new snapshot is
            // created.
            sm.deleteSnapshot(connectionString.InitialCatalog + "_snapshot_" + snapshotName);
            sm.createSnapshot(connectionString.InitialCatalog, backupDirectory, snapshotName);
        }

        public static void RevertToSnapshot(ISessionContext context)
        {
            try
            {
                // The connection parameters are looked up by the context's ApplicationID rather
                // than by the context itself, unlike CreateSnapshot.
                var connectionString = new ParsedConnectionString(ODB
                                                                  .GetConnectionParams(context.ApplicationID())
                                                                  .ConnectionString);

                var sm = new SnapshotManagement(new System.Data.SqlClient.SqlConnection(connectionString.ToString()));
                // Only the latest snapshot found for the database name is considered; a null or
                // empty name ends in an ApplicationException.
                var snapshotName = sm.FindLatestSnapshotFromDBName(connectionString.InitialCatalog);
                if (string.IsNullOrEmpty(snapshotName))
                {
                    throw new ApplicationException("can't revert to snapshot, no snapshots for dbName = " +
                                                   connectionString.InitialCatalog);
                }
                else
                {
                    sm.restoreSnapshot(snapshotName);
                }
            }
            catch (Exception)
            {
                // The same exception is rethrown unchanged, so callers see the original failure.
                throw;
            }
        }

        #endregion SnapShots

        #endregion MetaDataPush

        #region Private Helper Methods

        public static IEnumerable<PushRecordState> GetAllDifferences(IEnumerable<DataRecord> sourceRecords, ISessionContext targetContext)
        {
            // Only pairs whose Differences() is non-empty are returned.
            var targetRecords = GetAllMatchingTargetDefinitions(sourceRecords, targetContext);
            var differences = GetAllDifferences(sourceRecords, targetRecords);
            var changedRecords = differences.Where(s => s.Differences().Any()).ToArray();
            return changedRecords;
        }

        private static DataRecord[] GetAllMatchingTargetDefinitions(IEnumerable<DataRecord> sourceRecords,
            ISessionContext targetContext)
        {
            // Distinct table names keep each table from being queried more than once.
            var tables = sourceRecords
                         .Select(r => r.TableName)
                         .Distinct()
                         .ToArray();

            return tables
                   .SelectMany(table => QueryBuilder.GetDataRecords(table, targetContext),
                       (table, record) => record)
                   .ToArray();
        }

        private static IEnumerable<DataRecord> CleanPackage(ISessionContext context, string cleanPackageName)
        {
            // A null name yields no clean records.
            if (cleanPackageName == null) return Enumerable.Empty<DataRecord>();
          

            throw new NotSupportedException();
        }

        /// <summary>
        ///     differences between source and target definitions for bradalin tables and pure validation tables only
        /// </summary>
        public static IEnumerable<PushRecordState> GetAllDifferences(ISessionContext sourceContext,
            ISessionContext targetContext)
        {
            // Pure validation tables are taken from both sides, so a table existing in only one
            // context is still compared; Distinct applies to the joined validation lists only, not
            // to the metadata names.
            IEnumerable<string> sourcePureValidationTables = PureValidationTables(sourceContext);
            IEnumerable<string> targetPureValidationTables = PureValidationTables(targetContext);

            var allTables = SupportedMetadataTables()
                            .Concat(sourcePureValidationTables
                                        .Concat(targetPureValidationTables).Distinct());

            // One join per table is run against both contexts and flattened. Unchanged pairs are
            // included here, unlike the DataRecord-based public overload, which filters them out.
            return allTables
                   .Select(table => QueryBuilder.FullOuterJoin(sourceContext, targetContext, table))
                   .SelectMany(ss => ss, (ss, s) => s)
                   .ToArray();
        }

        /// <summary>
        ///     differences between source and target records, table by table
        /// </summary>
        private static IEnumerable<PushRecordState> GetAllDifferences(IEnumerable<DataRecord> sourceRecords,
            IEnumerable<DataRecord> targetRecords)
        {
            // Table names come from both sides, so a table found only in the target is joined
            // against an empty source. Example: source rows of A and target rows of A and B give
            // an A join and a B join with no source rows. The Where filters rescan the full
            // sequences for each table.
            var differentTables = sourceRecords.Select(s => s.TableName)
                                               .Concat(targetRecords.Select(s => s.TableName))
                                               .Distinct()
                                               .Select(table => new
                                               {
                                                   table,
                                                   sourceRecords = sourceRecords.Where(r => r.TableName == table)
                                               })
                                               .Select(a => new
                                               {
                                                   a.table,
                                                   a.sourceRecords,
                                                   targetRecords = targetRecords.Where(r => r.TableName == a.table)
                                               })
                                               .Select(
                                                   a => QueryBuilder.FullOuterJoin(a.sourceRecords, a.targetRecords))
                                               .SelectMany(ss => ss, (ss, s) => s);

            // ToArray forces the lazy chain once, so callers do not rerun the joins on each
            // enumeration.
            return differentTables
                   .ToArray();
        }

        /// <summary>
        ///     Returns business ojbect table names that are used for validation, pure validation tables are not included
        ///     (because they don't represent business object records)
        /// </summary>
        private static IEnumerable<string> BusinessObjectTablesUsedForValidation(ISessionContext context)
        {
            // Each validation list's TableRef is cut at the first '#', so a ref like
            // "Incident#Main" counts as "Incident".
            var validationTables = ValidationTables(context).Select(
                    v => v.TableRef.Split('#')[0]);
            
            // Relationship names are reduced to the part before '.' and then cut at '#' below, and
            // only names present in both sets are kept.
            var relatedTableDefinitions = RelatedTables(TableDefinitions(context));
            
            return relatedTableDefinitions
                   .Select(r => r.Split('#')[0])
                   .Intersect(validationTables)
                   .ToArray();
        }

        /// <summary>
        ///     Returns all of the non-businessobject (bradalin_cust_*) tables
        /// </summary>
        private static IEnumerable<string> PureValidationTables(ISessionContext context)
        {
            // Refs that differ only after '#' produce the same table name more than once, since
            // deduplication happens on full refs.
            IEnumerable<string> pureValidationTableRefs = PureValidationTableRefs(context);
            return pureValidationTableRefs
                   .Select(r => r.Split('#')[0]);
        }

        internal static IEnumerable<string> PureValidationTableRefs(ISessionContext context)
        {
            // Table definitions and validation lists are each fetched once here and reused below.
            IEnumerable<ITableMetaData> tables = TableDefinitions(context);
            IEnumerable<IValidationListDefinition> validationListDefinitions = ValidationTables(context);
            var relatedTableDefinitions = RelatedTables(tables);
            var validationTableDefinitions = validationListDefinitions
                                             .Select(validationList => validationList.TableRef)
                                             .Distinct()
                                             .ToArray();

            // Except compares whole TableRef strings, including any '#' suffix, against
            // relationship prefixes, and it also removes duplicates.
            return validationTableDefinitions
                   .Except(relatedTableDefinitions);
        }

        private static string[] RelatedTables(IEnumerable<ITableMetaData> tableDefs)
        {
            // Each relationship key of each table contributes the text before its first '.'; for
            // example "Customer.Orders" becomes "Customer", and the results are deduplicated.
            return tableDefs
                   .SelectMany(table => table.Relationships.Keys,
                       (table, relationshipName) => relationshipName.Split('.')[0])
                   .Distinct()
                   .ToArray();
        }

        private static IEnumerable<ITableMetaData> TableDefinitions(ISessionContext context)
        {
            // All table metadata for the context is returned through the read-only metadata layer.
            return DataLayer.Meta.Readonly.GetAll<ITableMetaData>(context, null);
        }

        private static IEnumerable<IValidationListDefinition> ValidationTables(ISessionContext context)
        {
            // The brief validation list definitions are materialized so repeated enumeration
            // reuses the array instead of querying again.
            return DataLayer.Meta.Readonly.GetAllBrief<IValidationListDefinition>(context, null).ToArray();
        }

        #endregion Helper Methods
    }
}

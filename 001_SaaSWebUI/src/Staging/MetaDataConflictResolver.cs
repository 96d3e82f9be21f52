/*
 * Resolves differences between a source and a target copy of metadata rows, then turns the
 * resolved rows into database actions. The caller first passes states grouped per table to the
 * public ResolveConflicts, which stamps a ConflictResolutionStatus on each Difference. The
 * Difference objects are the ones each PushRecordState caches, so the stamped statuses stay on the
 * states. GetDatabaseCommandsForMerge then reads those statuses and returns insert, update and
 * delete actions. When rows of the definition table change, it puts a metadata sync action first.
 * The returned actions are not run here; the caller invokes them in list order with a connection
 * and session.
 */
using DataLayer;
using DataLayer.DbMaintenance;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Staging
{
    public class MetaDataConflictResolver
    {
        /// <summary>
        /// Only tables present in sourceToTargetStates are processed; a table that appears only in
        /// targetToCleanStates is ignored.
        /// </summary>
        public static void ResolveConflicts(IEnumerable<PushRecordState> sourceToTargetStates, IEnumerable<PushRecordState> targetToCleanStates,
            IDictionary<string, MetadataMergeOperation> tableMergeOperations)
        {
            // GroupBy yields one group per TableName, so ToDictionary cannot meet a duplicate key
            // here.
            Dictionary<string, IGrouping<string, PushRecordState>> str2TableStates =
                 sourceToTargetStates.GroupBy(s => s.TableName).Select(g => g).ToDictionary(g => g.Key);
            Dictionary<string, IGrouping<string, PushRecordState>> clean2TargetTableStates =
                 targetToCleanStates.GroupBy(s => s.TableName).Select(g => g).ToDictionary(g => g.Key);

            foreach (string table in str2TableStates.Keys)
            {
                // Every table in the source states needs an entry in tableMergeOperations, or the
                // indexer throws KeyNotFoundException.
                var op = tableMergeOperations[table];
                switch (op)
                {
                    case MetadataMergeOperation.Merge:
                        // A table with no target-to-clean states joins against nothing, so every
                        // source diff of that table ends up as UseSourceDeletion.
                        IEnumerable<PushRecordState> target2CleanTableStates = clean2TargetTableStates.ContainsKey(table) ? clean2TargetTableStates[table] : Enumerable.Empty<PushRecordState>();

                        // Differences() returns each state's cached list, so the statuses set in
                        // the private ResolveConflicts change the diffs that
                        // GetDatabaseCommandsForMerge reads later.
                        IEnumerable<Difference> src2TargetDiffs = str2TableStates[table].SelectMany(s => s.Differences(), (s, d) => d);
                        IEnumerable<Difference> target2CleanDiffs = target2CleanTableStates.SelectMany(s => s.Differences(), (s, d) => d);

                        ResolveConflicts(src2TargetDiffs, target2CleanDiffs);
                        break;
                    case MetadataMergeOperation.Overwrite:
                        // Overwrite replaces each state's diffs with one root diff marked
                        // UseSourceChange. That single root diff makes the whole source row win,
                        // and it is the one diff the one-sided branches of
                        // GetDatabaseCommandsForMerge inspect.
                        foreach (PushRecordState state in str2TableStates[table])
                            state.CollapseDiffsToRoot(ConflictResolutionStatus.UseSourceChange);
                        break;
                    default: throw new NotImplementedException();
                }

            }
        }

        public static IEnumerable<Action<IConnection, ISessionContext>> GetDatabaseCommandsForMerge(IEnumerable<PushRecordState> states)
        {
            // Any diff still marked Conflicting stops the whole push before a single action is
            // built.
            if (states.SelectMany(s => s.Differences(), (s, d) => new { s, d }).Where(a => a.d.ConflictResolutionStatus == ConflictResolutionStatus.Conflicting).Select(a => a.d).Any())
                throw new ApplicationException("Cannot push changes with conflicts.");

            List<Action<IConnection, ISessionContext>> dbActions = new List<Action<IConnection, ISessionContext>>();
            List<TableMetaData> newBusinessObjectDefinitions = new List<TableMetaData>();
            List<TableMetaData> deleteBusinessObjectDefinitions = new List<TableMetaData>();
            List<TableMetaData> udpateBusinessObjectDefinitions = new List<TableMetaData>();
            foreach (PushRecordState state in states)
            {
                DataRecord source = state.Source;
                DataRecord target = state.Target;

                // The joins create a DataRecord with a null Record for the side that has no row,
                // so at least one side must hold a record.
                if (source.Record == null && target.Record == null)
                    throw new ApplicationException("Should not get here.");

                if (source.Record == null)
                {
                    // A one-sided row has exactly one root diff, from BuildDefinitionDiffs or
                    // CollapseDiffsToRoot, so only the first diff decides its fate.
                    Difference diff = state.Differences().First();
                    switch (diff.ConflictResolutionStatus)
                    {
                        // For a target-only row, UseTargetChange and UseSourceDeletion both keep
                        // the target row untouched.
                        case ConflictResolutionStatus.UseTargetChange:
                            break;
                        case ConflictResolutionStatus.UseSourceDeletion:
                            break;
                        case ConflictResolutionStatus.UseSourceChange:

                            // Deleted rows of the definition table are also passed to the metadata
                            // sync, so the schema follows the row change.
                            if (target.TableName == "Bradalin_def_tables")
                                deleteBusinessObjectDefinitions.Add((TableMetaData)target.ClrDefinition);

                            dbActions.Add(TableSpecificFunctions.BuildDeleteAction(target));
                            break;
                        case ConflictResolutionStatus.Conflicting:
                            throw new ApplicationException(String.Format("Cannot merge conflict: {0}", diff));
                        default: throw new NotImplementedException();
                    }
                }
                else if (target.Record == null)
                {
                    Difference diff = state.Differences().First();
                    switch (diff.ConflictResolutionStatus)
                    {
                        case ConflictResolutionStatus.UseTargetChange:
                            break;
                        case ConflictResolutionStatus.UseSourceChange:
                        // For a source-only row, both source statuses insert it. A merged
                        // source-only diff gets UseSourceDeletion in the private ResolveConflicts,
                        // so it is inserted too.
                        case ConflictResolutionStatus.UseSourceDeletion:


                            dbActions.Add(TableSpecificFunctions.BuildInsertAction(source));

                            if (target.TableName == "Bradalin_def_tables")
                                newBusinessObjectDefinitions.Add((TableMetaData)source.ClrDefinition);

                            break;
                        case ConflictResolutionStatus.Conflicting:
                            throw new ApplicationException(String.Format("Cannot merge conflict: {0}", diff));
                        default: throw new NotImplementedException();
                    }
                }
                else
                {

                    // When both sides exist, the merged values are written into
                    // target.ClrDefinition, and an update is built for every such pair.
                    IEnumerable<Difference> diff = state.Differences();
                    // A single diff whose accessor has no children covers the whole definition, so
                    // the source definition replaces the target one outright.
                    if (diff.Count() == 1 && diff.First().Accessor.Children.Count() == 0)
                        target.ClrDefinition = source.ClrDefinition;
                    else
                        MetaDataConflicts.MergeDifferencesToTarget(source.ClrDefinition, target.ClrDefinition, state.Differences());

                    dbActions.Add(TableSpecificFunctions.BuildUpdateAction(source, target));

                    if (target.TableName == "Bradalin_def_tables")
                        udpateBusinessObjectDefinitions.Add((TableMetaData)target.ClrDefinition);
                }
            }

            // The sync parameters carry the three definition lists, and any error in the sync
            // throws while warnings do not.
            if (newBusinessObjectDefinitions.Any() || deleteBusinessObjectDefinitions.Any() || udpateBusinessObjectDefinitions.Any())
            {
                DBMaintain.SyncMetaDataParam param = new DBMaintain.SyncMetaDataParam
                {
                    NewBusinessObjectDefinitions = newBusinessObjectDefinitions,
                    DeletedBusinessObjectDefinitions = deleteBusinessObjectDefinitions,
                    UpdatedBusinessObjectDefinitions = udpateBusinessObjectDefinitions,
                    ThrowExceptionOnAnyError = true,
                    ThrowExceptionOnAnyWarning = false,
                    UpdateMetadata = false,
                    UpdateAuditMetadata = false
                };

                // Inserting at index 0 makes the sync run before any row action. The captured
                // param only receives its connection and session when the action is invoked.
                dbActions.Insert(0, (connection, context) =>
                {
                    param.Connection = connection;
                    param.SessionContext = context;

                    DBMaintain.FullSyncMetaData(param);
                });

            }

            return dbActions;
        }

        private static void ResolveConflicts(IEnumerable<Difference> sourceToTargetDiffs, IEnumerable<Difference> targetToCleanDiffs)
        {
            // Source diffs are matched to target-to-clean diffs by accessor path. For example,
            // source paths A and B against target-to-clean path B mark B as UseTargetChange and A
            // as UseSourceDeletion. After this, no diff of the table is left Conflicting.
            List<Difference> commonDiffs = sourceToTargetDiffs.Join(targetToCleanDiffs, s => s.Accessor.GetPath(), t => t.Accessor.GetPath(), (s, t) => s).ToList();

            string[] collidingDiffPaths = commonDiffs.Select(d => d.Accessor.GetPath()).ToArray();
            List<Difference> uniqueDiffs = sourceToTargetDiffs.Where(s => !collidingDiffPaths.Contains(s.Accessor.GetPath())).ToList();

            // A path matched by several target-to-clean diffs appears repeatedly in commonDiffs,
            // but it only receives the same status again.
            commonDiffs.ForEach(d => d.ConflictResolutionStatus = ConflictResolutionStatus.UseTargetChange);
            uniqueDiffs.ForEach(d => d.ConflictResolutionStatus = ConflictResolutionStatus.UseSourceDeletion);
        }

    }
}

/*
 * Records metadata and data changes in a change-log table, and reads those records back to build
 * package exports. Each record links to a transaction row, which stores revision, user, source and
 * project, and is inserted by GetNextChangeLogTxId. Callers fill ChangeLogState objects with the
 * old XML before a save and the new XML after it; LogChangeLogInternal then diffs them and writes
 * rows through Log. CompactChangeLog later merges runs of redundant records into a separate
 * compact table. GetCompactedPackageChangeItems uses those merged diffs in place of the records
 * they cover. Session-context additional data supplies the source, project, publish flag and patch
 * context that every logging path reads.
 */
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using static DataLayer.QuerySyntax;
using SaaS.Shared.Cache.MemoryCacheProvider;
using SaaS.Shared.Extensions;
using SaaS.StandardizedMetadata;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DataLayer
{
    /// <summary>
    /// All members are static and keep no state between calls; per-call context comes from the
    /// session context's additional data and from the database.
    /// </summary>
    public class ChangeLogger
    {
        /// <summary>
        /// Project id written to the transaction row when the session's additional data has no
        /// ProjId entry.
        /// </summary>
        public static readonly string DefaultProjId = "8ECC68C5794C442180CDC456DBD6AA67";
        /// <summary>
        /// The constants below are keys into the session context's additional data, or values of
        /// the Source entry; GetSourceInfoFromSessionContext reads them.
        /// </summary>
        public static readonly string ProjId = "ProjId";
        public static readonly string Source = "Source";
        public static readonly string SourceChangeId = "SourceChangeId";
        public static readonly string SourceSequences = "SourceSequences";
        public static readonly string TxId = "TxId";
        /// <summary>
        /// When Source equals this value or MctMigration, GetSourceInfoFromSessionContext forces
        /// ToPublish to false, whatever the other flags say.
        /// </summary>
        public static readonly string ReleaseUpgrade = "ReleaseUpgrade";
        public static readonly string MctMigration = "MCTMigration";
        public static readonly string OpsConsole = "OpsConsole";
        public static readonly string AdminUi = "AdminUI";
        public static readonly string MetadataValidator = "MetadataValidator";
        /// <summary>
        /// ToPublish is parsed with bool.Parse, while NotToPublish is cast straight to bool, so the
        /// two entries need different value types in the additional data.
        /// </summary>
        public static readonly string ToPublish = "ToPublish";
        public static readonly string NotToPublish = "NotToPublish";

        /// <summary>
        /// The PatchContext entry holds either PatchContextValidate or PatchContextApply; Apply is
        /// the default when the entry is absent.
        /// </summary>
        public static readonly string PatchContext = "PatchContext";
        public static readonly string PatchContextValidate = "PatchContextValidate";
        public static readonly string PatchContextApply = "PatchContextApply";
        /// <summary>
        /// Key of the object that GetPatchSqlSchemaObjectState returns when the patch context is
        /// Validate.
        /// </summary>
        public static readonly string PatchSqlSchemaObjectState = "PatchSqlSchemaObjectState";

        /// <summary>
        /// Key of the package name that GetNextChangeLogTxId stores on the transaction row when the
        /// patch context is Apply.
        /// </summary>
        public static readonly string PatchName = "PatchName";

        /// <summary>
        /// Writes one change-log row from a ChangeLog; every other logging path in this class ends
        /// here.
        /// </summary>
        public static void Log(IConnection conn, ChangeLog item)
        {
            // Simulated connections write nothing, so dry runs leave the change log unchanged.
            if (conn.Mode == ExecutionMode.Simulated)
                return;

            using Insert insert = new Insert("Bradalin_ops_change_log") { Connection = conn };

            insert.SetValue("OperationType", item.OperationType);
            insert.SetValue("ObjectType", item.ObjectType);
            insert.SetValue("BusinessObject", item.BusinessObject);
            insert.SetValue("EntityName", item.EntityName);
            insert.SetValue("OldDefinition", item.OldDefinition);
            insert.SetValue("NewDefinition", item.NewDefinition);
            insert.SetValue("Diff", item.Diff);
            insert.SetValue("SourceChangeId", item.SourceChangeId);

            // SourceSequences is only set when non-empty, so the column keeps its database default
            // (or stays absent from the statement) for ordinary saves.
            var seqs = item.SourceSequences;
            if (!string.IsNullOrEmpty(seqs))
                insert.SetValue("SourceSequences", item.SourceSequences);

            insert.SetValue("ToPublish", item.ToPublish);
            // TxLinkRecId is the id returned by GetNextChangeLogTxId via the session's TxId entry;
            // it is 0 when no transaction row was created.
            insert.SetValue("TxLink_RecId", item.TxLinkRecId);
            insert.SetValue("TxLink_Category", "Bradalin_ops_change_log_txid");
            // The timestamp is taken in UTC at write time, not from the ChangeLog item.
            insert.SetValue("OperationDateTime", DateTime.UtcNow);

            insert.Execute();
        }

        /// <summary>
        /// Logs deletion of a metadata object: it converts the native object to the standard XML
        /// form and diffs an empty container against the old one.
        /// </summary>
        public static void LogMetadataDelete(string id, object oldMetadata, ISessionContext sessionContext, IConnection connection)
        {
            XElement oldMetadataElem = MetadataStandardizer.NativeToStandard(oldMetadata);
            // The diff compares two containers named after the pluralized element name, with the
            // object as the only child on the old side and nothing on the new side.
            string oldMetadataElemName = oldMetadataElem.Name.ToString().Pluralize();

            // "empty" MO or BO
            XElement oldMetadataTopElem = new XElement(oldMetadataElemName, oldMetadataElem);
            XElement newMetadataTopElem = new XElement(oldMetadataElemName);
            string oldDefinitionString = oldMetadataElem.ToString(); // XML without the temp "MetadataObjects" top element.
            // Compare is called on the new (empty) side with the old side as argument, the same
            // direction used in GetChangeLogDiff and LogChangeLogInternal.
            XElement compareResultElem = newMetadataTopElem.Compare(oldMetadataTopElem);

            // The business object name is read from the wrapped element, not from the bare one.
            string businessObjectName = oldMetadataTopElem.ReadBusinessObject();

            SourceInfo sourceInfo = GetSourceInfoFromSessionContext(sessionContext);

            // The row is marked "D" with an empty NewDefinition, and its publish flag and
            // transaction link come from the session context.
            ChangeLog toSave = new ChangeLog
            {
                OperationType = "D",
                ObjectType = oldMetadataElem.Name.ToString(),
                EntityName = id,
                OldDefinition = oldDefinitionString,
                NewDefinition = "",
                Diff = compareResultElem.ToString(),
                SourceChangeId = sourceInfo.SourceChangeId,
                ToPublish = sourceInfo.ToPublish,
                ParentEntityName = null,
                BusinessObject = businessObjectName,
                TxLinkRecId = sourceInfo.TxId
            };

            Log(connection, toSave);
        }

        /// <summary>
        /// Builds a display entity name that is at most 255 characters long.
        /// </summary>
        private static string GetEntityNameForLog(string entityName, string parentEntityName)
        {
            string result = entityName;
            // The parent is appended only when the entity name does not already begin with it. A
            // trailing '#' on the parent is ignored for this check. Example: entity "Name" with
            // parent "Employee#" gives "Name (Employee#)", while entity "Employee.Name" with the
            // same parent stays unchanged.
            if (!string.IsNullOrEmpty(parentEntityName) && !entityName.StartsWith(parentEntityName.TrimEnd('#')))
            {
                string identifiedByParent = GetObjectIdentifyingSuffix(parentEntityName);
                result = entityName + identifiedByParent;
            }

            // Results longer than 255 characters are cut to their first 255 characters.
            if (result.Length <= 255)
                return result;
            return result.Substring(0, 255);
        }

        /// <summary>
        /// Wraps the parent reference in " (" and ")" with a leading space, e.g. "Employee#"
        /// becomes " (Employee#)".
        /// </summary>
        static string GetObjectIdentifyingSuffix(string parentObjectRef)
        {
            return " (" + parentObjectRef + ")";
        }

        /// <summary>
        /// Chooses between raw per-record diffs and diffs where compacted runs replace the records
        /// they cover; both return an "Updates" root element.
        /// </summary>
        public static XElement GetPackageChangeItems(IConnection conn, string packageId, bool toCompact)
        {
            if (toCompact)
                return GetCompactedPackageChangeItems(conn, packageId);
            
            return GetOriginalPackageChangeItems(conn, packageId);
        }

        /// <summary>
        /// Returns the diff XML of every published change-log row whose transaction belongs to the
        /// package, in RecId order.
        /// </summary>
        public static XElement GetOriginalPackageChangeItems(IConnection conn, string packageId)
        {
            XElement result = new XElement("Updates");
            using Query query = new Query { Connection = conn };
            query.AddTable(new Table("Bradalin_ops_change_log", "c"));
            // The change log is joined to its transaction row, and that row to the package-item
            // table, whose TxId column links a transaction to a package.
            query.AddJoin("c", new Table("Bradalin_ops_change_log_txid", "t"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["c.TxLink_RecId"]);
            query.AddJoin("t", new Table("Bradalin_ops_package_item", "a"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["a.TxId"]);
            query.AddWhere(r => r.tf["a.PackageId"] == packageId && r.tf["c.ToPublish"] == 1);
            query.AddFields("c.RecId", "c.Diff", "t.DbRevision");
            query.AddOrderBy(r => r.tf["c.RecId"]);

            foreach (Record r in query)
            {
                string seq = r.tf["c.RecId"].GetValue().ToString();
                string diff = r.tf["c.Diff"].FetchString();

                // Rows whose diff is empty or exactly "na" are skipped; any other diff must be
                // well-formed XML, or XElement.Parse throws and the whole call fails.
                if (!string.IsNullOrEmpty(diff) && !string.Equals("na", diff))
                {
                    XElement diffElems = XElement.Parse(diff, LoadOptions.PreserveWhitespace);
                    string dbRevision = r.tf["t.DbRevision"].GetValue().ToString();
                    // Each diff root receives the change-log RecId as Seq and the transaction's
                    // DbRevision, so the caller can order and version the updates.
                    diffElems.Add(new XAttribute("Seq", seq)); // Seq required as parent node not being outputted.
                    diffElems.Add(new XAttribute("DbRevision", dbRevision));
                    result.Add(diffElems);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the package update list like GetOriginalPackageChangeItems, but uses merged diffs
        /// from the compact table wherever a compacted run lies entirely inside the package.
        /// </summary>
        public static XElement GetCompactedPackageChangeItems(IConnection conn, string packageId)
        {
            XElement result = new XElement("Updates");
            // exportSet is filled by FindOriginalPackageItems with every RecId in the package, and
            // SubstituteByCompactedChangeLog then removes the RecIds that a run covers.
            HashSet<int> exportSet = new HashSet<int>();
            List<ChangeLog> changeLogs = FindOriginalPackageItems(conn, packageId, exportSet);
            if (!changeLogs.Any())
                return result;

            // compactItems maps a run's start RecId to its merged diff; substituteSet collects the
            // starts whose run was accepted.
            Dictionary<int, ChangeLog> compactItems = FindCompactedPackageItems(conn, packageId);
            HashSet<int> substituteSet = new HashSet<int>();
            SubstituteByCompactedChangeLog(compactItems, exportSet, substituteSet);

            foreach (ChangeLog changeLog in changeLogs)
            {
                if (exportSet.Contains(changeLog.RecId))
                {
                    // In the ChangeLog objects built here, TxLinkCategory holds the RecId as text
                    // (or ForSequences for compact rows) and ParentEntityName holds DbRevision. So
                    // Seq gets the RecId, and DbRevision gets the revision.
                    string seq = changeLog.TxLinkCategory;
                    string parentEntityName = changeLog.ParentEntityName;
                    string diff = changeLog.Diff;
                    string dbRevision = changeLog.TxLinkCategory;

                    // If it is in substitute set, get the diff from the corresponding substitute in compacted items.
                    if (substituteSet.Contains(changeLog.RecId))
                    {
                        ChangeLog compactedChangeLog = compactItems[changeLog.RecId];
                        dbRevision = compactedChangeLog.TxLinkCategory;
                        diff = compactedChangeLog.Diff;
                    }

                    // For rows that are not run starts, the "For" attribute carries the row's own
                    // RecId.
                    if (!string.IsNullOrEmpty(diff))
                    {
                        // The null checks on OldDefinition and NewDefinition are made on the
                        // ChangeLog built by FindOriginalPackageItems.
                        if (changeLog.OldDefinition != null || changeLog.NewDefinition != null ||
                            !string.Equals("na", changeLog.Diff))
                        {
                            XElement diffElems = XElement.Parse(diff, LoadOptions.PreserveWhitespace);
                            diffElems.Add(new XAttribute("Seq", seq)); // Seq required as parent node not being outputted.
                            diffElems.Add(new XAttribute("For", dbRevision));
                            diffElems.Add(new XAttribute("DbRevision", parentEntityName));
                            result.Add(diffElems);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Accepts a compacted run only when every RecId in its ForSequences is in the package
        /// export set. Example: exportSet {10,11,14,20} and a run "10,11,14" put 10 into
        /// substituteSet and leave exportSet as {10,20}.
        /// </summary>
        private static void SubstituteByCompactedChangeLog(Dictionary<int, ChangeLog> compactItems, HashSet<int> exportSet, HashSet<int> substituteSet)
        {
            // If all the recIds in compacted txnLink is in exported changelog diff set, it is being compacted.
            // Then use corresponding diff and remove the txnLink recId's in the exported changelog diff.
            foreach (ChangeLog changeLog in compactItems.Values)
            {
                int recId = changeLog.RecId;
                // ForSequences must be a comma-separated list of integers; int.Parse throws on any
                // other entry.
                IEnumerable<int> useSeqIn = changeLog.TxLinkCategory.Split(',').Select(r => int.Parse(r)).ToArray();
                bool toSubstitute = true;
                foreach (int txnLink in useSeqIn)
                {
                    if (!exportSet.Contains(txnLink))
                    {
                        toSubstitute = false;
                        break;
                    }
                }

                // A run with any member outside the package is ignored entirely, so partial runs
                // never replace the records they cover.
                if (toSubstitute)
                {
                    substituteSet.Add(recId);
                    foreach (int txnLink in useSeqIn)
                    {
                        // The start RecId stays in exportSet, because it is the row that will
                        // carry the merged diff.
                        if (txnLink != recId)
                            exportSet.Remove(txnLink);
                    }
                }
            }
        }

        /// <summary>
        /// Loads every published change-log row of the package in RecId order and adds each RecId
        /// to exportSet as a side effect.
        /// </summary>
        private static List<ChangeLog> FindOriginalPackageItems(IConnection conn, string packageId, HashSet<int> exportSet)
        {
            List<ChangeLog> result;
            using Query query = new Query { Connection = conn };
            query.AddTable(new Table("Bradalin_ops_change_log", "c"));
            query.AddJoin("c", new Table("Bradalin_ops_change_log_txid", "t"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["c.TxLink_RecId"]);
            query.AddJoin("t", new Table("Bradalin_ops_package_item", "a"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["a.TxId"]);
            query.AddWhere(r => r.tf["a.PackageId"] == packageId && r.tf["c.ToPublish"] == 1);
            query.AddFields("c.RecId", "c.Diff", "t.DbRevision");
            query.AddOrderBy(r => r.tf["c.RecId"]);

            result = new List<ChangeLog>();
            foreach (Record r in query)
            {
                // A null RecId becomes 0 through GetValueOrDefault.
                int recId = (int)r.tf["c.RecId"].FetchLong().GetValueOrDefault();
                string diff = r.tf["c.Diff"].GetValue().ToString();
                string dbRevision = r.tf["t.DbRevision"].GetValue().ToString();

                // The ChangeLog fields are reused here: ParentEntityName carries the DbRevision
                // and TxLinkCategory carries the RecId as text.
                ChangeLog item = new ChangeLog
                {
                    RecId = recId,
                    Diff = diff,
                    ParentEntityName = dbRevision,
                    TxLinkCategory = recId.ToString()
                };

                exportSet.Add(recId);

                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Loads the compact-table rows whose StartSequence is a published change-log row of the
        /// package, keyed by StartSequence.
        /// </summary>
        private static Dictionary<int, ChangeLog> FindCompactedPackageItems(IConnection conn, string packageId)
        {
            Dictionary<int, ChangeLog> compactedSet;
            using Query query = new Query { Connection = conn };
            query.AddTable(new Table("Bradalin_ops_change_log", "c"));
            query.AddJoin("c", new Table("Bradalin_ops_change_log_txid", "t"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["c.TxLink_RecId"]);
            query.AddJoin("t", new Table("Bradalin_ops_package_item", "a"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["a.TxId"]);
            // The inner join on StartSequence means only runs that start inside the package are
            // returned; runs that start elsewhere never appear.
            query.AddJoin("c", new Table("Bradalin_ops_change_log_compact", "p"), QueryJoinKind.Inner, r => r.tf["c.RecId"] == r.tf["p.StartSequence"]);
            query.AddWhere(r => r.tf["a.PackageId"] == packageId && r.tf["c.ToPublish"] == 1);
            query.AddFields("p.StartSequence", "p.Diff", "t.DbRevision", "p.ForSequences");
            query.AddOrderBy(r => r.tf["p.StartSequence"]);

            compactedSet = new Dictionary<int, ChangeLog>();
            foreach (Record r in query)
            {
                int recId = (int)r.tf["p.StartSequence"].FetchLong().GetValueOrDefault();
                string diff = r.tf["p.Diff"].GetValue().ToString();
                string dbRevision = r.tf["t.DbRevision"].GetValue().ToString();
                string forSequences = r.tf["p.ForSequences"].GetValue().ToString();

                // Again ParentEntityName carries DbRevision and TxLinkCategory carries the
                // ForSequences list.
                ChangeLog item = new ChangeLog
                {
                    RecId = recId,
                    Diff = diff,
                    ParentEntityName = dbRevision,
                    TxLinkCategory = forSequences
                };

                // Dictionary.Add throws if two compact rows share a StartSequence.
                compactedSet.Add(recId, item);
            }

            return compactedSet;
        }

        /// <summary>
        /// Returns the highest StartSequence already in the compact table, from which the next
        /// compaction pass starts reading.
        /// </summary>
        private static int FindFirstSequenceToStart(IConnection connection)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"select max(StartSequence) from Bradalin_ops_change_log_compact";

            // Any failure, including a result that int.Parse cannot read, falls back to 0, so
            // compaction then scans the change log from the beginning.
            try
            {
                int value = int.Parse(cmd.ExecuteScalar().ToString());
                cmd.Dispose();
                return value;
            }
            catch (Exception)
            {
                cmd.Dispose();
                return 0;
            }
        }

        /// <summary>
        /// Loads published change-log rows with RecId at or above startRecId, in RecId order, as
        /// candidates for compaction.
        /// </summary>
        private static List<ChangeLog> ReadChangeLogsToCompact(IConnection connection, int startRecId)
        {
            using Query q = new Query { Connection = connection };
            q.AddTable(new Table("Bradalin_ops_change_log", "c"));
            q.AddJoin("c", new Table("Bradalin_ops_change_log_txid", "t"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["c.TxLink_RecId"]);
            // The comparison is >=, not >, so the run that starts at the previous maximum is read
            // again and can be extended; WriteCompactToDatabase then updates that run's existing
            // row.
            q.AddWhere(r => r.tf["c.ToPublish"] == 1 && r.tf["c.RecId"] >= startRecId);
            q.AddFields("c.RecId", "c.OperationType", "c.ObjectType", "c.BusinessObject", "c.EntityName", "t.DbRevision", "t.UserId", "c.TxLink_RecId");
            q.AddOrderBy(r => r.tf["c.RecId"]);

            List<ChangeLog> result = new List<ChangeLog>();
            foreach (Record r in q)
            {
                int recId = (int)r.tf["c.RecId"].FetchLong().GetValueOrDefault();
                string sRev = r.tf["t.DbRevision"].FetchString();
                int rev = 0;
                // A DbRevision that does not parse leaves rev at 0, so the row is dropped by the
                // revision threshold below.
                int.TryParse(sRev, out rev);

                if (rev >= 633)
                {
                    // The fields are reused again: ParentEntityName holds DbRevision and
                    // TxLinkCategory holds the transaction's UserId, which
                    // WhatToDoWithNextChangeLog compares.
                    ChangeLog changeLog = new ChangeLog
                    {
                        RecId = recId,
                        OperationType = (string)r.tf["c.OperationType"],
                        ObjectType = (string)r.tf["c.ObjectType"],
                        BusinessObject = (string)r.tf["c.BusinessObject"],
                        EntityName = (string)r.tf["c.EntityName"],
                        ToPublish = true,
                        TxLinkRecId = (int)r.tf["c.TxLink_RecId"].FetchLong().GetValueOrDefault(),
                        ParentEntityName = (string)r.tf["t.DbRevision"],
                        TxLinkCategory = (string)r.tf["t.UserId"]
                    };

                    result.Add(changeLog);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the RecIds of all rows whose transaction has more than one row in the list; such
        /// rows are never compacted. Example: TxLinkRecIds [5,5,6,7,7] for RecIds [1,2,3,4,5] give
        /// {1,2,4,5}, since the row of transaction 6 stands alone.
        /// </summary>
        private static HashSet<int> FindTxSharedChanges(List<ChangeLog> changeLogs)
        {
            // Since changelogs from a transaction are ordered in the list, if two changelogs are next to each other,
            // they are in the same transaction.
            HashSet<int> sharedTxChanges = new HashSet<int>();
            int txChangesCount = changeLogs.Count;
            int j = 0;
            // j is moved forward by the inner loop, so each run of equal TxLinkRecId is scanned
            // once and the outer loop resumes at the first row of the next transaction.
            while (j < txChangesCount - 1)
            {
                ChangeLog me = changeLogs[j];
                bool thereIsShared = false;
                for (int i = j + 1; i < txChangesCount; i++)
                {
                    j = i;  // the outer loop resumes from here
                    ChangeLog next = changeLogs[i];
                    if (me.TxLinkRecId !=  next.TxLinkRecId)
                    {
                        break;
                    }
                    thereIsShared = true;
                    sharedTxChanges.Add(next.RecId);
                }
                // The run's first row is added only after the inner loop has found at least one
                // more row from the same transaction.
                if (thereIsShared)
                {
                    sharedTxChanges.Add(me.RecId);
                }
            }
            return sharedTxChanges;
        }

        /// <summary>
        /// Groups consecutive redundant rows under the RecId of the first row in each group. The
        /// result maps a start RecId to the following RecIds it absorbs, in list order.
        /// </summary>
        private static Dictionary<int, List<int>> CalculateWhatToCompact(List<ChangeLog> changeLogs, HashSet<int> sharedTxChanges)
        {
            Dictionary<int, List<int>> toCompact = new Dictionary<int, List<int>>();
            int i = 0;

            HashSet<int> processed = new HashSet<int>();
            int changeLogsCount = changeLogs.Count;
            // The last row is never used as a start, since there is nothing after it to absorb.
            while (i < changeLogsCount - 1)
            {
                ChangeLog me = changeLogs[i];
                // Rows that were absorbed or that share a transaction are skipped as starting
                // points.
                if (processed.Contains(me.RecId) || sharedTxChanges.Contains(me.RecId))
                {
                    i++;
                    continue;
                }

                processed.Add(me.RecId);

                // Every candidate is compared with the start row, not with the previous candidate.
                // Example: 10 U X, 11 U X, 12 U Y gives {10:[11]}, because 12 differs from 10 and
                // stops the scan.
                for (int j = i + 1; j < changeLogsCount; j++)
                {
                    ChangeLog next = changeLogs[j];

                    // A row from a multi-row transaction ends the scan, so no group spans across
                    // it.
                    if (sharedTxChanges.Contains(next.RecId))
                        break;

                    // The helper returns 0 or -1 only; 0 absorbs the row and -1 ends the scan.
                    int thingsToDoWithNext = WhatToDoWithNextChangeLog(me, next);

                    if (thingsToDoWithNext == 0)
                    {
                        // same: compact this "next" changelog is essentially redundant.
                        processed.Add(next.RecId);  // so it wont get procesed as starting point later on.

                        List<int> seqs;
                        if (!toCompact.TryGetValue(me.RecId, out seqs))
                        {
                            seqs = new List<int>();
                            toCompact.Add(me.RecId, seqs);
                        }
                        seqs.Add(next.RecId);
                    }
                    else if (thingsToDoWithNext == -1)
                    {
                        // stop comparing changeLog because "next" is too different to compress.
                        break;
                    }
                }

                i++;
            }

            return toCompact;
        }

        /// <summary>
        /// Decides whether next repeats me. Here ParentEntityName holds DbRevision and
        /// TxLinkCategory holds UserId, as set in ReadChangeLogsToCompact.
        /// </summary>
        private static int WhatToDoWithNextChangeLog(ChangeLog me, ChangeLog next)
        {
            // Only diffs of the same revision can be compared.
            // Only diffs of the same user are compacted.
            if (me.ParentEntityName != next.ParentEntityName)
                return -1;

            if (me.TxLinkCategory != next.TxLinkCategory)
                return -1;

            // Only changes to the same object type, business object and entity can be merged.
            if (me.ObjectType == next.ObjectType && me.BusinessObject == next.BusinessObject && me.EntityName == next.EntityName )
            {
                // Two changes with the same operation type merge; the merged diff later runs from
                // the start row's old definition to the last row's new definition.
                if (me.OperationType == next.OperationType)
                    return 0;   // compact

                // A create followed by a delete merges as well, except for objects of type
                // "BusinessObject". Any other change of operation type stops the scan.
                if (me.OperationType == "C" && next.OperationType == "D" && me.ObjectType != "BusinessObject")
                {
                    return 0;   // compact!
                }
                else
                {
                    return -1;   // stop comparing this projinfo
                }
            }
            else
            {
                return -1;   // stop comparing because change is across tables
            }
        }

        /// <summary>
        /// Builds one compact record per group: the merged diff, and the start plus member RecIds
        /// as a comma-separated list.
        /// </summary>
        private static List<ChangeLogCompact> ComputeCompactedChangeLogs(IConnection connection, Dictionary<int, List<int>> toCompact)
        {
            List<ChangeLogCompact> result = new List<ChangeLogCompact>();
            if (toCompact.Count == 0)
            {
                return result;
            }

            // Since toCompact is a dictionary of recId of changelogs having list of recId to compact into them. So the .Keys will be a changeLog to compact.
            foreach (int startRecId in toCompact.Keys)
            {
                List<int> seqs = toCompact[startRecId];
                // all seqs are sorted because of where they are written to toCompact. So last in seqs is the last in the group to be compacted. 
                int endRecId = seqs[seqs.Count - 1];
                StringBuilder sb = new StringBuilder();
                // Example: start 10 with members [11,14] gives ForSequences "10,11,14" and a diff
                // from row 10's OldDefinition to row 14's NewDefinition.
                sb.Append(startRecId);
                foreach (int sqi in seqs)
                {
                    sb.Append(",").Append(sqi);
                }

                string compactedDiff = GetCompactedDiff(connection, startRecId, endRecId);

                var compact = new ChangeLogCompact
                {
                    StartSequence = startRecId,
                    ForSequences = sb.ToString(),
                    Diff = compactedDiff
                };

                result.Add(compact);
            }

            return result;
        }

        /// <summary>
        /// Diffs the start row's old definition against the end row's new definition, each read
        /// with its own query.
        /// </summary>
        private static string GetCompactedDiff(IConnection connection, int startRecId, int endRecId)
        {
            string startOldDef = GetChangeLogXmlDefinition(connection, true, startRecId);
            string endNewDef = GetChangeLogXmlDefinition(connection, false, endRecId);

            string result = GetChangeLogDiff(startOldDef, endNewDef);
            return result;
        }

        /// <summary>
        /// Produces the diff text between two stored definitions, wrapping each in a container
        /// named after the pluralized root element.
        /// </summary>
        private static string GetChangeLogDiff(string oldDefinitionString, string newDefinitionString)
        {
            // When both sides are null or empty the result is an empty string, with no diff
            // element.
            if (string.IsNullOrEmpty(oldDefinitionString) && string.IsNullOrEmpty(newDefinitionString))
                return "";

            XElement oldDefinitionElement = null;
            XElement newDefinitionElement = null;
            string definitionTopElemName = "";

            if (!string.IsNullOrEmpty(oldDefinitionString))
            {
                XElement def = XElement.Parse(oldDefinitionString, LoadOptions.PreserveWhitespace);
                // The container name comes from the old side when it exists, otherwise from the
                // new side, so both containers always share one name.
                definitionTopElemName = def.Name.ToString().Pluralize();
                oldDefinitionElement = new XElement(definitionTopElemName, def);
            }
            if (!string.IsNullOrEmpty(newDefinitionString))
            {
                XElement def = XElement.Parse(newDefinitionString, LoadOptions.PreserveWhitespace);
                if (string.IsNullOrEmpty(definitionTopElemName))
                    definitionTopElemName = def.Name.ToString().Pluralize();
                newDefinitionElement = new XElement(definitionTopElemName, def);
            }

            // A missing side becomes an empty container, so a create diffs against nothing and a
            // delete diffs to nothing.
            if (oldDefinitionElement == null)
                oldDefinitionElement = new XElement(definitionTopElemName);

            if (newDefinitionElement == null)
                newDefinitionElement = new XElement(definitionTopElemName);


            // A null Compare result becomes an empty string.
            var result = newDefinitionElement.Compare(oldDefinitionElement);
            if (result != null)
            {
                return result.ToString();
            }
            return "";
        }

        /// <summary>
        /// Reads either OldDefinition or NewDefinition of one change-log row; it returns null when
        /// no row has that RecId.
        /// </summary>
        private static string GetChangeLogXmlDefinition(IConnection connection, bool isOldDefinition, int recId)
        {
            using var q = new Query { Connection = connection };
            q.AddTable(new Table("Bradalin_ops_change_log", "c"));

            q.AddWhere(r => r.tf["c.RecId"] == recId);
            q.AddFields(isOldDefinition ? "c.OldDefinition" : "c.NewDefinition");

            string result = q.Select(r => isOldDefinition ? r.tf["c.OldDefinition"].GetString() : r.tf["c.NewDefinition"].GetString()).FirstOrDefault();

            q.Dispose();
            return result;
        }

        /// <summary>
        /// Writes the computed runs in one transaction: the run that starts at the previous maximum
        /// StartSequence overwrites its existing row, and every other run is inserted as a new row.
        /// </summary>
        private static void WriteCompactToDatabase(IConnection connection, List<ChangeLogCompact> compactedChangeLogs, int startRecId, string loginId)
        {
            ITransaction transaction = connection.StartTransaction();
            try
            {
                // All rows in one pass share one timestamp.
                DateTime now = DateTime.UtcNow; // To make sure all records have the exact same time.

                foreach (var compact in compactedChangeLogs)
                {
                    // Only a run starting at startRecId can already exist, because
                    // ReadChangeLogsToCompact reads from that RecId onward.
                    if (compact.StartSequence == startRecId)
                    {
                        // did not compact to a new record, update the existing.
                        using Update update = new Update("Bradalin_ops_change_log_compact") { Connection = connection };
                        update.SetValue("Diff", compact.Diff);
                        update.SetValue("ForSequences", compact.ForSequences);
                        update.SetValue("LastModDateTime", now);
                        update.SetValue("LastModBy", loginId);
                        update.AddWhere(r => r.tf["StartSequence"] == startRecId);
                        update.Execute();
                    }
                    else
                    {
                        using Insert insert = new Insert("Bradalin_ops_change_log_compact") { Connection = connection };
                        insert.SetValue("RecId", ODB.NewGuid());
                        insert.SetValue("CreatedDateTime", now);
                        insert.SetValue("LastModDateTime", now);
                        insert.SetValue("CreatedBy", loginId);
                        insert.SetValue("LastModBy", loginId);
                        // New compact rows are flagged ReadOnly and get a fresh id from
                        // ODB.NewGuid.
                        insert.SetValue("ReadOnly", true);

                        insert.SetValue("StartSequence", compact.StartSequence);
                        insert.SetValue("Diff", compact.Diff);
                        insert.SetValue("ForSequences", compact.ForSequences);

                        insert.Execute();
                    }
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any failure rolls back the whole pass and throws a new Exception carrying only
                // the original message.
                transaction.Rollback();
                throw new Exception($"Compacting transaction set ran into error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns (ObjectType, ObjectId, Include) for each mapping row of a full package, highest
        /// RelativeOrder first.
        /// </summary>
        public static List<Tuple<string, string, string>> GetFullPackageItemsReverseOrdered(IConnection conn, string packageId)
        {
            using Query query = new Query { Connection = conn };
            query.AddTable(new Table("Bradalin_ops_full_package_mapping", "c"));
            query.AddWhere(r => r.tf["c.PackageLink_RecID"] == packageId);
            query.AddFields("c.ObjectType", "c.ObjectId", "c.Include");
            query.AddOrderBy(r => r.tf["c.RelativeOrder"], OrderByDirection.Descending);

            List<Tuple<string, string, string>> result = new List<Tuple<string, string, string>>();
            foreach (Record r in query)
            {
                string objectType = r.tf["c.ObjectType"].FetchString();
                string objectId = r.tf["c.ObjectId"].FetchString();
                string include = r.tf["c.Include"].FetchString();
                result.Add(Tuple.Create(objectType, objectId, include));
            }

            return result;
        }

        /// <summary>
        /// Runs one compaction pass. It finds where the last pass ended, reads later published
        /// rows, excludes rows from multi-row transactions, groups redundant rows, computes merged
        /// diffs and writes them.
        /// </summary>
        public static void CompactChangeLog(IConnection connection, string loginId)
        {
            int startRecId = FindFirstSequenceToStart(connection); // the max position that had been compacted

            List<ChangeLog> changeLogsToCompact = ReadChangeLogsToCompact(connection, startRecId);
            // An empty candidate list ends the pass without opening a transaction.
            if (!changeLogsToCompact.Any())
                return;

            // Search changelogs of the same transaction.
            // Changelogs of a transaction are consecutive in the list returned.
            HashSet<int> sharedTxChanges = FindTxSharedChanges(changeLogsToCompact);

            // Shared-transaction detection must run first, because CalculateWhatToCompact uses its
            // result both to skip starts and to end scans.
            Dictionary<int, List<int>> toCompact = CalculateWhatToCompact(changeLogsToCompact, sharedTxChanges);

            if (toCompact.Count > 0)
            {
                List<ChangeLogCompact> compactedChangeLogs = ComputeCompactedChangeLogs(connection, toCompact);
                WriteCompactToDatabase(connection, compactedChangeLogs, startRecId, loginId);
            }
        }

        /// <summary>
        /// Recomputes the stored diff of each listed change-log row from its stored old and new
        /// definitions, and rewrites the row only when the diff text changes.
        /// </summary>
        public static void ReComputeChangeLog(IConnection connection, IEnumerable<string> recIdList)
        {
            foreach (var guid in recIdList)
            {
                using Query dgetQuery = new Query { Connection = connection };
                dgetQuery.AddTable(new Table("Bradalin_ops_change_log", "c"));
                dgetQuery.AddWhere(r => r.tf["c.RecId"] == guid);
                dgetQuery.AddFields("c.OldDefinition", "c.NewDefinition", "c.Diff", "c.OperationType");
                foreach (Record r in dgetQuery)
                {
                    string oldDefinition = r.tf["c.OldDefinition"].FetchString();
                    string newDefinition = r.tf["c.NewDefinition"].FetchString();
                    string diff = r.tf["c.Diff"].FetchString();
                    string operationType = r.tf["c.OperationType"].FetchString();
                    string newDiff = GetChangeLogDiff(oldDefinition, newDefinition);

                    // Rows whose recomputed diff equals the stored one are left untouched,
                    // operation type included.
                    if (diff == newDiff)
                        continue;

                    // A missing old definition marks the row as a create, a missing new one as a
                    // delete; when both are missing the later check wins and the row becomes "D".
                    if (string.IsNullOrEmpty(oldDefinition))
                    {
                        operationType = "C";
                    }

                    if (string.IsNullOrEmpty(newDefinition))
                    {
                        operationType = "D";
                    }

                    using Update updtt = new Update("Bradalin_ops_change_log") { Connection = connection };
                    updtt.SetValue("Diff", newDiff);
                    updtt.SetValue("OperationType", operationType);
                    updtt.AddWhere(u => u.tf["RecId"] == guid);
                    updtt.Execute();
                }
            }
        }

        /// <summary>
        /// Returns the package with the given RecId, built from the first matching row, or null
        /// when none matches.
        /// </summary>
        public static AdminPackage GetPackage(IConnection conn, string packageId)
        {
            using Query query = new Query { Connection = conn };
            query.AddTable("Bradalin_ops_package");
            query.AddFields("RecId", "Name", "IsOpen", "Description", "Type", "AttachmentId", "ParentLink_RecID", "ParentLink_Category", "Predicate");
            query.AddWhere(r => r.tf["RecId"] == packageId);

            foreach (Record r in query)
            {
                AdminPackage result = new AdminPackage
                {
                    RecId = r.tf["RecId"].FetchString(),
                    Name = r.tf["Name"].FetchString(),
                    Description = r.tf["Description"].FetchString(),
                    IsOpen = r.tf["IsOpen"].FetchBool().GetValueOrDefault(),
                    Type = r.tf["Type"].FetchString(),
                    AttachmentId = r.tf["AttachmentId"].FetchString(),
                    ParentLinkRecId = r.tf["ParentLink_RecID"].FetchString(),
                    ParentLinkCategory = r.tf["ParentLink_Category"].FetchString(),
                    Predicate = r.tf["Predicate"].FetchString()
                };

                return result;
            }

            return null;
        }

        /// <summary>
        /// Returns the sub-packages linked to a master package through the mapping table, ordered
        /// by RelativeOrder ascending.
        /// </summary>
        public static List<AdminPackage> GetSubPackagesInOrder(IConnection conn, string packageId)
        {
            List<AdminPackage> result = new List<AdminPackage>();
            using Query query = new Query { Connection = conn };
            query.AddTable(new Table("Bradalin_ops_package", "p"));
            query.AddJoin("p", new Table("Bradalin_ops_master_package_mapping", "m"), QueryJoinKind.Inner, r => r.tf["m.SubPackageLink_RecID"] == r.tf["p.RecId"]);
            query.AddWhere(r => r.tf["m.MasterPackageLink_RecID"] == packageId);
            query.AddOrderBy(r => r.tf["m.RelativeOrder"]);
            query.AddFields("p.RecId", "p.Name", "p.IsOpen", "p.Description", "p.Type", "p.AttachmentId", "p.ParentLink_RecID", "p.ParentLink_Category", "p.Predicate");

            foreach (Record r in query)
            {
                AdminPackage subPackage = new AdminPackage
                {
                    RecId = r.tf["p.RecId"].FetchString(),
                    Name = r.tf["p.Name"].FetchString(),
                    Description = r.tf["p.Description"].FetchString(),
                    IsOpen = r.tf["p.IsOpen"].FetchBool().GetValueOrDefault(),
                    Type = r.tf["p.Type"].FetchString(),
                    AttachmentId = r.tf["p.AttachmentId"].FetchString(),
                    ParentLinkRecId = r.tf["p.ParentLink_RecID"].FetchString(),
                    ParentLinkCategory = r.tf["p.ParentLink_Category"].FetchString(),
                    Predicate = r.tf["p.Predicate"].FetchString()
                };
                result.Add(subPackage);
            }

            return result;
        }

        /// <summary>
        /// Removes the TxId entry so that later logging in this session gets TxLinkRecId 0 until
        /// SetTxIdInSessionContext runs again.
        /// </summary>
        public static void ClearTxIdInSessionContext(ISessionContextEx sessionContext)
        {
            Dictionary<string, object> dictionary = sessionContext.AdditionalData();
            if (dictionary != null && dictionary.ContainsKey(ChangeLogger.TxId))
            {
                dictionary.Remove(ChangeLogger.TxId);
            }
        }

        /// <summary>
        /// Creates a transaction row and stores its id as TxId, then sets ToPublish to true in the
        /// session data.
        /// </summary>
        public static void SetTxIdInSessionContext(ISessionContextEx sessionContext)
        {
            int txId = GetNextChangeLogTxId(sessionContext);
            sessionContext.SetAdditionalData(ChangeLogger.TxId, txId, false);
            sessionContext.SetAdditionalData(ToPublish, true, true);
        }

        /// <summary>
        /// Inserts a transaction row carrying the user, session, source and project, and returns
        /// its identity value. In validate context it inserts nothing and returns 0.
        /// </summary>
        public static int GetNextChangeLogTxId(ISessionContext sessionContext)
        {
            try
            {
                SourceInfo sourceInfo = GetSourceInfoFromSessionContext(sessionContext);
                if (sourceInfo.PatchContext == PatchContextValidate)
                {
                    return 0;
                }

                FieldMetaData fieldMetadata = null;
                // The package name column is checked in table metadata first, so the insert only
                // sets it when the column exists.
                bool packageNameExist = Meta.Readonly.Get<TableMetaData>("Bradalin_ops_change_log_txid#", sessionContext).Fields.TryGetValue("nrn_PackageName", out fieldMetadata);

                using (Connection conn = new Connection(sessionContext))
                {
                    using Insert insert = new Insert("Bradalin_ops_change_log_txid") { Connection = conn };
                    insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                    insert.SetValue("UserId", sessionContext.LoginID());
                    insert.SetValue("SessionId", sessionContext.SessionId());
                    // DbRevision is written as the fixed string "723" for every new transaction
                    // row.
                    insert.SetValue("DbRevision", "723");
                    insert.SetValue("Source", sourceInfo.Source);
                    insert.SetValue("ProjectLink_RecID", sourceInfo.ProjId);
                    insert.SetValue("ProjectLink_Category", "Bradalin_ops_project");
                    // The package name is stored only in apply context and only when the session
                    // holds a non-empty PatchName.
                    if (packageNameExist && sourceInfo.PatchContext == PatchContextApply)
                    {
                        var packageName = GetPackageNameFromSessionContext(sessionContext);
                        if (!string.IsNullOrEmpty(packageName))
                        {
                            insert.SetValue("nrn_PackageName", packageName);
                        }
                    }

                    insert.Execute();

                    using Query query = new Query { Connection = conn };
                    // Native SQL object id.
                    query.AddField("@@identity");
                    return (int)query.First(r => r.tf[0].FetchDecimal()).Value;
                }
            }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
                return 0;
            }
        }

        /// <summary>
        /// True only when the session data has a PatchContext entry whose text equals
        /// PatchContextValidate.
        /// </summary>
        public static bool IsValidationContext(ISessionContext sessionContext)
        {
            ISessionContextEx sessionContextObj = sessionContext as ISessionContextEx;

            object value;
            return sessionContextObj != null && sessionContextObj.AdditionalData() != null && sessionContextObj.AdditionalData().TryGetValue(PatchContext, out value) && value.ToString() == PatchContextValidate;
        }

        /// <summary>
        /// In validate context, sets inMemoryValidation and returns the object stored under
        /// PatchSqlSchemaObjectState; otherwise returns null with the flag false.
        /// </summary>
        public static object GetPatchSqlSchemaObjectState(ISessionContext sessionContext, out bool inMemoryValidation)
        {
            object result = null;
            inMemoryValidation = false;
            ISessionContextEx sessionContextObj = sessionContext as ISessionContextEx;

            if (sessionContextObj != null && sessionContextObj.AdditionalData() != null)
            {
                var additionalData = sessionContextObj.AdditionalData();
                object value;
                if (sessionContextObj.AdditionalData().TryGetValue(PatchContext, out value) && value.ToString() == PatchContextValidate)
                {
                    inMemoryValidation = true;
                    // The indexer is used here, so in validate context the
                    // PatchSqlSchemaObjectState entry must exist or a KeyNotFoundException is
                    // thrown.
                    result = additionalData[PatchSqlSchemaObjectState];
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the PatchName entry as text, or null when the context is not ISessionContextEx,
        /// has no additional data, or lacks the entry.
        /// </summary>
        private static string GetPackageNameFromSessionContext(ISessionContext sessionContext)
        {
            var sessionContextObj = sessionContext as ISessionContextEx;
            if (sessionContextObj == null) return null;
            var additionalData = sessionContextObj.AdditionalData();
            if (additionalData == null) return null;

            object value;
            if (additionalData.TryGetValue(PatchName, out value))
            {
                if (value == null) return null;
                return value.ToString();
            }

            return null;
        }

        /// <summary>
        /// Collects logging settings from the session data, falling back to defaults: default
        /// project, AdminUI source, ids 0, publish true, Apply context.
        /// </summary>
        public static SourceInfo GetSourceInfoFromSessionContext(ISessionContext sessionContext)
        {
            string projId = DefaultProjId;
            string source = AdminUi;
            int sourceChangeId = 0;
            string sourceSequences = "";
            int txId = 0;
            bool toPublish = true;
            string patchContext = PatchContextApply;
            bool releaseUpgrade = false;

            ISessionContextEx sessionContextObj = sessionContext as ISessionContextEx;
            if (sessionContextObj != null)
            {
                Dictionary<string, object> config = sessionContextObj.AdditionalData();
                if (config != null)
                {
                    object value;
                    if (config.TryGetValue(ChangeLogger.ProjId, out value))
                    {
                        projId = value.ToString();
                    }
                    if (config.TryGetValue(ChangeLogger.TxId, out value))
                    {
                        // TxId and SourceChangeId are parsed with int.Parse, so non-numeric values
                        // throw.
                        txId = int.Parse(value.ToString());
                    }
                    if (config.TryGetValue(ChangeLogger.Source, out value))
                    {
                        source = value.ToString();
                    }
                    if (config.TryGetValue(ChangeLogger.SourceChangeId, out value))
                    {
                        sourceChangeId = int.Parse(value.ToString());
                    }
                    if (config.TryGetValue(ChangeLogger.SourceSequences, out value))
                    {
                        sourceSequences = value.ToString();
                    }
                    if (config.TryGetValue(ChangeLogger.PatchContext, out value))
                    {
                        patchContext = value.ToString();
                    }
                    // The entry must hold a bool, or the cast throws; false leaves releaseUpgrade
                    // false.
                    if (config.TryGetValue(ChangeLogger.ReleaseUpgrade, out value) && ((bool)value))
                    {
                        releaseUpgrade = ((bool)value);
                    }

                    // Publish order: a ReleaseUpgrade or MCTMigration source always disables it,
                    // then a true NotToPublish entry does, then an explicit ToPublish entry
                    // decides.
                    if (source == ChangeLogger.ReleaseUpgrade || source == ChangeLogger.MctMigration)
                    {
                        toPublish = false;
                    }
                    else if (config.TryGetValue(ChangeLogger.NotToPublish, out value) && (bool)value)
                    {
                        toPublish = false;
                    }
                    else if (config.TryGetValue(ToPublish, out value))
                    {
                        toPublish = bool.Parse(value.ToString());
                    }
                }

            }

            SourceInfo result = new SourceInfo()
            {
                ProjId = projId,
                Source = source,
                SourceChangeId = sourceChangeId,
                SourceSequences = sourceSequences,
                TxId = txId,
                ToPublish = toPublish,
                PatchContext = patchContext,
                ReleaseUpgrade = releaseUpgrade
            };

            return result;
        }

        /// <summary>
        /// Returns the distinct SourceChangeId values already logged for a source in a range. A
        /// maxSourceChangeId of 0 means no upper bound. Each value in a row's comma-separated
        /// SourceSequences is added too.
        /// </summary>
        public static HashSet<string> GetAppliedChangeLog(IConnection conn, string source, int minSourceChangeId, int maxSourceChangeId = 0)
        {
            HashSet<string> result = new HashSet<string>();

            List<string> seqs;
            using (Query q = new Query { Connection = conn })
            {
                q.AddTable(new Table("Bradalin_ops_change_log", "c"));
                q.AddJoin("c", new Table("Bradalin_ops_change_log_txid", "t"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["c.TxLink_RecId"]);
                q.AddField("c.SourceChangeId");

                if (maxSourceChangeId == 0)
                {
                    q.AddWhere(r => r.tf["t.Source"] == source && r.tf["c.SourceChangeId"] >= minSourceChangeId);
                }
                else
                {
                    q.AddWhere(r => r.tf["t.Source"] == source && r.tf["c.SourceChangeId"] >= minSourceChangeId && r.tf["c.SourceChangeId"] <= maxSourceChangeId);
                }

                // The list is built at once, so this query finishes before the next one starts.
                seqs = new List<string>(q.Select(r => r.tf["c.SourceChangeId"].GetString()));
            }

            // Any failure in the SourceSequences query is swallowed, and the result then holds
            // only SourceChangeId values.
            try
            {
                using Query query = new Query { Connection = conn };
                query.AddTable(new Table("Bradalin_ops_change_log", "c"));
                query.AddJoin("c", new Table("Bradalin_ops_change_log_txid", "t"), QueryJoinKind.Inner, r => r.tf["t.RecId"] == r.tf["c.TxLink_RecId"]);
                query.AddField("c.SourceSequences");

                if (maxSourceChangeId == 0)
                {
                    query.AddWhere(r => r.tf["t.Source"] == source && r.tf["c.SourceChangeId"] >= minSourceChangeId && r.tf["c.SourceSequences"] != null);
                }
                else
                {
                    query.AddWhere(r => r.tf["t.Source"] == source &&
                        r.tf["c.SourceChangeId"] >= minSourceChangeId && r.tf["c.SourceChangeId"] <= maxSourceChangeId &&
                        r.tf["c.SourceSequences"] != null);
                }

                IEnumerable<string> altered = query.Select(r => r.tf["c.SourceSequences"].GetString());

                foreach (string alteredSeqs in altered)
                {
                    if (!string.IsNullOrEmpty(alteredSeqs))
                    {
                        var array = alteredSeqs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // Entries are trimmed and empty ones dropped; e.g. SourceChangeId 5 with
                        // SourceSequences "6, 7" adds "5", "6" and "7".
                        seqs.AddRange(array.Select(s => s.Trim()).Where(seq => !string.IsNullOrEmpty(seq)));
                    }
                }
            }
            catch (Exception)
            {
                // since this is a new change, there may not be the column yet.
            }

            result.UnionWith(seqs);

            return result;
        }

        /// <summary>
        /// Computes the same set as GetAppliedChangeLog, but queries change-log rows separately for
        /// each transaction row of the source rather than through a join.
        /// </summary>
        public static HashSet<string> GetAppliedChangeLogSplitQuery(IConnection conn, string source, int minSourceChangeId, int maxSourceChangeId = 0)
        {
            HashSet<string> result = new HashSet<string>();

            List<string> seqs = new List<string>();

            using (Query qTxn = new Query { Connection = conn })
            {
                qTxn.AddTable(new Table("Bradalin_ops_change_log_txid", "t"));
                qTxn.AddField("t.RecId");

                qTxn.AddWhere(r => r.tf["t.Source"] == source);

                // After the first failed SourceSequences query the flag stops further attempts for
                // the remaining transactions.
                bool queryFailed = false;

                foreach (Record txn in qTxn)
                {
                    long? txnRecId = txn.tf["t.RecId"].FetchLong();

                    using (Query q = new Query { Connection = conn })
                    {
                        q.AddTable(new Table("Bradalin_ops_change_log", "c"));
                        q.AddField("c.SourceChangeId");

                        q.AddWhere(w => w.tf["c.TxLink_RecId"] == txnRecId);

                        if (maxSourceChangeId == 0)
                        {
                            q.AddWhere(w => w.tf["c.SourceChangeId"] >= minSourceChangeId);
                        }
                        else
                        {
                            q.AddWhere(w => w.tf["c.SourceChangeId"] >= minSourceChangeId && w.tf["c.SourceChangeId"] <= maxSourceChangeId);
                        }
                        // Values here come from FetchLong().ToString(), while GetAppliedChangeLog
                        // uses GetString.
                        seqs.AddRange(q.Select(r => r.tf["c.SourceChangeId"].FetchLong().ToString()));

                        if (queryFailed == false) // don't do this if we've already tested and found it doesn't work.
                        {
                            try
                            {
                                using Query ssQ = new Query { Connection = conn };
                                ssQ.AddTable(new Table("Bradalin_ops_change_log", "c"));
                                ssQ.AddField("c.SourceSequences");

                                ssQ.AddWhere(w => w.tf["c.TxLink_RecId"] == txnRecId);

                                if (maxSourceChangeId == 0)
                                {
                                    ssQ.AddWhere(w => w.tf["c.SourceChangeId"] >= minSourceChangeId && w.tf["c.SourceSequences"] != null);
                                }
                                else
                                {
                                    ssQ.AddWhere(w => w.tf["c.SourceChangeId"] >= minSourceChangeId && w.tf["c.SourceChangeId"] <= maxSourceChangeId &&
                                    w.tf["c.SourceSequences"] != null);
                                }

                                IEnumerable<string> altered = ssQ.Select(r => r.tf["c.SourceSequences"].GetString());

                                foreach (string alteredSeqs in altered)
                                {
                                    if (!string.IsNullOrEmpty(alteredSeqs))
                                    {
                                        var array = alteredSeqs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                        seqs.AddRange(array.Select(s => s.Trim()).Where(seq => !string.IsNullOrEmpty(seq)));
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                queryFailed = true; // don't do this block again if we can detect it won't work.
                                // since this is a new change, there may not be the column yet.
                            }
                        }
                    }
                }
            }

            result.UnionWith(seqs);

            return result;
        }

        /// <summary>
        /// Loads the current stored XML of every updated item flagged for logging into OldXml; this
        /// must run before the save, while the old values still exist.
        /// </summary>
        public static void UpdateChangeLogStatesWithCurrentDefinitions(ObjectTransaction transaction, Dictionary<string, ChangeLogState> changeLogStates, Dictionary<string, SaveDataItem> dataItems)
        {
            if (dataItems == null || changeLogStates == null)
                return;

            // Get old definitions first
            ChangeLogState changeLogState = null;
            // The Where lambda assigns changeLogState for each item just before the loop body uses
            // it; this works only because LINQ evaluates the filter lazily, item by item.
            foreach (var item in dataItems.Values.Where(i => i.op == "update" && changeLogStates.TryGetValue(i.objectId, out changeLogState) && changeLogState.ToLog))
            {
                // Caution: Call before SlimSave, as after Save, op has done and old values are changed
                changeLogState.OldXml = new DataAccess().Get(transaction.GetConnection(), changeLogState.Bo, item.objectId);
            }
        }

        /// <summary>
        /// After the save, loads the new XML of each flagged item and then logs every flagged state
        /// in the dictionary, including states with no matching data item.
        /// </summary>
        public static void LogChangeLogIfNeeded(ISessionContext sessionContext, ObjectTransaction transaction, Dictionary<string, ChangeLogState> changeLogStates, Dictionary<string, SaveDataItem> dataItems)
        {
            if (dataItems == null || dataItems.Count() == 0 || changeLogStates == null || changeLogStates.Count() == 0)
                return;

            ChangeLogState changeLogState = null;

            // Afterwards, get new definition for each object
            foreach (var item in dataItems.Values.Where(i => changeLogStates.TryGetValue(i.objectId, out changeLogState) && changeLogState.ToLog))
            {
                if (item.op == "insert")
                {
                    // Inserted items are stored under a temporary id, so the real id from the
                    // transaction replaces ObjectId before the new XML is loaded.
                    changeLogState.ObjectId = transaction.Ops[item.objectId].RealId;
                }

                changeLogState.NewXml = new DataAccess().Get(transaction.GetConnection(), changeLogState.Bo, changeLogState.ObjectId);
            }

            LogChangeLogInternal(sessionContext, transaction.GetConnection(), changeLogStates.Values);
        }

        /// <summary>
        /// Single-object form of the method above: it loads OldXml for one id, whatever its
        /// operation, before the save.
        /// </summary>
        public static void UpdateChangeLogStatesWithCurrentDefinitions(ObjectTransaction transaction, Dictionary<string, ChangeLogState> changeLogStates, string objectId)
        {
            if (objectId == null || changeLogStates == null)
                return;

            // Get old definitions first
            ChangeLogState changeLogState = null;
            if (changeLogStates.TryGetValue(objectId, out changeLogState) && changeLogState.ToLog)
            {
                // Caution: Call before SlimSave, as after Save, op has done and old values are changed
                changeLogState.OldXml = new DataAccess().Get(transaction.GetConnection(), changeLogState.Bo, objectId);
            }
        }

        /// <summary>
        /// Single-object form used after an operation: it sets OpType from the operation kind,
        /// updates ObjectId for inserts, reloads NewXml and logs all flagged states.
        /// </summary>
        public static void LogChangeLogIfNeeded(ISessionContext sessionContext, IConnection connection, Dictionary<string, ChangeLogState> changeLogStates, string objectId, ObjectTransaction.ObjectOp objectOp)
        {
            if (objectId == null || changeLogStates == null || changeLogStates.Count() == 0)
                return;

            ChangeLogState changeLogState = null;
            if (changeLogStates.TryGetValue(objectId, out changeLogState) && changeLogState.ToLog)
            {
                switch (objectOp.OpKind)
                {
                    case ObjectTransaction.ObjectOp.Kind.Update:
                        changeLogState.OpType = "U";
                        break;
                    case ObjectTransaction.ObjectOp.Kind.Delete:
                        changeLogState.OpType = "D";
                        break;
                    case ObjectTransaction.ObjectOp.Kind.Insert:
                        changeLogState.OpType = "C";
                        changeLogState.ObjectId = objectOp.RealId;
                        break;
                    // Unknown operation kinds are treated as updates.
                    default:
                        changeLogState.OpType = "U";
                        break;
                }

                changeLogState.NewXml = new DataAccess().Get(connection, changeLogState.Bo, changeLogState.ObjectId);
            }

            LogChangeLogInternal(sessionContext, connection, changeLogStates.Values);
        }

        /// <summary>
        /// Logs every state in the dictionary; a null dictionary logs nothing.
        /// </summary>
        public static void LogChangeLog(ISessionContext sessionContext, IConnection connection, Dictionary<string, ChangeLogState> changeLogStates)
        {
            if (changeLogStates == null)
                return;

            LogChangeLogInternal(sessionContext, connection, changeLogStates.Values);
        }

        public static void LogChangeLog(ISessionContext sessionContext, IConnection connection, params ChangeLogState[] changeLogStates)
        {
            LogChangeLogInternal(sessionContext, connection, changeLogStates);
        }

        /// <summary>
        /// Turns each flagged state into a change-log row. The logged operation depends on which
        /// XML sides are present: both give "U", old only gives "D", new only gives "C".
        /// </summary>
        private static void LogChangeLogInternal(ISessionContext sessionContext, IConnection connection, IEnumerable<ChangeLogState> changeLogStates)
        {
            // Simulated mode skips all logging here as well as in Log.
            if (changeLogStates == null || connection.Mode == ExecutionMode.Simulated)
                return;

            SourceInfo sourceInfo = GetSourceInfoFromSessionContext(sessionContext);

            foreach (ChangeLogState changeLogState in changeLogStates.Where(cls => cls.ToLog))
            {
                string operationType;
                string oldDefinitionString;
                string newDefinitionString;
                XElement oldDefinitionElement;
                XElement newDefinitionElement;
                bool doCompare = false;

                if (changeLogState.OldXml != null && changeLogState.NewXml != null)
                {
                    // Update
                    string definitionTopElemName = changeLogState.OldXml.Name.ToString().Pluralize();
                    // The definition strings are taken before TrimElements is applied with the
                    // audit columns, so the compare works on the trimmed XML while the stored
                    // definitions do not.
                    oldDefinitionString = changeLogState.OldXml.ToString();
                    newDefinitionString = changeLogState.NewXml.ToString();

                    changeLogState.OldXml.TrimElements(DataAccess.AuditColumns);
                    changeLogState.NewXml.TrimElements(DataAccess.AuditColumns);
                    oldDefinitionElement = new XElement(definitionTopElemName, changeLogState.OldXml);
                    newDefinitionElement = new XElement(definitionTopElemName, changeLogState.NewXml);
                    operationType = "U";
                    doCompare = true;
                }
                else if (changeLogState.OldXml != null)
                {
                    // Delete.
                    string definitionTopElemName = changeLogState.OldXml.Name.ToString().Pluralize();
                    oldDefinitionString = changeLogState.OldXml.ToString();
                    newDefinitionString = "";
                    oldDefinitionElement = new XElement(definitionTopElemName, changeLogState.OldXml);
                    newDefinitionElement = new XElement(definitionTopElemName);
                    operationType = "D";
                }
                else
                {
                    // Create
                    if (changeLogState.NewXml == null)
                        continue;   // could probably not happen.

                    string definitionTopElemName = changeLogState.NewXml.Name.ToString().Pluralize();
                    oldDefinitionString = "";
                    newDefinitionString = changeLogState.NewXml.ToString();
                    oldDefinitionElement = new XElement(definitionTopElemName);
                    newDefinitionElement = new XElement(definitionTopElemName, changeLogState.NewXml);
                    operationType = "C";
                }

                var result = newDefinitionElement.Compare(oldDefinitionElement);
                string diffString = "";
                bool toPublish = sourceInfo.ToPublish;

                // An unchanged object that comes from a source change is still logged with an
                // empty diff and is not published, so GetAppliedChangeLog still sees its
                // SourceChangeId.
                if (result == null && sourceInfo.SourceChangeId != 0)
                {
                    diffString = "";
                    toPublish = false;
                }
                else if (result == null && !changeLogState.ForceOp)
                {
                    // Dont log in the change log table since nothing has changed.
                    continue;
                }
                else if (doCompare && !changeLogState.ForceOp)
                {
                    // An update diff whose first child has no child elements is treated as noise
                    // from the save and dropped unless ForceOp is set.
                    if (!result.Elements().First().HasElements)
                    {
                        // Dont log in the change log table since we only have a change to _Operation attribute and this is a result of a save.
                        continue;
                    }
                    else
                    {
                        diffString = result == null ? newDefinitionString : result.ToString();
                    }
                }
                else
                {
                    diffString = result == null ? newDefinitionString : result.ToString();
                }

                ChangeLog toSave = new ChangeLog
                {
                    OperationType = operationType,
                    ObjectType = changeLogState.ObjectType,
                    EntityName = changeLogState.ObjectId,
                    OldDefinition = oldDefinitionString,
                    NewDefinition = newDefinitionString,
                    Diff = diffString,
                    SourceChangeId = sourceInfo.SourceChangeId,
                    SourceSequences = sourceInfo.SourceSequences,
                    ToPublish = toPublish,
                    ParentEntityName = null,
                    BusinessObject = (changeLogState.Bo != null) ? changeLogState.ObjectType : changeLogState.OnBusinessObject ?? string.Empty,
                    TxLinkRecId = sourceInfo.TxId
                };

                Log(connection, toSave);
            }
        }
    }
}

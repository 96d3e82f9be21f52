/*
 * Resolves a RecId from a Name, and moves or links transaction sets. Set ids are read either from
 * one change's TxLink_RecId or from every txid row whose ProjectLink_RecID equals the source id.
 * Zeros and duplicates are dropped from those ids. The remaining sets are then repointed to a
 * project row by row, or added as package items that the package does not yet hold. Each call runs
 * its reads and writes on one connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class ReleaseToolController
    {
        /// <summary>
        /// Returns null for a null or empty name without opening a connection. When several rows
        /// share the name, only the first RecId the query yields is returned, and null is returned
        /// when no row matches.
        /// </summary>
        private static string GetRecordIdFromName(string name, string tableName, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };
                query.AddTables(tableName);
                query.AddFields("RecId", "Name");
                query.AddWhere(r => r.tf["Name"] == name);
                return query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault();
            }
        }

        /// <summary>
        /// Links the transaction sets (Bradalin_ops_change_log_txid) of a project (its ProjectLink) or of one change
        /// (its TxLink) to a package (Bradalin_ops_package_item) or moves them to a project.
        /// </summary>
        private static void AssignRelatedTransactionSetsToTarget(string sourceId, string sourceTable, string sourceRelationshipTag,
            string targetId, string targetTable, string targetRelationshipTag, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                List<int> setIds;
                using (var query = new Query { Connection = connection })
                {
                    if (string.Equals(sourceTable, "Bradalin_ops_change_log", StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-numeric sourceId makes int.Parse throw when the source is a
                        // change.
                        int changeId = int.Parse(sourceId);
                        query.AddTable("Bradalin_ops_change_log");
                        query.AddFields("TxLink_RecId");
                        query.AddWhere(r => r.tf["RecId"] == changeId);
                        // A null TxLink becomes 0 through GetValueOrDefault and is removed by the
                        // positive-id filter below.
                        setIds = query.Select(r => (int)r.tf["TxLink_RecId"].FetchLong().GetValueOrDefault()).ToList();
                    }
                    else
                    {
                        query.AddTable("Bradalin_ops_change_log_txid");
                        query.AddFields("RecId");
                        query.AddWhere(r => r.tf["ProjectLink_RecID"] == sourceId);
                        setIds = query.Select(r => (int)r.tf["RecId"].FetchLong().GetValueOrDefault()).ToList();
                    }
                }
                // Example: ids [0, 7, 7, 3] become [7, 3]. An empty result ends the call with
                // nothing written.
                setIds = setIds.Where(id => id > 0).Distinct().ToList();
                if (setIds.Count == 0)
                {
                    return;
                }

                // Any other target table is handled as a package, with targetId used as the
                // PackageId.
                if (string.Equals(targetTable, "Bradalin_ops_project", StringComparison.OrdinalIgnoreCase))
                {
                    // Each set gets its own update, which sets both the project link id and its
                    // category to the target.
                    foreach (var setId in setIds)
                    {
                        using (var update = new Update("Bradalin_ops_change_log_txid") { Connection = connection })
                        {
                            update.SetValue("ProjectLink_RecID", targetId);
                            update.SetValue("ProjectLink_Category", targetTable);
                            update.AddWhere(u => u.tf["RecId"] == setId);
                            update.Execute();
                        }
                    }
                    return;
                }

                // The package's existing TxIds are loaded first so only missing sets are inserted.
                // For example, existing {3} with sets [7, 3] inserts only 7, so running the call
                // again adds nothing.
                HashSet<int> assigned;
                using (var query = new Query { Connection = connection })
                {
                    query.AddTable("Bradalin_ops_package_item");
                    query.AddFields("TxId");
                    query.AddWhere(r => r.tf["PackageId"] == targetId);
                    assigned = new HashSet<int>(query.Select(r => (int)r.tf["TxId"].FetchLong().GetValueOrDefault()));
                }
                foreach (var setId in setIds.Where(id => !assigned.Contains(id)))
                {
                    using (var insert = new Insert("Bradalin_ops_package_item") { Connection = connection })
                    {
                        insert.SetValue(PackageItem.ColPackageId, targetId);
                        insert.SetValue(PackageItem.ColTxId, setId);
                        insert.Execute();
                    }
                }
            }
        }
    }
}

/*
 * Backfills the access table so that each request offering ends up with an access row. It first
 * reads the template links already in the access table, then reads all offering ids, keeps those
 * not yet covered, and inserts one row for each over a single shared connection. A failed insert
 * is recorded in the result and the loop moves on, so per-offering errors come back as messages
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace HEAT.ServiceCatalog.Models.Migration
{
    public static class AccessRights
    {
        /// <summary>
        /// Collects one message per offering whose insert threw; an empty list means no insert
        /// failed. Errors in the two reads are not caught and propagate to the caller.
        /// </summary>
        public class MigrationResult
        {
            public List<string> errorMessages { get; set; } = new List<string>();
        }

        /// <summary>
        /// Gives every offering that has no access record yet one that lets everyone view and request it; the offering's creator keeps the other rights
        /// through GetAccessRightsNew.
        /// </summary>
        public static MigrationResult MigrateToAccessRights(ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            var result = new MigrationResult();
            // Strips any trailing '#' from the access table reference so that the same plain name
            // serves both the query and the inserts.
            var table = Controllers.AccessController.AccessTableRef.TrimEnd('#');
            using (var connection = new Connection(sessionContext))
            {
                HashSet<string> covered;
                List<string> offerings;
                using (var query = new global::DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("ServiceReqTemplateLink_RecID");
                    query.AddTable(table);
                    // The set is case-insensitive, so an offering id already present in a
                    // different letter case still counts as covered and gets no second row.
                    covered = new HashSet<string>(query.Select(r => r.tf["ServiceReqTemplateLink_RecID"].FetchString()), StringComparer.OrdinalIgnoreCase);
                }
                using (var query = new global::DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("RecId");
                    query.AddTable("ServiceReqTemplate");
                    // ToList materialises the uncovered ids before the first insert, so both reads
                    // are finished before any writing starts.
                    offerings = query.Select(r => r.tf["RecId"].FetchString()).Where(id => !covered.Contains(id)).ToList();
                }
                foreach (var offering in offerings)
                {
                    // Each insert has its own try block, so a failing offering is reported with
                    // its id and the remaining offerings are still attempted.
                    try
                    {
                        using (var insert = new Insert(table) { Connection = connection })
                        {
                            insert.SetValue("RecId", ODB.NewGuid());
                            insert.SetValue("ServiceReqTemplateLink_RecID", offering);
                            insert.SetValue("CanView", true);
                            insert.SetValue("CanSubscribe", true);
                            insert.SetValue("CanCopy", false);
                            insert.SetValue("CanEdit", false);
                            insert.SetValue("CanDelete", false);
                            insert.SetValue("CanPublish", false);
                            insert.Execute();
                        }
                    }
                    catch (Exception ex)
                    {
                        result.errorMessages.Add("Offering " + offering + ": " + ex.Message);
                    }
                }
            }
            // Returned even when some inserts failed; callers must check errorMessages to find
            // out.
            return result;
        }
    }
}

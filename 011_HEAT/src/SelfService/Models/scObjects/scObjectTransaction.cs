/*
 * Extends ObjectTransaction so callers can queue inserts, updates, links and unlinks by record id
 * alone. For each id it remembers the business object table ref it belongs to. Insert and Update
 * record that link, and Link and Unlink look up both sides, so a record must be inserted, updated
 * or associated before it is linked. Execute keeps the response so that AssignRealIds can move the
 * links from the ids generated at insert time to the ids the response reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace HEAT.SelfService.Models.scObjects
{
    public class scObjectTransaction : ObjectTransaction
    {
        /// <summary>
        /// Case-insensitive, so ids that differ only in letter case map to the same table ref.
        /// </summary>
        private readonly Dictionary<string, string> tableRefsById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private SaveAndActionResponse lastResponse;

        public scObjectTransaction(ISessionContext sessionContext, IConnection connection)
            : base(sessionContext, connection)
        {
        }

        public scObjectTransaction(ISessionContext sessionContext)
            : base(sessionContext)
        {
        }

        public void Associate(string recId, string tableRef)
        {
            if (string.IsNullOrEmpty(recId))
            {
                throw new ArgumentNullException(nameof(recId));
            }

            tableRefsById[recId] = tableRef;
        }

        public string Insert(string tableRef, IDictionary<string, object> values, SaveResponseErrors errors)
        {
            var recId = ODB.NewGuid();
            AddInsert(true, tableRef, recId, values, errors);
            // Sets the primary key field of the queued insert to the generated id, so the row
            // carries the id this method returns.
            SetUpdateField(false, recId, Ops[recId].Table.PrimaryKeyFieldRef, recId, errors);
            Associate(recId, tableRef);
            return recId;
        }

        public void Update(string tableRef, string recId, IDictionary<string, object> values, SaveResponseErrors errors)
        {
            AddUpdate(tableRef, recId, values, errors);
            Associate(recId, tableRef);
        }

        public void Link(string recId, string otherRecId, string relationshipTag = null)
        {
            AddLink(true, GetTableRef(recId), recId, GetTableRef(otherRecId), otherRecId, relationshipTag);
        }

        public void Unlink(string recId, string otherRecId, string relationshipTag = null)
        {
            AddUnlink(true, GetTableRef(recId), recId, GetTableRef(otherRecId), otherRecId, relationshipTag);
        }

        /// <summary>
        /// This hides the base method rather than overriding it. The response is therefore recorded
        /// only when the call goes through an scObjectTransaction reference, and AssignRealIds
        /// depends on that record.
        /// </summary>
        public new void Execute(SaveResponseErrors errors, IExecuteAction executeAction, SaveAndActionResponse response)
        {
            lastResponse = response;
            base.Execute(errors, executeAction, response);
        }

        public void Execute(SaveAndActionResponse response, Func<IExecuteAction> createExecuteAction)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            Execute(response.errors, createExecuteAction?.Invoke(), response);
        }

        public void AssignRealIds()
        {
            var newIds = lastResponse?.newObjectIds;
            if (newIds == null)
            {
                return;
            }

            // ToList copies the pairs before the map is changed. Pairs whose id is unchanged or
            // was never associated are skipped. For example, a temporary id A reported as B moves
            // A's table ref to key B.
            foreach (var pair in newIds.ToList())
            {
                if (pair.Key != pair.Value && tableRefsById.TryGetValue(pair.Key, out string tableRef))
                {
                    tableRefsById.Remove(pair.Key);
                    tableRefsById[pair.Value] = tableRef;
                }
            }
        }

        private string GetTableRef(string recId)
        {
            if (recId == null || !tableRefsById.TryGetValue(recId, out string tableRef))
            {
                throw new InvalidOperationException($"Record '{recId}' is not associated with a business object.");
            }

            return tableRef;
        }
    }
}

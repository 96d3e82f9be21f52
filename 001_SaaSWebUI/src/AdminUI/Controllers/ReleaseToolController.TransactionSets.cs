using System;
using System.Linq;
using DataLayer;
using MetaDataDefinition;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class ReleaseToolController
    {
        private const string TransactionSetTableRef = "Bradalin_ops_change_log_txid#";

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

        private static void AssignRelatedTransactionSetsToTarget(string sourceId, string sourceTable, string sourceRelationshipTag,
            string targetId, string targetTable, string targetRelationshipTag, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext) { Connection = connection };
                var source = query.AddTable(sourceTable + "#");
                var sets = query.AddRelatedTable("TxSet", TransactionSetTableRef, source, sourceRelationshipTag, QueryJoinKind.Inner);
                query.AddFields(sets.TableKey, "RecId");
                query.AddWhere(r => r.of[source, "RecId"] == sourceId);
                var setIds = query
                    .Select(r => r.of[sets, "RecId"].FetchString())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (setIds.Count == 0)
                {
                    return;
                }

                var response = new SaveAndActionResponse { status = "OK" };
                using (var transaction = new ObjectTransaction(sessionContext, connection))
                {
                    foreach (var setId in setIds)
                    {
                        transaction.AddLink(true, targetTable + "#", targetId, TransactionSetTableRef, setId, targetRelationshipTag);
                    }
                    transaction.Execute(response.errors, new ExecuteAction(), response);
                }
                if (response.errors.HasErrors())
                {
                    throw new Exception(response.errors.GetMessageText());
                }
            }
        }
    }
}

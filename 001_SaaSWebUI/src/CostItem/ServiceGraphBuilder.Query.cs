/*
 * Builds the service dependency graph used for cost roll-up. Each subscription row links a
 * consuming service to a supporting service (or CI) with an allocation percent. The transactions
 * that are not yet rolled up are then attached to the nodes whose ID they reference. GetNode finds
 * or creates nodes by a case-insensitive ID match, so every ID appears once in the returned list
 * and later rows reuse the node an earlier row created. The caller owns the connection, and both
 * queries run on it in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.src.CostItem
{
    public partial class ServiceGraphBuilder
    {
        private const string SubscriptionTable = "Frs_ITFM_Recurring_Service_Subscription#";
        private const string TransactionTable = "Frs_ITFM_Transaction#";

        // Services and the supporting services (or CIs) they subscribe to, with the allocation percent, and each
        // supporting service's transactions that are not rolled up yet (one entry per month and last transaction).
        private static List<ServiceNode> GetSubscriptionsWithTransactionsRollupAmount(ISessionContext sessionContext, IConnection connection, bool hasCILinkField)
        {
            // Only the connection is checked here; a null sessionContext reaches the ObjectQuery
            // constructors as it is.
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            var nodes = new List<ServiceNode>();
            var query = new ObjectQuery(sessionContext) { Connection = connection };
            ObjectTable s = query.AddTable(SubscriptionTable);
            query.AddFields(s.TableKey, "ServiceLink_RecID", "ServiceName", "SupportingServiceName", "RollupAllocation", "CostDriverLink_RecID");
            // The supporting ID comes from an expression field, and the filter comes from a where
            // clause. Both are built from hasCILinkField by the two helpers, so the field and the
            // filter always agree on which link column they use.
            ExpressionField supporting = query.AddExpressionField(SupportingServiceFieldExpression(s, hasCILinkField), "SupportingService");
            query.AddWhere(SupportingServiceFieldWhereClause(s, hasCILinkField));
            foreach (Record r in query)
            {
                string consumerId = r.of[s, "ServiceLink_RecID"].GetString();
                string supportingId = r.tf[supporting.FieldAlias].GetString();
                // A row that lacks either ID is skipped, so no node is ever created with an empty
                // ID.
                if (string.IsNullOrEmpty(consumerId) || string.IsNullOrEmpty(supportingId))
                {
                    continue;
                }

                ServiceNode consumer = GetNode(nodes, consumerId, r.of[s, "ServiceName"].FetchString());
                ServiceNode leaf = GetNode(nodes, supportingId, r.of[s, "SupportingServiceName"].FetchString());
                // The first non-null cost driver seen for a supporting node is kept, and later
                // subscription rows do not overwrite it.
                leaf.AllocationCostDriverRecId = leaf.AllocationCostDriverRecId ?? r.of[s, "CostDriverLink_RecID"].FetchString();
                // A repeated consumer/supporting pair keeps the allocation of its first row. A
                // service subscribing to itself is skipped, so a node never depends on itself.
                if (!consumer.HasDependent(leaf) && consumer != leaf)
                {
                    // A null allocation counts as 100, and a stored 40 adds the dependent at 40.
                    // Values outside the short range make Convert.ToInt16 throw an
                    // OverflowException.
                    consumer.AddDependent(leaf, r.of[s, "RollupAllocation"].IsNull() ? (short)100 : Convert.ToInt16(r.of[s, "RollupAllocation"].GetValue()));
                }
            }

            var ids = nodes.Select(n => n.ID).ToList();
            // With no nodes, the transaction query is not run at all.
            if (ids.Count == 0)
            {
                return nodes;
            }

            var transactions = new ObjectQuery(sessionContext) { Connection = connection };
            ObjectTable t = transactions.AddTable(TransactionTable);
            transactions.AddFields(t.TableKey, CostItemFields.ServiceLinkRecID, CostItemFields.TransactionId, CostItemFields.Cost, CostItemFields.CreatedDateTime,
                CostItemFields.IsRollupTransaction, CostItemFields.IsRolledup, CostItemFields.ServiceName, CostItemFields.RollupAllocation);
            transactions.AddWhere(r => r.of[t, CostItemFields.IsRolledup] != true);
            foreach (Record r in transactions)
            {
                // Each transaction is matched by a linear, case-insensitive search over all nodes.
                // Transactions for services outside the graph find no node and are dropped.
                var node = nodes.FirstOrDefault(n => string.Equals(n.ID, r.of[t, CostItemFields.ServiceLinkRecID].FetchString(), StringComparison.OrdinalIgnoreCase));
                // as GenerateServiceNode, a transaction without a creation time is left out of the roll-up
                if (node == null || r.of[t, CostItemFields.CreatedDateTime].IsNull())
                {
                    continue;
                }

                // Null columns get defaults here: cost 0, transaction id 0, IsRollupTransaction
                // false, service name set to the node's name, and allocation 100.
                node.AddTransaction(new TransactionEntry
                {
                    Value = r.of[t, CostItemFields.Cost].FetchDecimal() ?? 0m,
                    CreatedDateTime = (DateTime)r.of[t, CostItemFields.CreatedDateTime].GetValue(),
                    MaxTransactionId = r.of[t, CostItemFields.TransactionId].FetchDecimal() ?? 0m,
                    IsRollupTransaction = !r.of[t, CostItemFields.IsRollupTransaction].IsNull() && Convert.ToBoolean(r.of[t, CostItemFields.IsRollupTransaction].GetValue()),
                    ServiceName = r.of[t, CostItemFields.ServiceName].FetchString() ?? node.Name,
                    RollupAllocation = r.of[t, CostItemFields.RollupAllocation].IsNull() ? 100 : Convert.ToInt32(r.of[t, CostItemFields.RollupAllocation].GetValue())
                });
            }

            return nodes;
        }

        private static ServiceNode GetNode(List<ServiceNode> nodes, string id, string name)
        {
            // Because the match is case-insensitive, "ABC" and "abc" share one node. The name used
            // is the one from the first row that created the node, or the id itself when that name
            // is null.
            var node = nodes.FirstOrDefault(n => string.Equals(n.ID, id, StringComparison.OrdinalIgnoreCase));
            if (node == null)
            {
                node = new ServiceNode(id, name ?? id);
                nodes.Add(node);
            }

            return node;
        }
    }
}

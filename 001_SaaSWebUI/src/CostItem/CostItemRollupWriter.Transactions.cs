/*
 * Writes cost rollup results into the transaction table, using the caller's connection.
 * UpdateRollupTransaction adds or updates one rollup row for a node. It finds that row by service
 * link, rollup flag, supporting service name and a calendar-month window. UpdateTransaction sets
 * the rolled-up flag on a node's ordinary rows up to a transaction id. Both record the login and
 * the UTC time as last modifier, and only the rollup write logs.
 */
using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.src.CostItem
{
    public partial class CostItemRollupWriter
    {
        private const string TransactionTable = "Frs_ITFM_Transaction#";

        // A rolled-up amount is a transaction of the consuming service, one per supporting service and month: the
        // month's row is updated when it exists, else inserted.
        private static void UpdateRollupTransaction(ISessionContext sessionContext, IConnection connection, ServiceNode node, TransactionEntry transaction)
        {
            // A null entry throws before any query runs.
            if (transaction == null)
                throw new ArgumentNullException(nameof(transaction));

            // The window is the entry's calendar month, from the 1st up to but not including the
            // 1st of the next month; AddMonths carries December into January of the next year.
            var monthStart = new DateTime(transaction.CreatedDateTime.Year, transaction.CreatedDateTime.Month, 1);
            var monthEnd = monthStart.AddMonths(1);
            // Top = 1 reads at most one matching row, so if more than one exists only one of them
            // is updated.
            var query = new ObjectQuery(sessionContext) { Connection = connection, Top = 1 };
            ObjectTable t = query.AddTable(TransactionTable);
            query.AddFields(t.TableKey, CostItemFields.RecID);
            query.AddWhere(r => r.of[t, CostItemFields.ServiceLinkRecID] == node.ID
                                && r.of[t, CostItemFields.IsRollupTransaction] == true
                                && r.of[t, CostItemFields.ServiceName] == transaction.ServiceName
                                && r.of[t, CostItemFields.CreatedDateTime] >= monthStart
                                && r.of[t, CostItemFields.CreatedDateTime] < monthEnd);
            string recId = query.Select(r => r.of[t, CostItemFields.RecID].GetString()).FirstOrDefault();

            // No row in this month's window means this is the first rollup from that service for
            // the month.
            if (recId == null)
            {
                var insert = new ObjectInsert(sessionContext) { Connection = connection };
                insert.AddTable(TransactionTable);
                insert.SetValue(CostItemFields.RecID, ODB.NewGuid(sessionContext.ApplicationID()));
                insert.SetValue(CostItemFields.CreatedBy, sessionContext.LoginID());
                // The row is dated at the month start rather than at the entry's time, so it falls
                // inside the window and later runs in the same month find it.
                insert.SetValue(CostItemFields.CreatedDateTime, monthStart);
                insert.SetValue(CostItemFields.LastModifiedBy, sessionContext.LoginID());
                insert.SetValue(CostItemFields.LastModifiedDateTime, DateTime.UtcNow);
                insert.SetValue(CostItemFields.ServiceLinkRecID, node.ID);
                insert.SetValue(CostItemFields.ServiceLinkCategory, "CI.Service");
                insert.SetValue(CostItemFields.ServiceName, transaction.ServiceName);
                insert.SetValue(CostItemFields.Cost, transaction.Value);
                // The rollup flag is what lets the lookup above find this row, and it keeps
                // UpdateTransaction from touching it.
                insert.SetValue(CostItemFields.IsRollupTransaction, true);
                insert.SetValue(CostItemFields.IsRolledup, transaction.IsRolledup);
                insert.SetValue(CostItemFields.RollupAllocation, transaction.RollupAllocation);
                insert.SetValue(CostItemFields.CostDriverLink_RecID, transaction.AllocationCostDriverRecId);
                insert.Execute();
                // Only inserts are counted; the update path leaves InsertCount unchanged.
                node.InsertCount++;
            }
            else
            {
                // An update replaces the cost with the new value rather than adding to it. The
                // service name, cost driver link and month date keep the values from the first
                // insert.
                var update = new ObjectUpdate(sessionContext) { Connection = connection };
                ObjectTable u = update.AddTable(TransactionTable);
                update.SetValue(CostItemFields.LastModifiedBy, sessionContext.LoginID());
                update.SetValue(CostItemFields.LastModifiedDateTime, DateTime.UtcNow);
                update.SetValue(CostItemFields.Cost, transaction.Value);
                update.SetValue(CostItemFields.IsRolledup, transaction.IsRolledup);
                update.SetValue(CostItemFields.RollupAllocation, transaction.RollupAllocation);
                update.AddWhere(r => r.of[u, CostItemFields.RecID] == recId);
                update.Execute();
            }

            // Logged on both the insert and the update path, after the write.
            Log("Rolled up " + transaction.Value + " from " + transaction.ServiceName + " into " + node.Name, node, sessionContext, connection, transaction);
        }

        // The service's own transactions (up to the one read) are marked rolled up.
        private static void UpdateTransaction(ISessionContext sessionContext, IConnection connection, ServiceNode node, TransactionEntry transaction)
        {
            if (transaction == null)
                throw new ArgumentNullException(nameof(transaction));

            // One statement updates every matching row of the node; no log entry is written.
            var update = new ObjectUpdate(sessionContext) { Connection = connection };
            ObjectTable t = update.AddTable(TransactionTable);
            // The flag is set to the entry's IsRolledup value, which can be false as well as true.
            update.SetValue(CostItemFields.IsRolledup, transaction.IsRolledup);
            update.SetValue(CostItemFields.LastModifiedBy, sessionContext.LoginID());
            update.SetValue(CostItemFields.LastModifiedDateTime, DateTime.UtcNow);
            decimal maxId = transaction.MaxTransactionId;
            // The bound is inclusive, and rows with IsRollupTransaction set are excluded, so this
            // pass never changes rows written by UpdateRollupTransaction.
            update.AddWhere(r => r.of[t, CostItemFields.ServiceLinkRecID] == node.ID
                                 && r.of[t, CostItemFields.TransactionId] <= maxId
                                 && r.of[t, CostItemFields.IsRollupTransaction] != true);
            update.Execute();
        }
    }
}

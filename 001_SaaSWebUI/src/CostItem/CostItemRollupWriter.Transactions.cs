using System;
using DataLayer;

namespace SaaS.WebUI.src.CostItem
{
    public partial class CostItemRollupWriter
    {
        private static void UpdateRollupTransaction(ISessionContext sessionContext, IConnection connection, ServiceNode node, TransactionEntry transaction)
        {
            if (transaction == null)
                throw new ArgumentNullException(nameof(transaction));
            throw new NotImplementedException();
        }

        private static void UpdateTransaction(ISessionContext sessionContext, IConnection connection, ServiceNode node, TransactionEntry transaction)
        {
            if (transaction == null)
                throw new ArgumentNullException(nameof(transaction));
            throw new NotImplementedException();
        }
    }
}

using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.src.CostItem
{
    public partial class ServiceGraphBuilder
    {
        private static List<ServiceNode> GetSubscriptionsWithTransactionsRollupAmount(ISessionContext sessionContext, IConnection connection, bool hasCILinkField)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            throw new NotImplementedException();
        }
    }
}

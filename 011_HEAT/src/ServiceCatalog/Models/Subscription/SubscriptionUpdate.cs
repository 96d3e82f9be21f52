/*
 * Serializable outcome of a subscription update: a success flag, the subscription id and a
 * message.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Subscription
{
    [Serializable]
    public class SubscriptionUpdate
    {
        public bool bSuccess;
        public string strSubscriptionRecId;
        public string strMessage;
    }
}

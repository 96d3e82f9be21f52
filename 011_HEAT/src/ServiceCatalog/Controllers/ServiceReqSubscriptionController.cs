using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqSubscriptionController
    {
        private const string SubscriptionsInTenantDatabase = "Request offering subscriptions are stored in the tenant database (ServiceReqSubscription).";

        public static string GetFormSubscriptionData(string layoutName, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(layoutName))
                return null;
            return Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext)?.TableRef;
        }

        public static scServiceReqSubscription GetSubscriptionData(string subscriptionId, string customerLocation, IConnection connection, ISessionContext sessionContext,
            Func<scServiceReqSubscription, ISessionContext, scServiceReqSubscription> fillFormData,
            Func<scServiceReqSubscription, ISessionContext, scServiceReqSubscription> postProcess)
        {
            var subscription = GetOfferingSubscriptionData(subscriptionId, customerLocation, connection, sessionContext);
            if (subscription == null)
                return null;
            if (!string.IsNullOrEmpty(subscription.strLayoutName) && fillFormData != null)
                subscription = fillFormData(subscription, sessionContext);
            return postProcess != null ? postProcess(subscription, sessionContext) : subscription;
        }

        public static scServiceReqSubscription GetOfferingSubscriptionData(string subscriptionId, string customerLocation, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SubscriptionsInTenantDatabase);
        }

        public static scServiceReqSubscription GetServiceReqSubscriptionData(ISessionContext sessionContext, IConnection connection, string subscriptionId, string customerLocation,
            bool forSubmit, string userId, string orgUnitId, bool prepareForClient)
        {
            throw new NotImplementedException(SubscriptionsInTenantDatabase);
        }

        public static void PrepareExpressionsForClient(scServiceReqSubscription subscription, ISessionContext sessionContext, IConnection connection)
        {
            throw new NotImplementedException("Offering parameter expressions are prepared from the tenant's offering definitions.");
        }

        public static List<string> GetOrgUnitsTemplateSubscribedTo(string offeringId, SubscriptionType subscriptionType, IConnection connection)
        {
            throw new NotImplementedException(SubscriptionsInTenantDatabase);
        }

        public static void IncreaseUsageCounter(string serviceReqTemplateId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SubscriptionsInTenantDatabase);
        }

        public static SubscriptionUpdate CreateSubscription(scServiceReqTemplate template, Dictionary<string, object> parameters, SubscriptionType subscriptionType,
            ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(SubscriptionsInTenantDatabase);
        }

        public static SubscriptionUpdate UpdateSubscription(scServiceReqSubscription subscription, Dictionary<string, object> parameters, SubscriptionType subscriptionType,
            ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(SubscriptionsInTenantDatabase);
        }

        public static SubscriptionUpdate CancelSubscription(string subscriptionId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SubscriptionsInTenantDatabase);
        }
    }
}

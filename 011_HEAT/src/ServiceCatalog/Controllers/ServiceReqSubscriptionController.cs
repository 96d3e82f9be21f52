/*
 * Reads, creates, updates and cancels subscriptions that link a request offering to an org unit;
 * an empty org unit stands for everyone. Reads join a subscription to its offering, return only
 * active subscriptions of published offerings, and then attach the offering's parameter categories
 * from ServiceReqTemplateController, which also supplies the shared status constants. Create,
 * update and cancel write through the DataLayer Insert and Update builders and stamp modification
 * data through ServiceReqCategoryController.SetModified. They report the outcome in a
 * SubscriptionUpdate instead of throwing. IncreaseUsageCounter is the one method here that opens a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqSubscriptionController
    {
        private const string SubscriptionTable = "ServiceReqSubscription";
        private const string TemplateTable = "ServiceReqTemplate";
        /// <summary>
        /// Status that CancelSubscription writes. The active status comes from
        /// ServiceReqTemplateController, so both controllers filter on the same value.
        /// </summary>
        private const string CancelledStatus = "Cancelled";

        /// <summary>
        /// Returns the table the named layout is bound to, taken from read-only metadata; null for
        /// an empty name or an unknown layout.
        /// </summary>
        public static string GetFormSubscriptionData(string layoutName, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(layoutName))
                return null;
            return Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext)?.TableRef;
        }

        /// <summary>
        /// Loads through GetOfferingSubscriptionData and then runs the optional callbacks in order.
        /// fillFormData runs only when the offering has a layout name; postProcess then receives
        /// whatever the first step produced. When no subscription is found the result is null and
        /// neither callback runs.
        /// </summary>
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

        /// <summary>
        /// The active subscription with its published offering and the offering's parameters; null when there is none.
        /// </summary>
        public static scServiceReqSubscription GetOfferingSubscriptionData(string subscriptionId, string customerLocation, IConnection connection, ISessionContext sessionContext)
        {
            // An empty id returns before any query is built.
            if (string.IsNullOrEmpty(subscriptionId))
                return null;
            scServiceReqSubscription subscription;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddTable(new QuerySyntax.Table(SubscriptionTable, "s"));
                // Inner join, so a subscription whose offering row is missing yields no result.
                query.AddJoin("s", new QuerySyntax.Table(TemplateTable, "t"), QueryJoinKind.InnerJoin, r => r.tf["t.RecId"] == r.tf["s.ServiceReqTemplateLink_RecID"]);
                query.AddFields("s.RecId", "s.OrgUnitLink_RecID", "s.DateSubscribed", "t.RecId", "t.Name", "t.Description", "t.BusinessObjectLayoutName", "t.ServiceLink_RecID");
                query.AddWhere(r => r.tf["s.RecId"] == subscriptionId && r.tf["s.Status"] == ServiceReqTemplateController.SubscriptionActiveStatus
                    && r.tf["t.Status"] == ServiceReqTemplateController.PublishedStatus);
                // strRecId takes the offering's RecId, and the subscription's own id goes to
                // strSubscriptionRecId. The offering name fills both strName and strItem, and
                // strServiceName holds the service link RecId. Only the first matching row is
                // used.
                subscription = query.Select(r => new scServiceReqSubscription
                {
                    strSubscriptionRecId = r.tf["s.RecId"].FetchString(),
                    strOrgUnitId = r.tf["s.OrgUnitLink_RecID"].FetchString(),
                    strDateSubscribed = Convert.ToString(r.tf["s.DateSubscribed"].FetchDateTime()),
                    strRecId = r.tf["t.RecId"].FetchString(),
                    strName = r.tf["t.Name"].FetchString(),
                    strItem = r.tf["t.Name"].FetchString(),
                    strDescription = r.tf["t.Description"].FetchString(),
                    strLayoutName = r.tf["t.BusinessObjectLayoutName"].FetchString(),
                    strServiceName = r.tf["t.ServiceLink_RecID"].FetchString()
                }).FirstOrDefault();
            }
            // Categories are loaded only after a match, on the same connection, keyed by the
            // offering id.
            if (subscription != null)
                subscription.lstParamCategories = ServiceReqTemplateController.GetTemplateParamCategories(subscription.strRecId, connection);
            return subscription;
        }

        /// <summary>
        /// Same lookup as GetOfferingSubscriptionData, but a missing or inactive subscription
        /// throws ArgumentException instead of returning null. When prepareForClient is set, the
        /// parameters are then trimmed for display.
        /// </summary>
        public static scServiceReqSubscription GetServiceReqSubscriptionData(ISessionContext sessionContext, IConnection connection, string subscriptionId, string customerLocation,
            bool forSubmit, string userId, string orgUnitId, bool prepareForClient)
        {
            var subscription = GetOfferingSubscriptionData(subscriptionId, customerLocation, connection, sessionContext);
            if (subscription == null)
                throw new ArgumentException("Subscription " + subscriptionId + " does not exist or is not active.", nameof(subscriptionId));
            if (prepareForClient)
                PrepareExpressionsForClient(subscription, sessionContext, connection);
            return subscription;
        }

        /// <summary>
        /// Hidden parameters stay out of what the client shows; the others keep their sequence.
        /// </summary>
        public static void PrepareExpressionsForClient(scServiceReqSubscription subscription, ISessionContext sessionContext, IConnection connection)
        {
            // A null subscription is left alone.
            if (subscription == null)
                return;
            foreach (var category in subscription.lstParamCategories)
            {
                // OrderBy is stable, so parameters with equal sequence numbers keep their loaded
                // order.
                category.lstParameters = category.lstParameters.Where(p => !p.bIsHidden).OrderBy(p => p.nSequenceNum).ToList();
                // Trigger fields are split on commas and trimmed; for example "Owner, Team"
                // becomes ["Owner", "Team"], and an empty value becomes an empty list.
                foreach (var parameter in category.lstParameters)
                    parameter.triggerFields = string.IsNullOrEmpty(parameter.strTriggerFields) ? new List<string>() : parameter.strTriggerFields.Split(',').Select(f => f.Trim()).ToList();
            }
            // Runs after the per-category filtering, so a category that held only hidden
            // parameters is dropped.
            subscription.lstParamCategories = subscription.lstParamCategories.Where(c => c.lstParameters.Count > 0).ToList();
        }

        /// <summary>
        /// Returns the distinct org unit ids with an active subscription to the offering, compared
        /// ignoring case. Subscriptions for everyone (empty org unit) are left out of the list.
        /// </summary>
        public static List<string> GetOrgUnitsTemplateSubscribedTo(string offeringId, SubscriptionType subscriptionType, IConnection connection)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("OrgUnitLink_RecID");
                query.AddTable(SubscriptionTable);
                query.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == offeringId && r.tf["Status"] == ServiceReqTemplateController.SubscriptionActiveStatus);
                return query.Select(r => r.tf["OrgUnitLink_RecID"].FetchString()).Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public static void IncreaseUsageCounter(string serviceReqTemplateId, ISessionContext sessionContext)
        {
            // The read and the write share one transaction on a connection this method opens
            // itself. The exception for a missing offering is thrown before Commit, so nothing is
            // committed.
            using (var connection = new Connection(sessionContext))
            using (var transaction = connection.StartTransaction())
            {
                int? count;
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("UsageCount");
                    query.AddTable(TemplateTable);
                    query.AddWhere(r => r.tf["RecId"] == serviceReqTemplateId);
                    // A null UsageCount counts as 0, so the first use writes 1. If several rows
                    // match, the first one is taken.
                    var counts = query.Select(r => r.tf["UsageCount"].FetchInt() ?? 0).ToList();
                    if (counts.Count == 0)
                        throw new ArgumentException("Request offering " + serviceReqTemplateId + " does not exist.", nameof(serviceReqTemplateId));
                    count = counts[0];
                }
                using (var update = new Update(TemplateTable) { Connection = connection })
                {
                    update.SetValue("UsageCount", count + 1);
                    update.AddWhere(r => r.tf["RecId"] == serviceReqTemplateId);
                    update.Execute();
                }
                // Commit is the last step; any exception thrown earlier skips it.
                transaction.Commit();
            }
        }

        /// <summary>
        /// The offering's price, approval and fulfilment settings.
        /// </summary>
        internal static (decimal? Price, bool RequiresApproval, string FulfillmentPlanType) GetTemplateRow(string templateId, IConnection connection)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("Price", "RequiresApproval", "FulfillmentPlanType");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == templateId);
                // A missing offering gives the default tuple: Price null, RequiresApproval false,
                // FulfillmentPlanType null. A null RequiresApproval also reads as false.
                return query.Select(r => (r.tf["Price"].FetchDecimal(), r.tf["RequiresApproval"].FetchBool() ?? false, r.tf["FulfillmentPlanType"].FetchString())).FirstOrDefault();
            }
        }

        /// <summary>
        /// Subscribes an org unit ("OrgUnitLink_RecID" in <paramref name="parameters"/>; none = everyone) to an offering; one active subscription per org unit.
        /// </summary>
        public static SubscriptionUpdate CreateSubscription(scServiceReqTemplate template, Dictionary<string, object> parameters, SubscriptionType subscriptionType,
            ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            // A null template or one without a RecId fails before any connection is opened.
            if (template == null || string.IsNullOrEmpty(template.strRecId))
                return new SubscriptionUpdate { bSuccess = false, strMessage = "The request offering is empty." };
            var orgUnitId = GetOrgUnitParameter(parameters);
            using (var connection = new Connection(sessionContext))
            {
                // Existence is checked through the offering's name on a separate connection; a
                // null name result stops here with a failure.
                if (ServiceReqTemplateController.GetEnglishNameByTemplateId(template.strRecId, sessionContext) == null)
                    return new SubscriptionUpdate { bSuccess = false, strMessage = "Request offering " + template.strRecId + " does not exist." };
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("RecId", "OrgUnitLink_RecID");
                    query.AddTable(SubscriptionTable);
                    query.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == template.strRecId && r.tf["Status"] == ServiceReqTemplateController.SubscriptionActiveStatus);
                    // All active subscriptions of the offering are fetched and compared in memory.
                    // A null org unit on either side becomes an empty string and case is ignored.
                    // So a second everyone-subscription, or a second one for the same org unit, is
                    // refused and the existing subscription id is returned.
                    var existing = query.Select(r => new { Id = r.tf["RecId"].FetchString(), OrgUnit = r.tf["OrgUnitLink_RecID"].FetchString() ?? string.Empty }).ToList()
                        .FirstOrDefault(e => string.Equals(e.OrgUnit, orgUnitId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                        return new SubscriptionUpdate { bSuccess = false, strSubscriptionRecId = existing.Id, strMessage = "The org unit is already subscribed to this offering." };
                }
                // The RecId is generated here so it can be returned without reading the row back.
                var recId = ODB.NewGuid();
                using (var insert = new Insert(SubscriptionTable) { Connection = connection })
                {
                    insert.SetValue("RecId", recId);
                    insert.SetValue("ServiceReqTemplateLink_RecID", template.strRecId);
                    // orgUnitId is null when no org unit was passed, which makes this a
                    // subscription for everyone.
                    insert.SetValue("OrgUnitLink_RecID", orgUnitId);
                    // SubscriptionType is stored as the enum member's name, and DateSubscribed is
                    // stored in UTC.
                    insert.SetValue("SubscriptionType", subscriptionType.ToString());
                    insert.SetValue("Status", ServiceReqTemplateController.SubscriptionActiveStatus);
                    insert.SetValue("DateSubscribed", DateTime.UtcNow);
                    ServiceReqCategoryController.SetModified(insert, sessionContext, true);
                    insert.Execute();
                }
                return new SubscriptionUpdate { bSuccess = true, strSubscriptionRecId = recId };
            }
        }

        public static SubscriptionUpdate UpdateSubscription(scServiceReqSubscription subscription, Dictionary<string, object> parameters, SubscriptionType subscriptionType,
            ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            // The subscription record id is preferred and strRecId is the fallback. If both are
            // missing, a failed result is returned without opening a connection.
            var recId = subscription?.strSubscriptionRecId ?? subscription?.strRecId;
            if (string.IsNullOrEmpty(recId))
                return new SubscriptionUpdate { bSuccess = false, strMessage = "The subscription is empty." };
            using (var connection = new Connection(sessionContext))
            using (var update = new Update(SubscriptionTable) { Connection = connection })
            {
                // A missing or empty OrgUnitLink_RecID parameter keeps the subscription's current
                // org unit, so this path cannot switch a subscription back to everyone.
                update.SetValue("OrgUnitLink_RecID", GetOrgUnitParameter(parameters) ?? subscription.strOrgUnitId);
                update.SetValue("SubscriptionType", subscriptionType.ToString());
                ServiceReqCategoryController.SetModified(update, sessionContext, false);
                // Only an active row is changed. Zero affected rows becomes bSuccess false with a
                // not-active message, and an unknown id ends the same way.
                update.AddWhere(r => r.tf["RecId"] == recId && r.tf["Status"] == ServiceReqTemplateController.SubscriptionActiveStatus);
                var done = update.Execute() > 0;
                return new SubscriptionUpdate { bSuccess = done, strSubscriptionRecId = recId, strMessage = done ? null : "Subscription " + recId + " is not active." };
            }
        }

        public static SubscriptionUpdate CancelSubscription(string subscriptionId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var update = new Update(SubscriptionTable) { Connection = connection })
            {
                // Cancelling changes the status and keeps the row. Because of the Active filter,
                // cancelling a second time reports failure.
                update.SetValue("Status", CancelledStatus);
                ServiceReqCategoryController.SetModified(update, sessionContext, false);
                update.AddWhere(r => r.tf["RecId"] == subscriptionId && r.tf["Status"] == ServiceReqTemplateController.SubscriptionActiveStatus);
                var done = update.Execute() > 0;
                return new SubscriptionUpdate { bSuccess = done, strSubscriptionRecId = subscriptionId, strMessage = done ? null : "Subscription " + subscriptionId + " is not active." };
            }
        }

        private static string GetOrgUnitParameter(Dictionary<string, object> parameters)
        {
            object value;
            // A null dictionary, a missing key and a value that converts to an empty string all
            // give null, which callers read as no org unit given.
            if (parameters == null || !parameters.TryGetValue("OrgUnitLink_RecID", out value))
                return null;
            var text = Convert.ToString(value);
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}

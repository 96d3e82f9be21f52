/*
 * Manages event subscriptions and their queue of notifications. Subscribe checks the business
 * object and the filter and field parameters, resolves an optional relationship, and stores the
 * subscription as a business rule. GetNotifications reads a service's queued events from
 * EventTable in RecId order. ConfirmNotifications deletes the events the service has processed,
 * using those RecIds. Every method reports failures through the response's result codes and
 * messages instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DataLayer;
using ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public partial class EventSubscriptionController
    {
        /// <summary>
        /// Each early return sets ResultMsg from ExtraInfo. Expires is set only when the rule was
        /// inserted.
        /// </summary>
        public static SubscriptionResponse Subscribe(ISessionContext context, string boType, short operationType, string filter, string fields,
            string subscriptionId, int escServiceId, string boRecId, string relationshipName)
        {
            SubscriptionResponse response = new SubscriptionResponse();

            try
            {
                using (var connection = new Connection(context))
                {
                    var tableMeta = Meta.Readonly.Get<ReadOnly.ITableMetaData>(boType, context, connection);
                    if (tableMeta == null)
                    {
                        response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                        response.ExtraInfo = string.Format("Business object '{0}' was not found in database {1}", boType, context.ApplicationID());
                        response.ResultMsg = response.ExtraInfo;
                        return response;
                    }

                    // Validation reports through the response passed by ref. The method goes on
                    // only if the code is still Success afterwards.
                    ValidateSubscribeParamsForTenant(context, tableMeta, filter, fields, ref response, relationshipName, connection);
                    if (response.ResultCode != SubscriptionResponseCodes.Success)
                    {
                        response.ResultMsg = response.ExtraInfo;
                        return response;
                    }

                    string relationshipTag = null;
                    string otherTableRef = null;
                    // Without a relationship name, the tag and other-table reference stay null
                    // when the rule is created.
                    if (!string.IsNullOrEmpty(relationshipName))
                    {
                        GetRelationshipInformation(context, tableMeta, relationshipName, out relationshipTag, out otherTableRef, connection);
                    }

                    CreateAndInsertBusinessRule(context, boType, operationType, filter, fields, subscriptionId, escServiceId, boRecId, otherTableRef, relationshipTag, connection);
                    response.Expires = SubscriptionExpirationPeriod;
                }
            }
            catch (SqlException ex)
            {
                response.ExtraInfo = ex.Message;
                // A SQL error whose message contains "Timeout" in any case gets OperationTimeout
                // and a retry message. Other SQL errors keep only ExtraInfo, with ResultMsg left
                // unset.
                if (ex.Message.IndexOf(@"Timeout", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    response.ResultMsg = "Database is unavailable for now. Please try later.";
                    response.ResultCode = SubscriptionResponseCodes.OperationTimeout;
                    return response;
                }
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }
            catch (Exception ex)
            {
                response.ExtraInfo = ex.Message;
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }

            return response;
        }

        public static SubscriptionNotificationsResponse GetNotifications(ISessionContext context, int escServiceId, string subscriptionId, int maxRecords)
        {
            // the events that the subscriptions' notification rules queued for the service, oldest first
            var response = new SubscriptionNotificationsResponse();
            var notifications = new List<SubscriptionNotification>();
            try
            {
                using (var connection = new Connection(context))
                using (var query = new Query { Connection = connection })
                {
                    query.AddTable(EventTable);
                    query.AddFields("RecId", "subscription_id", "bo_type", "bo_recid", "bo_tenant_id", "event_type", "esc_service_id");
                    query.AddWhere(r => r.tf["esc_service_id"] == (DataValue)escServiceId);
                    if (!string.IsNullOrEmpty(subscriptionId))
                    {
                        query.AddWhere(r => r.tf["subscription_id"] == (DataValue)subscriptionId);
                    }
                    query.AddOrderBy(r => r.tf["RecId"]);
                    foreach (Record r in query)
                    {
                        // A maxRecords of zero or less means no limit. Otherwise reading stops
                        // once that many events are collected, and the earliest RecIds are kept.
                        if (maxRecords > 0 && notifications.Count >= maxRecords)
                        {
                            break;
                        }
                        // The event's RecId is returned as a decimal id, which is the value the
                        // client passes back to ConfirmNotifications.
                        notifications.Add(new SubscriptionNotification(r.tf["bo_recid"].FetchString(), escServiceId, r.tf["subscription_id"].FetchString(),
                            Convert.ToInt32(r.tf["event_type"].GetValue()), r.tf["bo_type"].FetchString(), r.tf["bo_tenant_id"].FetchString(),
                            Convert.ToDecimal(r.tf["RecId"].GetValue())));
                    }
                }
            }
            catch (Exception ex)
            {
                // The events read before the failure are still returned along with the error code.
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                response.ResultMsg = ex.Message;
            }
            response.Notifications = notifications.ToArray();
            return response;
        }

        public static SubscriptionResponse ConfirmNotifications(ISessionContext context, int escServiceId, decimal[] eventIds)
        {
            // the delivered events of the service leave the queue
            var response = new SubscriptionResponse();
            // Nothing to confirm returns the default response without opening a connection.
            if (eventIds == null || eventIds.Length == 0)
            {
                return response;
            }
            try
            {
                // The cast to int drops any fractional part. A value outside the int range throws
                // OverflowException, which the catch turns into InternalServerError.
                var ids = eventIds.Select(id => (int)id).ToList();
                using (var connection = new Connection(context))
                using (var delete = new Delete(EventTable) { Connection = connection })
                {
                    // The service id is part of the filter, so a service can only remove its own
                    // events even if it sends other RecIds.
                    delete.AddWhere(r => r.tf["esc_service_id"] == (DataValue)escServiceId && SQLFunctions.In(r.tf["RecId"], ids));
                    delete.Execute();
                }
            }
            catch (Exception ex)
            {
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                response.ExtraInfo = ex.Message;
                response.ResultMsg = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Queue table read by GetNotifications and cleared by ConfirmNotifications.
        /// </summary>
        private const string EventTable = "Bradalin_ops_workflow_event";
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using DataLayer;
using ServiceManager.Logging;
using ComponentConfigDefinition = SaaS.ComponentConfigDefinition;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Management;
using SaaS.WebUI.ServiceAPI.EventSubscription;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "SaaS.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class EventSubscriptionService : ServiceAPIBase
    {
        private LogAccess logAccess = new LogAccess();

        #region Exposed service methods

        /// <summary>
        /// The method is called to subscribe at the database(tenant/application)
        /// </summary>
        /// <param name="sessionKey">Previously obtained user credentials;</param>
        /// <param name="boType">Root BO type on which the specified action should be monitored and executed (AffectedBOTable in PAL); Ex. incident, change and contact.</param>
        /// <param name="tenantId">ID of tenant (aka database) on which the subscription is going to be created.</param>
        /// <param name="operationType">Type of action on which the escalation should be triggered. Values can be bitwise combined.</param>
        /// <param name="filter">Comma Separated List of fields that are considered for trigger operation. Service SHOULD check the existence of specifed fields prior performing the subscribe action. 
        /// If the field is specified that does not exists(eigher as TableMetadata field or System named field CreatedDateTime, LastModDateTime, CreatedBy, LastModBy), respond that operation is failed.
        /// You can specify empty string to ignore this parameter. In this case fields will be omitted and eventHandler will be called for every action that matches other parameters.</param>
        /// <param name="fields">Comma Separated List of the fields which values should be provided during the execution of escalation action. If some field is not exist (same resolution algorithm as for 'filter' parameter), then this field should be omitted. If the caller have the modified set of fields (modified OnUpdate for example), to avoid double fetch, he uses fields parameter with the same set of fields as in filter parameter.</param>
        /// <param name="subscriptionId">Identifier of subscription created by the client. Should be unique acros all consumers of web service.</param>
        /// <param name="escServiceId">Event SubscriptionController service URL endpoint of caller (HR 111073)</param>
        /// <returns> 0 - OK, 1 - table does not exists, 2 - filter fields does not exists, 3 - field does not exists, 4 - subscription already exists.</returns>
        [WebMethod]
        public SubscriptionResponse Subscribe(string sessionKey,
                                              string boType,
                                              string tenantId,
                                              short operationType,
                                              string filter,
                                              string fields,
                                              string subscriptionId,
                                              int escServiceId,
                                              string boRecId)
        {
            string subscribeMessage = string.Format("Subscribe method is called. boType={0}, tenantId={1}, operationType={2}, filter={3}, fields={4}, subsriptionId={5}, escServiceId={6}, objectId={7}", boType, tenantId, operationType, filter, fields, subscriptionId, escServiceId, boRecId ?? "(none)");
            logAccess.LogInfo("Subscription", SubSystemID.Subscription, new LoggingContext(tenantId), subscribeMessage);
            return SubscribeWithRelationship(sessionKey, boType, tenantId, operationType, filter, fields, subscriptionId, escServiceId, boRecId, string.Empty);
        }

        [WebMethod]
        public SubscriptionResponse SubscribeWithRelationship( string sessionKey,
                                                string boType,
                                                string tenantId,
                                                short operationType,
                                                string filter,
                                                string fields,
                                                string subscriptionId,
                                                int escServiceId,
                                                string boRecId,
                                                string relationshipName)
        {
            string subscribeMessage = string.Format("Subscribe method is called. boType={0}, tenantId={1}, operationType={2}, filter={3}, fields={4}, subsriptionId={5}, escServiceId={6}, objectId={7}", boType, tenantId, operationType, filter, fields, subscriptionId, escServiceId, boRecId ?? "(none)");
            logAccess.LogInfo("Subscription", SubSystemID.Subscription, new LoggingContext(tenantId), subscribeMessage);

            if (this.SessionContext is ISessionContextEx)
            {
                ChangeLogger.SetTxIdInSessionContext(this.SessionContext as ISessionContextEx);
            }

            var response = EventSubscriptionController.Subscribe(GetContext(tenantId, sessionKey), boType, operationType, filter, fields, subscriptionId, escServiceId, boRecId, relationshipName);

            if (response.ResultCode != SubscriptionResponseCodes.Success)
            {
                subscribeMessage = string.Format("Error Code: {0}, Error Description: {1}", response.ResultCode, response.ExtraInfo);
                logAccess.LogError("SubscriptionError", SubSystemID.Subscription, new LoggingContext(tenantId), subscribeMessage);
            }
            return response;
        }

        /// <summary>
        /// The method is called to unsubscribe from the database(tenant/application)
        /// </summary>
        /// <param name="sessionKey">Previously obtained user credentials;</param>
        /// <param name="tenantId">ID of tenant (aka database) on which the subscription is going to be created.</param>
        /// <param name="subscriptionId">Identifier of subscription created by the client.</param>
        /// <returns>0 - OK, 5 - not found</returns>
        [WebMethod]
        public SubscriptionResponse Unsubscribe(string sessionKey,
                                                string tenantId,
                                                string subscriptionId)
        {
            string logMessage = "Unsubscribe method is called. tenantId=" + tenantId + ", subsriptionId=" + subscriptionId;
            logAccess.LogInfo("Subscription", SubSystemID.Subscription, new LoggingContext(tenantId), logMessage);

            if (this.SessionContext is ISessionContextEx)
            {
                ChangeLogger.SetTxIdInSessionContext(this.SessionContext as ISessionContextEx);
            }


            var response = EventSubscriptionController.UnSubscribe(GetContext(tenantId, sessionKey), subscriptionId);

            if (response.ResultCode != SubscriptionResponseCodes.Success)
            {
                logMessage = string.Format("Error Code: {0}, Error Description: {1}", response.ResultCode, response.ExtraInfo);
                logAccess.LogError("SubscriptionError", SubSystemID.Subscription, new LoggingContext(tenantId), logMessage);
            }

            return response;
        }

        /// <summary>
        /// The method is called to refresh period of subscription
        /// </summary>
        /// <param name="sessionKey">Previously obtained user credentials;</param>
        /// <param name="tenantId">ID of tenant (aka database) on which the subscription is going to be created.</param>
        /// <param name="subscriptionId">Identifier of subscription created by the client.</param>
        /// <returns>0 - OK, 5 - not found</returns>
        [WebMethod]
        public SubscriptionResponse Refresh(string sessionKey,
                                                string tenantId,
                                                string subscriptionId)
        {
            string logMessage = "Refresh method is called. tenantId=" + tenantId + ", subsriptionId=" + subscriptionId;
            logAccess.LogInfo("SubscriptionError", SubSystemID.Subscription, new LoggingContext(tenantId), logMessage);

            if (this.SessionContext is ISessionContextEx)
            {
                ChangeLogger.SetTxIdInSessionContext(this.SessionContext as ISessionContextEx);
            }

            var response = EventSubscriptionController.Refresh(GetContext(tenantId, sessionKey), subscriptionId);

            if (response.ResultCode != SubscriptionResponseCodes.Success)
            {
                logMessage = string.Format("Error Code: {0}, Error Description: {1}", response.ResultCode, response.ExtraInfo);
                logAccess.LogError("SubscriptionError", SubSystemID.Subscription, new LoggingContext(tenantId), logMessage);
            }

            return response;
        }

        /// <summary>
        /// Get Ids of all available tenants (aka applications) that are allowed for SaaS subscription.
        /// </summary>
        [WebMethod]
        public SubscriptionTenantsResponse GetAllTenantIds()
        {
            string logMessage = "GetAllTenantIds method is called.";
            logAccess.LogInfo("SubscriptionError", SubSystemID.Subscription, new LoggingContext("SystemLog"), logMessage);
            return new SubscriptionTenantsResponse { TenantIds = ManagementInstance.GetAllApplicationIds().ToArray() };
        }

        /// <summary>
        /// Method is to be called by ServiceMonitor service only. Reads notified events from subscription notification table
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public SubscriptionNotificationsResponse GetNotifications(string sessionKey, string tenantId, int escServiceId, string subscriptionId, int maxRecords)
        {
            return EventSubscriptionController.GetNotifications(GetContext(tenantId, sessionKey), escServiceId, subscriptionId, maxRecords);
        }

        /// <summary>
        /// Method to be called by ServiceMonitor service only. confirms that all notified events are delivered, removes this service from lease table. should be last called at the end of previously called Notify() operation
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public SubscriptionResponse ConfirmNotifications(string sessionKey, string tenantId, int escServiceId, decimal[] eventIds)
        {
            return EventSubscriptionController.ConfirmNotifications(this.GetContext(tenantId, sessionKey), escServiceId, eventIds);
        }

        #endregion
    }
}

/*
 * Data carriers for reading notifications. SubscriptionNotification holds one notified event: the
 * record, the subscription, the caller's service id, the event type, the object type, the tenant
 * and the event id. SubscriptionNotificationsResponse wraps an array of these with a result code
 * and a message. The parameterless constructors let serializers create instances and then fill the
 * public properties.
 */
using Microsoft.SqlServer.Server;
using System.Web;

namespace SaaS.WebUI.Services
{
    public class SubscriptionNotification
    {
        public string BORecId { get; set; }
        public int EscServiceId { get; set; }
        public string SubscriptionId { get; set; }
        public int EventType { get; set; }
        public string BOType { get; set; }
        public string BOTenantId { get; set; }
        public decimal EventId { get; set; }

        public SubscriptionNotification(){}

        public SubscriptionNotification(string boRecId, int escServiceId, string subscriptionId, int eventType, string boType, string boTenantId, decimal eventId)
        {
            BORecId = boRecId;
            EscServiceId = escServiceId;
            SubscriptionId = subscriptionId;
            EventType = eventType;
            BOType = boType;
            BOTenantId = boTenantId;
            EventId = eventId;
        }
    }

    public class SubscriptionNotificationsResponse
    {
        /// <summary>
        /// Defaults to Success, so a response built only from notifications reports success.
        /// </summary>
        private SubscriptionResponseCodes resultCode = SubscriptionResponseCodes.Success;

        public SubscriptionResponseCodes ResultCode
        {
            get { return this.resultCode; }
            set { this.resultCode = value; }
        }

        private string resultMsg = string.Empty;

        public string ResultMsg
        {
            get { return this.resultMsg; }
            set { this.resultMsg = value; }
        }

        /// <summary>
        /// Stays null after the parameterless constructor until it is set.
        /// </summary>
        public SubscriptionNotification[] Notifications { get; set; }

        public SubscriptionNotificationsResponse(){}

        public SubscriptionNotificationsResponse(SubscriptionNotification[] notifications)
        {
            Notifications = notifications;
        }
    }
}

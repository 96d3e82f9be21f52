/*
 * Broadcasts a feed change to the SignalR clients of one application's group through the hub
 * context of SocialFeedHub. A single shared instance is created once at type initialization, and
 * the private constructor prevents any other.
 */
using Microsoft.AspNet.SignalR;

namespace SaaS.WebUI.SocialIT
{
    public sealed class MessengerProxy
    {
        private const string HubName = "SocialFeedHub";

        private static readonly MessengerProxy instance = new MessengerProxy();

        private MessengerProxy()
        {
        }

        public static MessengerProxy Instance
        {
            get { return instance; }
        }

        public void BroadCastMessage(string applicationId, Feed feed, NotificationType notificationType, string addinInstanceId, string clientId)
        {
            var hubContext = GlobalHost.ConnectionManager.GetHubContext(HubName);
            // The group is named by applicationId exactly as passed, and broadcastMessage is
            // resolved dynamically on the clients. The notification type is sent as its enum name,
            // e.g. "Insert".
            hubContext.Clients.Group(applicationId).broadcastMessage(feed, notificationType.ToString(), addinInstanceId, clientId);
        }
    }
}

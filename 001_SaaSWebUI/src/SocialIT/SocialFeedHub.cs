using System.Linq;
using System.Threading.Tasks;
using DataLayer;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace SaaS.WebUI.SocialIT
{
    /// <summary>
    /// The hub of the social feed: a browser of a signed-in user joins its tenant's group, to which MessengerProxy broadcasts
    /// the feeds posted, changed and removed.
    /// </summary>
    [HubName("SocialFeedHub")]
    public class SocialFeedHub : Hub
    {
        public override Task OnConnected()
        {
            Cookie sid;
            var key = Context.RequestCookies.TryGetValue(ContextConst.SidCookie, out sid) ? SessionKey.Parse(sid.Value) : null;
            if (key != null)
            {
                // the group is named as FeedController.PushNotification names it: the tenant id's letters and digits
                Groups.Add(Context.ConnectionId, new string(key.TenantID.Trim().Where(char.IsLetterOrDigit).ToArray()));
            }
            return base.OnConnected();
        }
    }
}

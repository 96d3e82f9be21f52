/*
 * Provides web methods that create synthetic social activity for load generation. Login authorizes
 * with an API key and then selects the admin role. AddConversationFeed and
 * GeneratePureNotifications first call AssertAuthAndClearAllPools, which restores the session from
 * the sid cookie and runs SessionAssert and AdminRightsAssert, and then use FeedController. Logout
 * removes the session record and clears SendCookies. Every web method clears all SQL connection
 * pools before its database work.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using DataLayer;
using DataLayer.Security;
using DataLayer.Cache.Implementation;
using HEAT.ServiceHelpers.Security;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using HttpCookie = System.Web.HttpCookie;

namespace SaaS.WebUI.SocialIT.Services
{
    /// <summary>
    /// A web service to help generate social load.
    /// </summary>
    [ScriptService]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [WebService(Namespace = @"http://tempuri.org/")] // WebService is an attribute from System.Web.Services namespace
    public class SocialLoadGenerator : AppWebService
    {
        /// <summary>
        /// Default ctor.
        /// </summary>
        public SocialLoadGenerator()
        {
        }

        public SocialLoadGenerator(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {

        }

        /// <summary>
        /// Login as a certain user.
        /// </summary>
        [WebMethod]
        public void Login(string user, string key)
        {
            // A null or empty user is rejected before any pool or session work.
            if (string.IsNullOrEmpty(user))
            {
                throw new ArgumentException("Name is empty.");
            }
            // ClearAllPools empties every SqlClient connection pool in the process, so later
            // connections are opened fresh.
            SqlConnection.ClearAllPools();

            // Authorization uses the API key, the current System.Web context and the outgoing
            // cookies converted by ContextConverter.
            var context = SessionController.AuthorizeAPIKey(key, System.Web.HttpContext.Current, ContextConverter.Convert(SendCookies), AppPath, null, null, null);
            if (context.Authorized)
            {
                // The admin role is selected only for an authorized context, and the Connection is
                // disposed once SelectRole returns.
                using (var connection = new Connection(this.SessionContext))
                    SessionController.SelectRole(SecurityAdministration.GetAdminRole(connection), this.SessionContext, System.Web.HttpContext.Current, false);
            }
        }

        /// <summary>
        /// Logout for the load generator and cleanup all session for the current user.
        /// </summary>
        [WebMethod]
        public void Logout()
        {
            // Every exception is discarded, so Logout returns normally even if a step fails; the
            // steps after a failing one are then skipped.
            try
            {
                SqlConnection.ClearAllPools();
                DataLayer.SessionInfo.CleanUpSessionRecord(this.SessionContext.ApplicationID(), this.SessionContext.SessionId());
                SendCookies.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Asserts the auth.
        /// </summary>
        private void AssertAuthAndClearAllPools()
        {
            SqlConnection.ClearAllPools();

            // The sid cookie is read from the request first and, if that is absent, from
            // SendCookies under ContextConst.SidCookie.
            HttpCookie sidCookie = ContextConverter.Convert(SecurityHelper.GetSidCookie(ContextConverter.Convert(System.Web.HttpContext.Current)) ?? CookieController.GetCookie(ContextConverter.Convert(SendCookies), ContextConst.SidCookie));
            // With no cookie, SessionAssert is called at once, and any exception it raises ends
            // the method here.
            if (sidCookie == null)
                SessionAssert();

            SessionKey sessionKey = sidCookie != null ? SessionKey.Parse(sidCookie.Value) : null;
            if (sessionKey != null)
            {
                SessionInfo sessionInfo = SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID);
                if (sessionInfo != null)
                {
                    // The context is set before the asserts below so they check the restored
                    // session. If the key or the record is missing, they check whatever context
                    // the request already has.
                    SecurityController.SetSessionContextForRequest(System.Web.HttpContext.Current, sessionInfo, true);
                }
            }

            SessionAssert();
            AdminRightsAssert();
        }

        /// <summary>
        /// Creates a conversation in the urx zone.
        /// </summary>
        [WebMethod]
        public void AddConversationFeed(string message)
        {
            AssertAuthAndClearAllPools();
            // A new GUID for each call gives every generated conversation its own clientId; the
            // parent is null and no visibility is set.
            var clientId = Guid.NewGuid().ToString();
            FeedController.InsertFeed(this.SessionContext, message, null, clientId, visibility: null);
        }

        /// <summary>
        /// Generates pure notifications.
        /// </summary>
        [WebMethod]
        public void GeneratePureNotifications(int count)
        {
            AssertAuthAndClearAllPools();
            // A count of zero or less generates nothing.
            for (int i = 0; i < count; i++)
            {
                // Ids and message text come from new GUIDs in the N format (32 hex digits, no
                // hyphens); the other arguments are fixed values.
                var feed = new Feed(
                    System.Guid.NewGuid().ToString("N"), string.Format("message {0}", System.Guid.NewGuid().ToString("N")),
                    null, "tester", "tester", Guid.NewGuid().ToString("N"), 0, string.Empty,
                    DateTime.UtcNow, 0);
                // Each feed is pushed as NotificationType.NewRecord, with another new GUID as the
                // last argument.
                FeedController.PushNotification(this.SessionContext, feed, NotificationType.NewRecord, Guid.NewGuid().ToString("N"));
                feed.Message += "Updated";
            }
        }
    }
}

using System;
using System.Linq;
using DataLayer;

namespace HEAT.ServiceHelpers.SocialIT
{
    public static partial class FeedHelper
    {
        /// <summary>
        /// Announces to the social feed that a message was created for the business object outside of the feed (for example by a quick action).
        /// </summary>
        public static void OnNewFeedCreatedOutside(ISessionContext sessionContext, string businessObjectId)
        {
            // the newest message about the record goes to the feed's listeners as a new feed
            string feedRecId;
            using (var conn = new Connection(sessionContext))
            using (var query = new Query { Connection = conn })
            {
                query.AddTable("SocialFeeds");
                query.AddFields("RecId");
                query.AddWhere(r => r.tf["ParentLink_RecID"] == businessObjectId);
                query.AddOrderBy(r => r.tf["PostedDateTime"], MetaDataDefinition.OrderByDirection.Descending);
                feedRecId = query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault();
            }
            if (feedRecId == null)
            {
                throw new ArgumentException("No feed was found for the business object " + businessObjectId);
            }

            var feed = GetFeedById(sessionContext, feedRecId);
            feed.EncodeAll();
            SaaS.WebUI.SocialIT.FeedController.PushNotification(sessionContext, feed, SaaS.WebUI.SocialIT.NotificationType.Insert, null);
        }
    }
}

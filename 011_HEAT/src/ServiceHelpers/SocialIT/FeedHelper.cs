using System;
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
            throw new NotImplementedException();
        }
    }
}

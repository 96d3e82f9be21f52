using System.Linq;
using HEAT.ServiceHelpers.SocialIT;
using SaaS.Tests.Admin;
using SaaS.WebUI.SocialIT;
using Xunit;

namespace SaaS.Tests.Reports
{
	// W8: Social IT feeds and their comments (FeedsService AddFeed, GetComments)
	public class SocialFeedTests
	{
		[Fact]
		public void ACommentIsReadBackUnderItsFeed()
		{
			var session = AdminSession.Admin();

			var feed = FeedController.InsertFeed(session, "The mail server moves <b>tonight</b><script>x()</script>", null, "c1", null);
			FeedController.InsertFeed(session, "Which hours exactly?", feed.RecId, "c1", null);

			Assert.Equal("The mail server moves <b>tonight</b>", feed.Message);
			Assert.Equal("Admin", feed.PostedById);
			var comments = FeedHelper.GetChildFeedsByParentId(session, 10, null, null, feed.RecId, false);
			Assert.Equal(new[] { "Which hours exactly?" }, comments.Select(c => c.Message));
			Assert.Empty(FeedHelper.GetChildFeedsByParentId(session, 10, null, null, "NoSuchFeed", false));
			Assert.Throws<System.ArgumentException>(() => FeedHelper.OnNewFeedCreatedOutside(session, "NoSuchRecord"));
		}
	}
}

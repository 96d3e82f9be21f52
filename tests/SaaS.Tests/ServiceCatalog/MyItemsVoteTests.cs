using System;
using HEAT.MyItems.Controllers;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// My Items (C3): an approver's vote on a request through MyItemsController, on the votes of 05-catalog.sql and 99j-votes.sql.
	/// </summary>
	public class MyItemsVoteTests
	{
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		[Fact]
		public void VoteIsStoredWithItsStatusAndReason()
		{
			var vote = MyItemsController.SubmitVote("A7000000000000000000000000000002", true, "fine", _admin, () => new global::DataLayer.ExecuteAction());

			Assert.Equal("Approved", vote.Status_En);
			Assert.Equal("", vote.Error);
			Assert.NotNull(vote.VotedDateTime);
		}

		// a self-service user votes on an approval of which he is the approver (99j-votes.sql)
		[Fact]
		public void ASelfServiceApproverDeniesWithAReason()
		{
			var vote = MyItemsController.SubmitVote("A7000000000000000000000000038002", false, "not needed", new CatalogSession("User1", "SelfService"), () => new global::DataLayer.ExecuteAction());

			Assert.Equal("Denied", vote.Status_En);
			Assert.Equal("", vote.Error);
		}

		// the approval of another approver (Admin, 05-catalog.sql) is not among a self-service user's votes (99t-rowconds.sql)
		[Fact]
		public void ASelfServiceUserCannotVoteOnAnotherApproversApproval()
		{
			Assert.Throws<InvalidOperationException>(() => MyItemsController.SubmitVote("A7000000000000000000000000000001", true, "", new CatalogSession("User1", "SelfService"), () => new global::DataLayer.ExecuteAction()));
		}

		[Fact]
		public void VoteOnAnUnknownApprovalIsRefused()
		{
			Assert.Throws<InvalidOperationException>(() => MyItemsController.SubmitVote("A70000000000000000000000000000FF", false, "no", _admin, () => null));
		}
	}
}

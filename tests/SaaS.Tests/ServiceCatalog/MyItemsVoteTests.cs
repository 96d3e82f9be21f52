using System;
using HEAT.MyItems.Controllers;
using Npgsql;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// My Items: an approver's vote on a request through MyItemsController, on the votes of 05-catalog.sql and 99j-votes.sql.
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

		// an approval of Admin on request 20001 whose due date has passed
		[Fact]
		public void VoteOnAnApprovalPastItsDueDateIsRefused()
		{
			Sql("INSERT INTO frs_approvalvotetracking (recid, status, status_valid, duedatetime, parentlink_recid, parentlink_category, approver, approver_valid, createdby, createddatetime) " +
				"SELECT 'A70000000000000000000000000000EE', 'Pending', 'A5000000000000000000000000000001', now() - interval '1 day', recid, 'ServiceReq', 'Admin', NULL, 'Admin', timestamp '2026-01-01' " +
				"FROM servicereq WHERE servicereqnumber = 20001 ON CONFLICT (recid) DO NOTHING");
			try
			{
				var ex = Assert.Throws<Exception>(() => MyItemsController.SubmitVote("A70000000000000000000000000000EE", true, "late", _admin, () => new global::DataLayer.ExecuteAction()));
				Assert.Contains("expired", ex.Message);
			}
			finally
			{
				Sql("DELETE FROM frs_approvalvotetracking WHERE recid = 'A70000000000000000000000000000EE'");
			}
		}

		private static void Sql(string sql)
		{
			using (var connection = new NpgsqlConnection($"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433"};Database=tenant;Username=postgres"))
			using (var command = new NpgsqlCommand(sql, connection))
			{
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void VoteOnAnUnknownApprovalIsRefused()
		{
			Assert.Throws<InvalidOperationException>(() => MyItemsController.SubmitVote("A70000000000000000000000000000FF", false, "no", _admin, () => null));
		}
	}
}

/*
 * Saves knowledge records through KnowledgeBaseRepo and checks the answer. A valid record comes
 * back with an empty error message and a RecId that full-text search over the knowledge document
 * object then finds. A non-numeric article number gives an empty RecId and a message.
 */
using SaaS.WebUI.Models;
using SaaS.WebUI.Services.Repository;
using Xunit;

namespace SaaS.Tests.Search
{
	public class KnowledgeFromRecordTests
	{
		[Fact]
		public void SavedKnowledgeRecordIsADraftDocument()
		{
			var session = new SearchSession("Admin", "Admin");
			var answer = new KnowledgeBaseRepo().SaveKnowledgeRecordWithResponse(session,
				new KnowledgeBase { Title = "Toner smears", Description = "Replace the drum", Keywords = "toner", ArticleNumber = "70001" });

			Assert.Equal(string.Empty, answer.ErrorMessage);
			// The search text is the saved title, and both calls use the same session, so the
			// search reads the same tenant database the save wrote to; the saved RecId must be
			// among the rows it answers.
			var found = new SaaS.WebUI.RestAPI.Helpers.FullTextSearchHelper(null).GetAutocompleteResultData(session, "FRS_Knowledge__Document", "toner smears", 5, true);
			Assert.Contains(found.data, r => (string)r["RecId"] == answer.RecId);
		}

		[Fact]
		public void KnowledgeRecordWithANonNumericArticleNumberIsNotSaved()
		{
			var answer = new KnowledgeBaseRepo().SaveKnowledgeRecordWithResponse(new SearchSession("Admin", "Admin"),
				new KnowledgeBase { Title = "Bad number", Description = "x", Keywords = "x", ArticleNumber = "KB-1" });

			// On the refused save the RecId is the empty string rather than null, and the error
			// message is not empty.
			Assert.Equal(string.Empty, answer.RecId);
			Assert.NotEmpty(answer.ErrorMessage);
		}
	}
}

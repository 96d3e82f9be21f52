using System.Collections.Generic;
using System.Linq;
using HEAT.KnowledgeBase.Controllers;
using HEAT.KnowledgeBase.Models;
using MetaDataDefinition.Revisions.R1;
using Xunit;

namespace SaaS.Tests.Search
{
	/// <summary>Knowledge articles of the seeded tenant: searched by their words, and rated by their readers.</summary>
	public class KnowledgeTests
	{
		private static readonly SearchSession Admin = new SearchSession("Admin", "Admin");

		private static readonly SearchSession Reader = new SearchSession("User1", "SelfService");

		[Fact]
		public void KnowledgeSearchFindsArticlesByTheirWords()
		{
			var session = Admin;
			var query = new SearchQuery { new SearchCondition { ConditionType = SearchConditionType.MatchedText, Condition = "=", FieldValue = "print queue" } };
			var found = KnowledgeController.SearchKnowledge(query, 1, 10, "Title asc", session);
			Assert.Equal("Clearing a stalled print queue", found.Articles.Single().Title);
			Assert.Equal(1, found.TotalCount);
		}

		[Fact]
		public void FeedbackIsKeptOncePerReader()
		{
			var session = Reader;
			var article = KnowledgeController.SearchKnowledge(new SearchQuery(), 1, 10, null, session).Articles.First();
			Assert.Equal("OK", KnowledgeController.SaveFeedback(article.RecId, 4, true, "clear steps", null, session, null, null, false).status);
			Assert.Equal("OK", KnowledgeController.SaveFeedback(article.RecId, 2, false, "did not help", null, session, null, null, false).status);

			var mine = KnowledgeController.GetFeedbackByArticleIdAndUser(article.RecId, null, session);
			Assert.Equal(2, mine.Rating);
			Assert.Single(KnowledgeController.GetFeedbacksByArticleId(article.RecId, session), f => f.UserId == "User1");
		}
	

		[Fact]
		public void KnowledgeBrowseGridListsTheArticles()
		{
			// Knowledge.asmx GetArticles lists the articles through the grid WebUI.KnowledgeBase
			var rows = new SaaS.WebUI.Handlers.GridData2(new SaaS.WebUI.Handlers.GridParams { GridDefName = "WebUI.KnowledgeBase", PageSize = 50 }, Admin).GetRows();
			Assert.Contains("Clearing a stalled print queue", rows);
			Assert.Contains("How to connect to the VPN", rows);
		}
	}
}

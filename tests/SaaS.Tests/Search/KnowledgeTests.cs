/*
 * Runs the knowledge controller, the browse grid and the knowledge tree handler against the seeded
 * tenant. Two static sessions, an administrator and a self-service reader, are built once and
 * shared by the tests of the class. The tree test instead takes the admin session from the admin
 * tests and saves its own articles, tagged with a random suffix. It sets a System.Web HttpContext
 * only around the handler call and clears it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.KnowledgeBase.Controllers;
using HEAT.KnowledgeBase.Models;
using MetaDataDefinition.Revisions.R1;
using Xunit;

namespace SaaS.Tests.Search
{
	/// <summary>Knowledge articles of the seeded tenant: searched by their words, and rated by their readers.</summary>
	public class KnowledgeTests
	{
		/// <summary>
		/// Static, so every test here shares this session; its constructor attaches the tenant
		/// database under a session id of its own.
		/// </summary>
		private static readonly SearchSession Admin = new SearchSession("Admin", "Admin");

		private static readonly SearchSession Reader = new SearchSession("User1", "SelfService");

		[Fact]
		public void KnowledgeSearchFindsArticlesByTheirWords()
		{
			var session = Admin;
			// A MatchedText condition searches the articles' words; with page 1 of 10 sorted by
			// title, exactly one seeded article holds the words print queue.
			var query = new SearchQuery { new SearchCondition { ConditionType = SearchConditionType.MatchedText, Condition = "=", FieldValue = "print queue" } };
			var found = KnowledgeController.SearchKnowledge(query, 1, 10, "Title asc", session);
			Assert.Equal("Clearing a stalled print queue", found.Articles.Single().Title);
			Assert.Equal(1, found.TotalCount);
		}

		[Fact]
		public void FeedbackIsKeptOncePerReader()
		{
			var session = Reader;
			// The unfiltered search's first article is the one rated, so the reader session must
			// see at least one article.
			var article = KnowledgeController.SearchKnowledge(new SearchQuery(), 1, 10, null, session).Articles.First();
			// The same reader saves twice, rating 4 and then 2, and both saves report OK rather
			// than the second being refused.
			Assert.Equal("OK", KnowledgeController.SaveFeedback(article.RecId, 4, true, "clear steps", null, session, null, null, false).status);
			Assert.Equal("OK", KnowledgeController.SaveFeedback(article.RecId, 2, false, "did not help", null, session, null, null, false).status);

			var mine = KnowledgeController.GetFeedbackByArticleIdAndUser(article.RecId, null, session);
			// The stored rating is the later 2, and only one feedback of User1 is among all of the
			// article's feedback, so a second save replaces the first instead of adding a row.
			Assert.Equal(2, mine.Rating);
			Assert.Single(KnowledgeController.GetFeedbacksByArticleId(article.RecId, session), f => f.UserId == "User1");
		}
	

		[Fact]
		public void KnowledgeBrowseGridListsTheArticles()
		{
			// Knowledge.asmx GetArticles lists the articles through the grid WebUI.KnowledgeBase
			var rows = new SaaS.WebUI.Handlers.GridData2(new SaaS.WebUI.Handlers.GridParams { GridDefName = "WebUI.KnowledgeBase", PageSize = 50 }, Admin).GetRows();
			// With a page size of 50, both seeded titles must fall within the grid's first page of
			// rows.
			Assert.Contains("Clearing a stalled print queue", rows);
			Assert.Contains("How to connect to the VPN", rows);
		}

		[Fact]
		public void TheKnowledgeTreeShowsSavedArticlesUnderTheirCategoryAndSubCategory()
		{
			// articles saved as Save.asmx CreateNewObject saves them; a sub-category of another category is refused
			var session = SaaS.Tests.Admin.AdminSession.Admin();
			// Eight hex digits of a new GUID make each run's titles unique, so articles saved by
			// earlier runs can't satisfy the assertions.
			string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
			// An empty ObjectId makes each call create a new knowledge document; the tuples of
			// name and value are mapped to the command's field values.
			Func<string, string, string, SaveAndActionResponse> save = (title, category, subCategory) => SaveBatch.CreateNewObject(session,
				new ObjectCommandData { ObjectId = "", ObjectType = "FRS_Knowledge#Document", Fields = new[] { ("Title", title + " " + tag), ("Category", category), ("SubCategory", subCategory) }
					.Select(f => new ObjectCommandDataFieldValue { Name = f.Item1, Value = f.Item2 }).ToList() });
			Assert.NotNull(save("Descale the kettle", "Facilities", "Kitchen").newObjectIds);
			Assert.NotNull(save("Update the dock", "Hardware", "Laptop").newObjectIds);
			// Printer is not a sub-category of Facilities, so this save is refused and answers
			// null newObjectIds.
			Assert.Null(save("Printer in the kitchen", "Facilities", "Printer").newObjectIds);

			// KnowledgeManagement/KBSearch.asmx GetKBObjectLinkTree as the signed-in Admin calls it; the data layer's commands read
			// their settings before the System.Web request hides App.config
			Command.SetThreadLevelCommandTimeout(60);
			// Output goes to TextWriter.Null because only the data the handler returns is
			// inspected.
			var context = SaaS.Tests.SystemWebContext.Create("http://localhost/KnowledgeManagement/KBSearch.asmx/GetKBObjectLinkTree", "", System.IO.TextWriter.Null);
			// The request items carry a token, the Admin role and the session, as a signed-in
			// request holds them.
			context.Items[SaaS.WebUI.ContextConst.SessionToken] = "token";
			context.Items[SaaS.WebUI.ContextConst.SessionRole] = "Admin";
			context.Items[SaaS.WebUI.ContextConst.SessionContext] = session;
			// HttpContext.Current is shared by the code that runs next, so the finally below
			// clears it even if the handler throws.
			System.Web.HttpContext.Current = context;
			SaaS.WebUI.Services.TreeItem root;
			// The first data item is the root; below it the levels are category, sub-category and
			// article.
			try { root = (SaaS.WebUI.Services.TreeItem)new SaaS.WebUI.KnowledgeManagement.KBSearch().GetKBObjectLinkTree().Data[0]; }
			finally { System.Web.HttpContext.Current = null; }
			// a group takes the names of its first article as typed (the lists match them without case)
			var paths = root.children.SelectMany(c => c.children.SelectMany(s => s.children.Select(a => c.Name + "/" + s.Name + "/" + a.Name))).ToList();
			// Each path joins the three levels' names with slashes and is compared without case,
			// for example Facilities/Kitchen/Descale the kettle followed by the tag.
			Assert.Contains("Facilities/Kitchen/Descale the kettle " + tag, paths, StringComparer.OrdinalIgnoreCase);
			Assert.Contains("Hardware/Laptop/Update the dock " + tag, paths, StringComparer.OrdinalIgnoreCase);
		}
	}
}

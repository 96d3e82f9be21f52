/*
 * Searches FAQ# records by text through ObjectMatchingController and then reads the first hit with
 * the FAQ.WebSelfService form. The source config names Question as the title field and Answer as
 * the preview field. A word with no match must give an empty item list. The form data is read
 * through FormService's non-public static GetFormDefinitionAndData, reached by reflection.
 */
using System.Linq;
using System.Reflection;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using SaaS.Tests.Admin;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Search
{
	// the FAQ half of the bot's knowledge base (api/rest/Config/GetBotKnowledgeBaseAndFAQ): the FAQ records that match
	// the text, each read through the form FAQ.WebSelfService
	public class BotFaqTests
	{
		[Fact]
		public void AMatchingFaqIsReadWithItsQuestionAndAnswer()
		{
			var session = AdminSession.Admin();
			var source = new SourceConfig { TableRef = "FAQ#", TitleField = "Question", PreviewField = "Answer" };

			var found = ObjectMatchingController.SearchObjectMatchings(source, null, "printer", 10, 0, null, null, null, session).items;
			Assert.Equal(new[] { "Why does the printer on floor 2 not print?" }, found.Select(i => i.title));
			// Assert.Empty needs an empty collection, not null, when nothing matches.
			Assert.Empty(ObjectMatchingController.SearchObjectMatchings(source, null, "teleporter", 10, 0, null, null, null, session).items);

			// The method is private, so a rename or signature change shows up only at run time,
			// when GetMethod returns null.
			var result = (FormServiceResult)typeof(FormService).GetMethod("GetFormDefinitionAndData", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { "FAQ.WebSelfService", found[0].recId, null, session });
			var values = result.Data.Objects.First().Value.Values;
			Assert.Equal("Check that tray 2 has paper; if it still jams, open an incident.", values["Answer"]);
		}
	}
}

/*
 * Checks rules that need no tenant rows. They cover converting saved-search metadata to and from a
 * definition with a JSON query, refusing an empty default search, looking up search functions by
 * prefix and refusing an unnamed object matching. Permission flags and the feedback rating range
 * are checked too. Several calls pass a null session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.KnowledgeBase.Controllers;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using Xunit;

namespace SaaS.Tests.Search
{
	public class SearchRuleTests
	{
		[Fact]
		public void SavedSearchQueryIsMadeFromItsConditions()
		{
			var stored = new SearchMetaData
			{
				Id = Guid.NewGuid().ToString(),
				Name = "Open printers",
				ObjectId = "Incident#",
				SearchConditions = new List<SearchCondition> { new SearchCondition { FieldName = "Subject", Condition = "=", FieldValue = "printer" } }
			};

			// Casting to SearchDefinition serializes the conditions into Query; casting a
			// definition back to SearchMetaData parses Query again, so the conditions survive the
			// round trip.
			var definition = (SearchDefinition)stored;
			var conditions = new ExtJs.JavaScriptSerializer().Deserialize<List<SearchCondition>>(definition.Query);
			Assert.Equal("Subject", conditions.Single().FieldName);
			Assert.Equal("printer", conditions.Single().FieldValue);

			var posted = new SearchDefinition { Name = "From the client", ObjectId = "Incident#", Query = definition.Query };
			Assert.Equal("printer", ((SearchMetaData)posted).SearchConditions.Single().FieldValue);
		}

		[Fact]
		public void DefaultSearchWithoutConditionsIsRefused()
		{
			// A conditions string of a single space counts as none, and the ArgumentException
			// comes even with a null session.
			Assert.Throws<ArgumentException>(() => SearchController.SaveDefaultSearch("Workspace", "Incident#", "Grid", " ", "Admin", null));
		}

		[Fact]
		public void SearchFunctionsAreThoseStartingWithTheTypedName()
		{
			// $Ye is the typed prefix: each function returned starts with it inside $( compared
			// without case, for example $(Year()).
			var functions = SearchController.GetFunctionsList("Incident#", "CreatedDateTime", null, global::DataLayer.ExpressionFunction.EvalContext.NotSet, "$Ye");
			Assert.Contains(functions, f => (string)f.GetValue(0) == "$(Year())");
			Assert.All(functions, f => Assert.StartsWith("$(Ye", (string)f.GetValue(0), StringComparison.OrdinalIgnoreCase));
		}

		[Fact]
		public void ObjectMatchingWithoutNameIsRefused()
		{
			var answer = ObjectMatchingController.InsertObjectMatching(new ObjectMatching { Name = " " }, null, null);
			Assert.False(answer.Success);
			Assert.Equal("Object matching name is required.", answer.Message);
		}

		[Fact]
		public void SearchSavedForEveryoneAsEditableCanBeChangedAndDeleted()
		{
			// A search shared with everyone as editable may be updated and deleted, while one
			// shared with everyone as view only may not be deleted.
			Permissions? saved = Permissions.EveryOne | Permissions.Editable;
			Assert.True(MetaDataDefinition.Extensions.PermissionsUpdateExtensions.IsUpdatable(saved));
			Assert.True(MetaDataDefinition.Extensions.PermissionsUpdateExtensions.IsDeletable(saved));
			Assert.False(MetaDataDefinition.Extensions.PermissionsUpdateExtensions.IsDeletable((Permissions?)(Permissions.EveryOne | Permissions.View)));
		}

		[Fact]
		public void FeedbackRatingOutsideOneToFiveIsAnError()
		{
			// A rating of 9 is outside 1 to 5, so the save answers the error status.
			var answer = KnowledgeController.SaveFeedback("0123456789ABCDEF0123456789ABCDEF", 9, true, "great", null, null, null, null, true);
			Assert.Equal(global::DataLayer.SaveAndActionResponse.statusError, answer.status);
		}
	}
}

/*
 * Tests business-object grid filters and saved searches as the designer and the search editor use
 * them. A single static Admin session is shared by both tests. The filter test saves posted JSON
 * through AppDesignCtrl, reads it back and checks which filters are offered. The search test saves
 * a definition, reads it back by its id and deletes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Search
{
	/// <summary>Grid filters of a business object, and a saved search read by its id, as the designer and the search editor use them.</summary>
	public class BusinessObjectFilterAndSavedSearchByIdTests
	{
		/// <summary>
		/// One session shared by both tests, with user name and role both Admin.
		/// </summary>
		private static readonly SearchSession Admin = new SearchSession("Admin", "Admin");

		[Fact]
		public void BusinessObjectFiltersPostedAsJsonAreSavedAndOnlyEnabledOnesOffered()
		{
			// AppDesign.asmx SaveBusinessObjectFilter receives the filter elements as JSON objects
			var data = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<BusinessObjectFilterMetaData>(
				"{\"TableRef\":\"Problem#\",\"FilterElements\":[" +
				"{\"Name\":\"Printers\",\"Description\":\"Printer problems\",\"IsEnabled\":true,\"FilterRules\":[{\"FieldRef\":\"Subject\",\"SearchConditions\":[{\"FieldName\":\"Subject\",\"Condition\":\"->\",\"FieldValue\":\"Printer\"}]}]}," +
				"{\"Name\":\"Old\",\"Description\":\"Old problems\",\"IsEnabled\":false,\"FilterRules\":[{\"FieldRef\":\"Subject\",\"SearchConditions\":[]}]}]}");
			// isNew is true only when Problem# has no filter metadata yet, so a second run saves
			// the filters as an update.
			bool isNew = Meta.Readonly.Get<IBusinessObjectFilterMetaData>("Problem#", Admin) == null;
			AppDesignCtrl.SaveBusinessObjectFilter(data, isNew, Admin);

			// Every posted element is stored in posted order, including the disabled one.
			Assert.Equal(new[] { "Printers", "Old" }, AppDesignCtrl.GetBusinessObjectFilter("Problem#", Admin).FilterElements.Select(f => f.Name));
			var offered = AppDesignCtrl.GetFilters("Problem#", Admin).ToList();
			// Only the enabled filter is offered, so Single holds. Its FilterName is read by
			// reflection and carries the Description, not the Name.
			Assert.Equal("Printer problems", (string)offered.Single().GetType().GetProperty("FilterName").GetValue(offered.Single()));
			// The test requires that saving filters for Task#Assignment with no elements raises a
			// UserInterfaceException.
			Assert.Throws<SaaS.WebUI.Exceptions.UserInterfaceException>(() => AppDesignCtrl.SaveBusinessObjectFilter(new BusinessObjectFilterMetaData { TableRef = "Task#Assignment" }, false, Admin));
		}

		[Fact]
		public void SavedSearchReadByIdKeepsItsDescriptionAndCategory()
		{
			var search = new SearchDefinition
			{
				Name = "Scanner problems " + Guid.NewGuid().ToString("N").Substring(0, 6),
				ObjectId = "Problem#",
				Description = "Scanners that skip pages",
				CategoryName = "Hardware",
				Conditions = new List<SearchCondition> { new SearchCondition { FieldName = "Subject", Condition = "->", FieldValue = "Scanner", ConditionType = SearchConditionType.Field } },
				LastModified = DateTime.UtcNow
			};
			// SaveSearch must set search.Id, because the read and the delete below both use it.
			SearchController.SaveSearch(search, "Admin", Admin, true);
			try
			{
				var read = SearchController.GetSearchDefinitionWithConditions(search.Id.ToString(), Admin);
				Assert.Equal("Scanners that skip pages", read.Description);
				Assert.Equal("Hardware", read.CategoryName);
			}
			finally
			{
				// Deleting in finally removes the search even when an assertion fails.
				SearchController.DeleteSearch(search.Id, Admin);
			}
		}
	}
}

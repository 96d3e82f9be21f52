/*
 * Script-callable web service for cost and budget operations, where each method calls
 * SessionAssert(500) before it touches SessionContext. Most methods forward their arguments and
 * the session context to ItfmCostController and return its result unchanged. Two methods shape
 * data themselves: one filters and sorts business-object tables from the metadata layer into
 * string triples, the other trims field rows from AdminUIController to their first three values.
 * GetBusinessObjectsFilterByName also calls AdminRightsAssert.
 */
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.src.CostItem.model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web.Script.Services;
using System.Web.Services;

namespace SaaS.WebUI.Services
{
	[WebService(Namespace = "SaaS.WebUI.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ScriptService]
	public class ItfmCostManagement : AppWebService
	{
		public ItfmCostManagement()
		{
		}
		public ItfmCostManagement(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }
		[WebMethod]
		public bool CalculateServiceRollup()
		{
			SessionAssert(500);

			return ItfmCostController.CalculateServiceRollup(SessionContext);
		}

		[WebMethod(EnableSession = false, Description = "Return list of business objects")]
		public List<string[]> GetBusinessObjectsFilterByName(string DisplayName)
		{
			// The session and admin-rights checks both come before the metadata query.
			SessionAssert(500);
			AdminRightsAssert();

			// Let's see where business objects are used
			var tables = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(SessionContext, null)
				 .Where(table => // returns zero to many tables where it matches the filter
					 (string.IsNullOrWhiteSpace(DisplayName)
						 // Add rule to filter
						 || table.DisplayName.StartsWith(DisplayName, StringComparison.OrdinalIgnoreCase))
					 // Let's not allow edit system tables please
					 && !table.System)
				 .Select(table => new[] // Only need 3 fields from the BO object
					 {
						 table.TableRef,
						 table.DesignerName,
						 table.DisplayName
					 })
				 .ToList();

			// Sorts the list in place by DisplayName (index 2) using culture-aware string
			// CompareTo. For example, with an empty filter every non-system table comes back in
			// alphabetical order of display name, and a filter of "inc" keeps only names starting
			// with "Inc", "inc" and so on, whatever their case.
			tables.Sort((a, b) =>
				a[2].CompareTo(b[2])
			);

			return tables;
		}

		[WebMethod]
		public List<ItfmBudgetCostItem> GetCostItemSummaryForBudget(BudgetItemCostDef def, SerializableDictionary<string, object> gridState, SerializableDictionary<string, object> filterState)
		{
			SessionAssert(500);

			return ItfmCostController.GetBudgetCostItems(def, gridState, filterState, SessionContext);
		}

		[WebMethod]
		public BudgetItemSummaryDef GetBudgetItemCostSummaryDef()
		{
			SessionAssert(500);

			return ItfmCostController.GetBudgetItemCostSummaryDef(SessionContext);
		}

		[WebMethod]
		public bool SaveBudgetItemCostSummaryDef(BudgetItemSummaryDef def)
		{
			SessionAssert(500);

			// The definition is serialized to JSON here, so the controller receives a string
			// rather than the object.
			return ItfmCostController.SaveBudgetItemCostSummaryDef(JsonObject.ObjectToJson(def), SessionContext);
		}

		[WebMethod]
		public bool CreateBudgetItemFromCostItem(string budgetPlanId, ItfmBudgetCostItem costItem, DependentInfo dependentInfo)
		{
			SessionAssert(500);

			return ItfmCostController.CreateBudgetItemFromCostItem(budgetPlanId, costItem, dependentInfo, SessionContext);
		}

		[WebMethod]
		public List<object[]> GetObjectFields(string tableRef)
		{
			SessionAssert(500);

			// Keeps only positions 0, 1 and 2 of each returned item, read through GetValue, and
			// drops anything beyond them.
			var _fields = AdminUIController.GetObjectFields(tableRef, SessionContext)
				.Select(item => new object[] { item.GetValue(0), item.GetValue(1), item.GetValue(2) })
				.ToList();

			return _fields;
		}
	}
}

/*
 * Checks the design data that the seed provides and that the designer's jobs read. The currency
 * validation list lets FRS_PriceItem# save and sets the order of the tenant's currencies. A copy
 * of that list with no sort field orders the currencies by its display field. Stored prompts and
 * stored values round-trip through their repositories, and an expression reads a stored Number
 * with decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Admin
{
	// what the designer's jobs need seeded (80-design.sql)
	public class DesignerSeedTests
	{
		// an object with currency fields (the price list's FRS_PriceItem#) saves through the designer once the currency
		// validation list CurrencyCodeTypeValidation exists; the same list orders the tenant's currencies
		[Fact]
		public void AnObjectWithCurrencyFieldsSavesAndTheCurrenciesFollowTheList()
		{
			var session = AdminSession.Admin();
			string label = "Vendor " + Guid.NewGuid().ToString("N").Substring(0, 6);
			// Starts from the definition the designer reads, and gives one field a unique display
			// name so the save is a real change.
			var table = JsonReadWrite.JsonObject.JsonToObject<TableMetaData>(
				BusinessObjectCtrl.GetObjectDefinition(session, "FRS_PriceItem#", new DDLResult()).TableDef);
			table.Fields["Vendor"].DisplayName = label;

			// Both times are the table's own LastModified, because the object is not a group
			// member.
			var saved = BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(table), new Dictionary<string, string>(),
				new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);

			Assert.True(saved.Ok, string.Join("; ", saved.Errors));
			Assert.Equal(label, Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("FRS_PriceItem#", session).Fields["Vendor"].DisplayName);
			// The seeded list gives the currency order EUR, then USD.
			Assert.Equal(new[] { "EUR", "USD" }, CurrencyController.GetCurrencyList(session).Select(c => c.CurrencyCode).ToArray());
		}

		// a currency validation list without a sort field orders the tenant's currencies by its display field
		[Fact]
		public void ACurrencyListWithoutASortFieldOrdersTheCurrenciesByItsDisplayField()
		{
			var session = AdminSession.Admin();
			string name = "Currencies" + Guid.NewGuid().ToString("N").Substring(0, 6);
			// The row's RecId is 32 uppercase hex digits without dashes.
			string recId = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var connection = new Connection(session))
			{
				Newtonsoft.Json.Linq.JObject list;
				using (var query = new Query { Connection = connection })
				{
					query.AddTable("frs_def_validation_lists");
					query.AddField("definition");
					query.AddWhere(r => r.tf["name"] == "CurrencyCodeTypeValidation");
					// Copies the definition JSON of the seeded currency list.
					list = Newtonsoft.Json.Linq.JObject.Parse(query.Select(r => r.tf["definition"].GetString()).Single());
				}
				// The copy gets its own Id, RecId and Name. It also gets a descending sort with an
				// empty SortField, so the list names no field to sort by.
				list["Id"] = list["RecId"] = recId;
				list["Name"] = name;
				list["Sort"] = "desc";
				list["SortField"] = new Newtonsoft.Json.Linq.JObject();
				using (var insert = new Insert("frs_def_validation_lists") { Connection = connection })
				{
					insert.SetValue("recid", recId);
					insert.SetValue("name", name);
					insert.SetValue("tableref", "CurrencyCode#");
					insert.SetValue("definition", list.ToString(Newtonsoft.Json.Formatting.None));
					insert.SetValue("lastmodified", DateTime.UtcNow);
					insert.Execute();
				}
				try
				{
					// Makes the copy the default currency pick list and calls
					// EnsureCurrencyValidationListChange so the currencies follow the new list.
					UserOptionController.SaveDefaultOption("$Default$CurrencyPickList", name, connection);
					CurrencyController.EnsureCurrencyValidationListChange(name, session);

					// Sorted descending by the display field, USD comes before EUR, which reverses
					// the seeded order.
					Assert.Equal(new[] { "USD", "EUR" }, CurrencyController.GetCurrencyList(session).Select(c => c.CurrencyCode).ToArray());
				}
				finally
				{
					// Runs even when the check fails: it calls the change hook again, clears the
					// default option and deletes the copied row.
					CurrencyController.EnsureCurrencyValidationListChange(name, session);
					UserOptionController.SaveDefaultOption("$Default$CurrencyPickList", null, connection);
					using (var delete = new Delete("frs_def_validation_lists") { Connection = connection })
					{
						delete.AddWhere(r => r.tf["recid"] == recId);
						delete.Execute();
					}
				}
			}
		}

		// stored prompts and stored values are kept in their tables and read back
		[Fact]
		public void StoredPromptsAndValuesAreKeptAndReadBack()
		{
			var session = AdminSession.Admin();
			string name = "Ask" + Guid.NewGuid().ToString("N").Substring(0, 6);
			var prompts = new global::DataLayer.StoredPrompts.StoredPromptRepository(session);
			var values = new global::DataLayer.StoredValues.StoredValuesRepository(session);

			prompts.InsertStoredPrompt(new global::DataLayer.StoredPrompts.Requests.CreateStoredPromptRequest { PromptName = name, PromptDetails = "Which city?", PromptType = "Text", DefaultValue = "Berlin" });
			values.InsertStoredValue(new global::DataLayer.StoredValues.Requests.CreateStoredValueRequest { Name = name, Value = "+49 30 1234", Type = "Text" });

			// The prompt is read back by its name with the default value it was given.
			Assert.Equal("Berlin", prompts.GetStoredPromptByPromptName(name).DefaultValue);
			Assert.Equal("+49 30 1234", values.GetStoredValueByName(name).Value);
			Assert.Contains(prompts.GetAllStoredPrompts(), p => p.PromptName == name);
		}

		// an edit of a stored prompt keeps the Association it is given
		[Fact]
		public void AnEditOfAStoredPromptKeepsItsNewAssociation()
		{
			var session = AdminSession.Admin();
			string name = "Ask" + Guid.NewGuid().ToString("N").Substring(0, 6);
			var prompts = new global::DataLayer.StoredPrompts.StoredPromptRepository(session);
			prompts.InsertStoredPrompt(new global::DataLayer.StoredPrompts.Requests.CreateStoredPromptRequest { PromptName = name, PromptDetails = "Which city?", PromptType = "Text", Association = "Incident" });
			var prompt = prompts.GetStoredPromptByPromptName(name);

			// The update sends the same name and details with a different Association.
			prompts.UpdateStoredPrompt(new global::DataLayer.StoredPrompts.Requests.UpdateStoredPromptRequest { RecId = prompt.RecId, PromptName = name, PromptDetails = "Which city?", PromptType = "Text", Association = "Change" });

			Assert.Equal("Change", prompts.GetStoredPromptByPromptName(name).Association);
		}

		// an expression reads a stored Number that has decimals
		[Fact]
		public void AnExpressionReadsAStoredNumberWithDecimals()
		{
			var session = AdminSession.Admin();
			string name = "Rate" + Guid.NewGuid().ToString("N").Substring(0, 6);
			new global::DataLayer.StoredValues.StoredValuesRepository(session).InsertStoredValue(
				new global::DataLayer.StoredValues.Requests.CreateStoredValueRequest { Name = name, Value = "2.5", Type = "Number" });
			// The expression reads the stored value by name and multiplies it by 2.
			var parsed = ExpressionParser2.ParseExpression("$(GetStoredValue(\"" + name + "\") * 2)", new ExpressionStatus.Status());

			// Only the session is set in the evaluation context. Every other part is null.
			var value = ExpressionEval.GetNodeValue(parsed.Tree, new ExpressionEvalContext(null, null, null, null, session, null));

			// 2.5 × 2 gives 5. The result may come back wrapped in a DataValue, so it is unwrapped
			// before the conversion.
			Assert.Equal(5m, Convert.ToDecimal(value is DataValue d ? d.GetValue() : value));
		}
	}
}

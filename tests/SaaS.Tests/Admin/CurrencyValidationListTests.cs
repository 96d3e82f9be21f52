using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.AdminUI.Controllers;
using Xunit;

namespace SaaS.Tests.Admin
{
	// M1: an object with currency fields (the price list's FRS_PriceItem#) saves through the designer once the currency
	// validation list CurrencyCodeTypeValidation exists (80-currency.sql); the same list orders the tenant's currencies
	public class CurrencyValidationListTests
	{
		[Fact]
		public void AnObjectWithCurrencyFieldsSavesAndTheCurrenciesFollowTheList()
		{
			var session = AdminSession.Admin();
			string label = "Vendor " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var table = JsonReadWrite.JsonObject.JsonToObject<TableMetaData>(
				BusinessObjectCtrl.GetObjectDefinition(session, "FRS_PriceItem#", new DDLResult()).TableDef);
			table.Fields["Vendor"].DisplayName = label;

			var saved = BusinessObjectCtrl.SaveBusinessObject(session, JsonReadWrite.JsonObject.ObjectToJson(table), new Dictionary<string, string>(),
				new Dictionary<string, string>(), new List<string>(), table.LastModified, table.LastModified);

			Assert.True(saved.Ok, string.Join("; ", saved.Errors));
			Assert.Equal(label, Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("FRS_PriceItem#", session).Fields["Vendor"].DisplayName);
			Assert.Equal(new[] { "EUR", "USD" }, CurrencyController.GetCurrencyList(session).Select(c => c.CurrencyCode).ToArray());
		}
	}
}

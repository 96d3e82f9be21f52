/*
 * Tests the app setup wizard service, the form metadata helper and the location handler against
 * the seeded tenant's data. The wizard service reads its session from the HTTP context items, so
 * the helper builds a bare DefaultHttpContext with the admin session stored under
 * ContextConst.SessionContext. Org unit paging is checked against a direct query of the
 * OrganizationalUnit table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using SaaS.WebUI;
using SaaS.WebUI.AppSetup.Services;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;
using Xunit;

namespace SaaS.Tests.Admin
{
	/// <summary>The setup wizard's lists and the REST client configuration on the seeded tenant.</summary>
	public class SetupAndClientConfigTests
	{
		private static AppSetupWizardService Wizard(SessionContext session)
		{
			var context = new DefaultHttpContext();
			context.Items[ContextConst.SessionContext] = session;
			return new AppSetupWizardService(context);
		}

		[Fact]
		public void WizardPagesOrgUnitsWithTheirTotal()
		{
			var session = AdminSession.Admin();
			// The result is turned into a JObject so its "total" and "data" members can be read
			// whatever the returned type is. The test expects a page of the first two units in
			// name order, with the total counting all units.
			var page = JObject.FromObject(Wizard(session).GetOrgUnits(0, 2, ""));

			List<string> names;
			using (var connection = new global::DataLayer.Connection(session))
			using (var query = new global::DataLayer.Query { Connection = connection })
			{
				query.AddTable("OrganizationalUnit");
				query.AddFields("Name");
				// Case-insensitive ordering must match the wizard's paging order, or Take(2) would
				// compare different units.
				names = query.Select(r => r.tf["Name"].FetchString()).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
			}
			Assert.Equal(names.Count, (long)page["total"]);
			Assert.Equal(names.Take(2), page["data"].Select(o => (string)o["OrganizationalUnitName"]));
		}

		[Fact]
		public void FormsListHoldsTheFormsOfTheObjectOnly()
		{
			var forms = new FormMetaDataHelper().GetFormDetails("Incidents", AdminSession.Admin());

			Assert.Equal(new[] { "Incident.Form" }, forms.Select(f => f.Name));
			// An unknown object name gives an empty list rather than an exception.
			Assert.Empty(new FormMetaDataHelper().GetFormDetails("Nothings", AdminSession.Admin()));
		}

		[Fact]
		public void CountriesAndStatesComeFromTheTenant()
		{
			var handler = new LocationHandler();
			var countries = handler.GetCountriesList(AdminSession.Admin()).Result;
			var states = handler.GetStatesList(AdminSession.Admin()).Result;

			Assert.Contains(countries.Countries, c => c.CountryShort == "DE");
			// Sorting the state codes makes the check independent of the handler's order. Only CA
			// and TX may belong to United States.
			Assert.Equal(new[] { "CA", "TX" }, states.States.Where(s => s.CountryName == "United States").Select(s => s.StateShort).OrderBy(s => s));
		}
	}
}

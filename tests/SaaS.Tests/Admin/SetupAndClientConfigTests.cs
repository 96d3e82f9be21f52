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
	/// <summary>The setup wizard's lists (M15) and the REST client configuration (RA7) on the seeded tenant.</summary>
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
			var page = JObject.FromObject(Wizard(AdminSession.Admin()).GetOrgUnits(0, 2, ""));

			Assert.Equal(3, (int)page["total"]);
			Assert.Equal(new[] { "HR", "IT" }, page["data"].Select(o => (string)o["OrganizationalUnitName"]));
		}

		[Fact]
		public void FormsListHoldsTheFormsOfTheObjectOnly()
		{
			var forms = new FormMetaDataHelper().GetFormDetails("Incidents", AdminSession.Admin());

			Assert.Equal(new[] { "Incident.Form" }, forms.Select(f => f.Name));
			Assert.Empty(new FormMetaDataHelper().GetFormDetails("Nothings", AdminSession.Admin()));
		}

		[Fact]
		public void CountriesAndStatesComeFromTheTenant()
		{
			var handler = new LocationHandler();
			var countries = handler.GetCountriesList(AdminSession.Admin()).Result;
			var states = handler.GetStatesList(AdminSession.Admin()).Result;

			Assert.Contains(countries.Countries, c => c.CountryShort == "DE");
			Assert.Equal(new[] { "CA", "TX" }, states.States.Where(s => s.CountryName == "United States").Select(s => s.StateShort).OrderBy(s => s));
		}
	}
}

using System.Collections.Generic;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.Dashboard;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class UniversalWorkListTests
	{
		[Fact]
		public void AnUnknownTenantIsAFailureAndEntriesWithoutUrlAreSkipped()
		{
			var session = new SeedSession("Admin", "Admin");
			var configs = new List<Dictionary<string, string>>
			{
				new Dictionary<string, string> { { "TenantUrl", "nowhere.example" } },
				new Dictionary<string, string> { { "Url", "" } }
			};

			var result = UniversalWorkListController.GetTenantsDictionary(session, null, configs);

			Assert.Equal(new[] { "nowhere.example" }, new List<string>(result.Failure.Keys).ToArray());
			Assert.Empty(result.Success);
		}
	}
}

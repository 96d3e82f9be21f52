using System.Collections.Generic;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.Dashboard;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class UniversalWorkListTests
	{
		[Fact]
		public void AnUnknownOrFailingTenantIsAFailureAndEntriesWithoutUrlAreSkipped()
		{
			var session = new SeedSession("Admin", "Admin");
			var configs = new List<Dictionary<string, string>>
			{
				new Dictionary<string, string> { { "TenantUrl", "nowhere.example" } },
				new Dictionary<string, string> { { "Url", "" } },
				// a tenant whose sign-in fails (here the test has no farm management to sign in with) is one failure among the others
				new Dictionary<string, string> { { "TenantUrl", "localhost" }, { "UserName", "Admin" }, { "Password", "wrong" } }
			};

			var result = UniversalWorkListController.GetTenantsDictionary(session, null, configs);

			Assert.Equal(new[] { "nowhere.example", "localhost" }, new List<string>(result.Failure.Keys).ToArray());
			Assert.Empty(result.Success);
		}
	}
}

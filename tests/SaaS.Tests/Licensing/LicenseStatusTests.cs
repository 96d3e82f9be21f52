/*
 * Checks that the licence status reports the features of modules the tenant's licence disables as
 * not licensed. The disabled module items for TenantL1 are put into the data layer's cache before
 * License.Start, so GetLicenseStatus finds them there.
 */
using System.Linq;
using DataLayer;
using DataLayer.Modularization;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using SaaS.WebUI;
using SaaS.WebUI.Licensing;
using Xunit;

namespace SaaS.Tests.Licensing
{
	public class LicenseStatusTests
	{
		[Fact]
		public void FeaturesOfModulesTheLicenceDisablesAreReportedNotLicensed()
		{
			// the tenant's module items that its licence disables, as the data layer caches them from the central configuration
			HeatCacheController.Cache.Insert(ModuleMetaDataFilter.MakeCacheKey("TenantL1"),
				new TenantModuleItemsDictionary(new[] { new BusinessObjectTenantModuleItem { Name = "Knowledge#", ModuleName = "Knowledge", LicenseKey = "Knowledge" } }),
				new DefaultCacheConfiguration());
			// Started only after the cache entry is in place.
			License.Start();

			var status = License.Controller.GetLicenseStatus(new SessionContext(new SessionInfo("TenantL1", "s1", "jdoe", new SecondaryKeyInfo())));

			// A single unlicensed feature makes the overall Status false, while other features
			// such as Service Catalog stay licensed.
			Assert.False(status.Status);
			Assert.Equal(new[] { "Knowledge" }, status.Features.Where(f => !f.Licensed).Select(f => f.Name));
			Assert.Contains(status.Features, f => f.Name == "Service Catalog" && f.Licensed);
		}
	}
}

/*
 * Checks the CacheControl service against the in-process runtime cache. Resetting by key removes
 * just that key, and resetting by rule removes only the entries of the rule's tenant and item
 * type. GetRuntimeCache lists a tenant's keys. Each test uses its own tenant ids, so other tests'
 * entries stay out of the asserts.
 */
using System.IO;
using System.Web;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using Newtonsoft.Json;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Operations
{
	public class CacheControlTests
	{
		[Fact]
		public void ResetByKeyDropsOnlyThatEntryFromTheTenantsRuntimeCache()
		{
			var form = new HeatCacheKey(HeatCacheItemType.FormMetaData, "TenantKeyReset", new[] { "formmetaincident" });
			var other = new HeatCacheKey(HeatCacheItemType.FormMetaData, "TenantKeyReset", new[] { "formmetachange" });
			HeatCacheController.Cache.Insert(form, "incident form", new DefaultCacheConfiguration());
			HeatCacheController.Cache.Insert(other, "change form", new DefaultCacheConfiguration());

			// The key is passed in its string form, as the service receives it.
			new CacheControl().ResetRuntimeCacheByKey(form.ToString());

			Assert.False(HeatCacheController.Cache.Contains(form));
			Assert.Equal("change form", HeatCacheController.Cache.GetValue<string>(other));
			// The upper-case tenant id still finds the entries inserted under TenantKeyReset, and
			// only the remaining key is listed.
			Assert.Equal(new[] { other.ToString() }, RuntimeCacheKeys("TENANTKEYRESET"));
		}

		[Fact]
		public void ResetByRuleDropsEveryEntryOfTheTenantAndTypeNamed()
		{
			var form = new HeatCacheKey(HeatCacheItemType.FormMetaData, "TenantRuleReset", new[] { "formmetaincident" });
			var module = new HeatCacheKey(HeatCacheItemType.MetaData, "TenantRuleReset", new[] { "TenantModuleList" });
			var otherTenant = new HeatCacheKey(HeatCacheItemType.FormMetaData, "TenantOther", new[] { "formmetaincident" });
			foreach (var key in new[] { form, module, otherTenant })
			{
				HeatCacheController.Cache.Insert(key, key.ToString(), new DefaultCacheConfiguration());
			}

			// The rule is sent serialized as JSON and names one tenant and one item type.
			new CacheControl().ResetRuntimeCacheByRule(JsonReadWrite.JsonSerializer.Instance.Serialize(new HeatCacheResetRule("TenantRuleReset", HeatCacheItemType.FormMetaData)));

			Assert.False(HeatCacheController.Cache.Contains(form));
			// The MetaData entry of the same tenant and the other tenant's FormMetaData entry both
			// survive.
			Assert.True(HeatCacheController.Cache.Contains(module));
			Assert.True(HeatCacheController.Cache.Contains(otherTenant));
		}

		/// <summary>
		/// GetRuntimeCache writes its JSON answer to the response. The call therefore runs in a
		/// request whose output is captured and then parsed as a string array.
		/// </summary>
		private static string[] RuntimeCacheKeys(string tenantId)
		{
			var output = new StringWriter();
			HttpContext.Current = SystemWebContext.Create("http://localhost/services/cachecontrol.asmx/GetRuntimeCache", "tenantId=" + tenantId, output);
			try
			{
				new CacheControl().GetRuntimeCache(tenantId);
			}
			finally
			{
				HttpContext.Current = null;
			}

			return JsonConvert.DeserializeObject<string[]>(output.ToString());
		}
	}
}

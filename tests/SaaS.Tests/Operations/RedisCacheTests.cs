/*
 * Checks, against a running Redis server, that a reset rule removes one tenant's cached items of
 * one item type and keeps its other items. Keys are built from item type, tenant and key parts,
 * and GetKeysByRule lists the stored keys a rule selects; the test deletes the remaining item so
 * nothing for the tenant is left behind.
 */
using HEAT.Cache;
using HEAT.Cache.Configuration;
using HEAT.Cache.Redis;
using HEAT.Cache.SyncStrategy;
using Xunit;

namespace SaaS.Tests.Operations
{
	// with Redis switched on (App.config IdentityRedisCache: the server of tools/redis/redis.sh on 127.0.0.1:6380)
	public class RedisCacheTests
	{
		[Fact]
		public void ResetByRuleDropsTheTenantsItemsOfThatTypeFromTheRedisServer()
		{
			var cache = new RedisCache(new RedisPublisher(), new RedisSubscriber());
			var form = new HeatCacheKey(HeatCacheItemType.FormMetaData, "TenantRedis", new[] { "formmetaincident" }).ToString();
			var change = new HeatCacheKey(HeatCacheItemType.FormMetaData, "TenantRedis", new[] { "formmetachange" }).ToString();
			var module = new HeatCacheKey(HeatCacheItemType.MetaData, "TenantRedis", new[] { "TenantModuleList" }).ToString();
			cache.Insert(form, new[] { "incident", "form" }, new DefaultCacheConfiguration());
			cache.Insert(change, new[] { "change" }, new DefaultCacheConfiguration());
			cache.Insert(module, 7, new DefaultCacheConfiguration());
			Assert.Equal(new[] { "incident", "form" }, cache.GetValue<string[]>(form));
			// Both form-metadata keys match the rule, and sorting makes the check independent of
			// the order the server returns them in.
			Assert.Equal(new[] { change, form }, Sorted(cache.GetKeysByRule(new HeatCacheResetRule("TenantRedis", HeatCacheItemType.FormMetaData))));

			cache.ResetCache(new[] { new HeatCacheResetRule("TenantRedis", HeatCacheItemType.FormMetaData) });

			Assert.False(cache.TryGetValue(form, out string[] _));
			Assert.False(cache.Contains(change));
			// The MetaData item survives the reset; once it is deleted, a rule naming only the
			// tenant finds no keys.
			Assert.Equal(7, cache.GetValue<int>(module));
			cache.Delete(module);
			Assert.Empty(cache.GetKeysByRule(new HeatCacheResetRule("TenantRedis")));
		}

		/// <summary>
		/// Copies the keys into a list and sorts them ordinally.
		/// </summary>
		private static string[] Sorted(System.Collections.Generic.IEnumerable<string> keys)
		{
			var list = new System.Collections.Generic.List<string>(keys);
			list.Sort(System.StringComparer.Ordinal);
			return list.ToArray();
		}
	}
}

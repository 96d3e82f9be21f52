/*
 * Cache settings: expiration starts at the library default, and sliding expiration is off unless
 * set.
 */
using System;
using HEAT.Cache.Configuration;

namespace SaaS.WebUI
{
	public partial class InMemoryCacheConfiguration : ICacheConfiguration
	{
		public TimeSpan Expiration { get; set; } = DefaultCacheConfiguration.DefaultExpiration;

		public bool SlidingExpiration { get; set; }
	}
}

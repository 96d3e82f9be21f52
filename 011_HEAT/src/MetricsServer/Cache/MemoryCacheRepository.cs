using System;
using System.Runtime.Caching;
using HEAT.MetricsServer.Cache.Abstract;

namespace HEAT.MetricsServer.Cache
{
	/// <summary>The metrics server's settings cache of this process (MemoryCache.Default), entries kept for their expiration.</summary>
	public sealed class MemoryCacheRepository : IMemoryCacheRepository
	{
		public object Get(string key)
		{
			return key == null ? null : MemoryCache.Default.Get(key);
		}

		public void Set(string key, object value, TimeSpan expiration)
		{
			MemoryCache.Default.Set(key, value, DateTimeOffset.UtcNow.Add(expiration));
		}

		public void Remove(string key)
		{
			if (key != null)
			{
				MemoryCache.Default.Remove(key);
			}
		}
	}
}

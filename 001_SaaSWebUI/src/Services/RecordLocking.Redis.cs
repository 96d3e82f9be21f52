/*
 * Returns null when isRedisEnabled is off, so callers must check. Otherwise each call builds a new
 * RedisCache with its own publisher and subscriber.
 */
using System;
using HEAT.Cache.Redis;

namespace SaaS.WebUI.Services
{
    public partial class RecordLocking
    {
        private RedisCache GetRedisInstance()
        {
            if (!isRedisEnabled)
            {
                return null;
            }
            return new RedisCache(new HEAT.Cache.SyncStrategy.RedisPublisher(), new HEAT.Cache.SyncStrategy.RedisSubscriber());
        }
    }
}

/*
 * Expiration settings passed when inserting into the cache; SlidingExpiration is read-only through
 * this interface.
 */
using System;

namespace HEAT.Cache.Configuration
{
    public interface ICacheConfiguration
    {
        TimeSpan Expiration { get; set; }

        bool SlidingExpiration { get; }
    }
}

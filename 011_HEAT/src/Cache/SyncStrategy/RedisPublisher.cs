namespace HEAT.Cache.SyncStrategy
{
    /// <summary>
    /// Publishes cache change notifications on the Redis channel.
    /// </summary>
    public class RedisPublisher
    {
    }
}

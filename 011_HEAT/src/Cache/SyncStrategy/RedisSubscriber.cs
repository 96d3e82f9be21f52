namespace HEAT.Cache.SyncStrategy
{
    /// <summary>
    /// Receives cache change notifications from the Redis channel.
    /// </summary>
    public class RedisSubscriber
    {
    }
}

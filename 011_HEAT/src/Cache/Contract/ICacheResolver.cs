/*
 * Hands out the ICache instance callers should use.
 */
namespace HEAT.Cache.Contract
{
    public interface ICacheResolver
    {
        ICache Resolve();
    }
}

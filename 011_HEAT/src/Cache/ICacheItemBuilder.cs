/*
 * Produces a value on a cache miss for the build-on-miss GetValue overloads.
 */
namespace HEAT.Cache
{
    public interface ICacheItemBuilder
    {
        T Build<T>();
    }
}

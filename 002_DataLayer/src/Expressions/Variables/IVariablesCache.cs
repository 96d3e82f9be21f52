/*
 * Keyed object cache offering insert, remove and a typed read restricted to reference types.
 */
namespace DataLayer.Expressions.Variables
{
    public interface IVariablesCache
    {
        void Insert(string key, object value);
        void Remove(string key);
        T TryRead<T>(string key) where T : class;
    }
}

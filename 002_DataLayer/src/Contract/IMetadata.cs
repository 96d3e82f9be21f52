/*
 * Contract for looking up metadata objects of type T: by id, by id wrapped as an entity, as a
 * table's default, or all at once, each within a session context.
 */
using System.Collections.Generic;

namespace DataLayer.Contract
{
    public interface IMetadata
    {
        T Find<T>(string id, ISessionContext sessionContext) where T : class, new();

        MetaDataEntity<T> FindMetaDataEntity<T>(string id, ISessionContext sessionContext) where T : class, new();

        MetaDataEntity<T> FindDefault<T>(string tableRef, ISessionContext sessionContext) where T : class, new();

        IEnumerable<T> FindAll<T>(ISessionContext sessionContext) where T : class, new();
    }
}

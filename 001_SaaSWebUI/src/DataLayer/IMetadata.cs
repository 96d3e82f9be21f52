/*
 * Extends Contract.IMetadata with generic metadata lookups by id, by a table reference's default,
 * or all at once, each limited to class types with a parameterless constructor. FindMetaDataEntity
 * and FindDefault come with and without an IConnection; Find and FindAll only take one.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public interface IMetadata : Contract.IMetadata
    {
        T Find<T>(string id, ISessionContext sessionContext, IConnection connection) where T : class, new();

        MetaDataEntity<T> FindMetaDataEntity<T>(string id, ISessionContext sessionContext) where T : class, new();

        MetaDataEntity<T> FindMetaDataEntity<T>(string id, ISessionContext sessionContext, IConnection connection) where T : class, new();

        MetaDataEntity<T> FindDefault<T>(string tableRef, ISessionContext sessionContext) where T : class, new();

        MetaDataEntity<T> FindDefault<T>(string tableRef, ISessionContext sessionContext, IConnection connection) where T : class, new();

        IEnumerable<T> FindAll<T>(ISessionContext sessionContext, IConnection connection) where T : class, new();
    }
}

/*
 * Storage contract for metadata: it loads raw definitions, ids, brief records, named relationships
 * and composite contracts, and it inserts, updates, patches and deletes definitions. Most methods
 * take a session and an optional outer connection that defaults to null. Filtered loads take a
 * LINQ predicate over Record rows.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Revisions.R1
{
    public interface IMetaDataDataStrategy
    {
        RawMetadata LoadData<T>(string id, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null) where T : class;
        /// <summary>
        /// This overload builds relationships from an already loaded raw list and a cached parent
        /// table, and takes no connection.
        /// </summary>
        Dictionary<string, Rel2MetaData> LoadNamedRelationships(List<RawNamedRelationshipMetadata> list, ITableMetaData tableMeta, IReadOnlyMetaData cachedParentTable, ISessionContext session);
        Dictionary<string, Rel2MetaData> LoadNamedRelationships(ITableMetaData tableMeta, ISessionContext session, IConnection outerConnection = null);
        List<string> LoadTableCompositeContracts(string tableRef, IEnumerable<string> compositeContracts, ISessionContext session, IConnection outerConnection = null);

        string[] LoadIDs<T>(MetaTypeInfo typeInfo, Expression<Func<Record, bool>> where, ISessionContext session, IConnection outerConnection = null)
            where T : class;

        /// <summary>
        /// Unlike the other generic loaders, T must implement IReadOnlyMetaDataBrief, and the
        /// source is named by table, id fields and a Type argument.
        /// </summary>
        IEnumerable<T> LoadDataBrief<T>(
            string table, IEnumerable<string> idFields, Type type, Expression<Func<Record, bool>> where, ISessionContext session, IConnection outerConnection = null)
            where T : class, IReadOnlyMetaDataBrief;

        IEnumerable<RawMetadata> LoadDefinitions<T>(MetaTypeInfo typeInfo, Expression<Func<Record, bool>> where, string[] idsToRetrieve, ISessionContext session, IConnection outerConnection = null)
            where T : class;

        /// <summary>
        /// Insert and Update take an explicit last-modified time, while the Patch variants take
        /// none.
        /// </summary>
        void Insert<T>(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, DateTime lastModified, ISessionContext session, IConnection outerConnection = null)
            where T : class;

        void PatchInsert<T>(IReadOnlyMetaData meta, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null)
            where T : class;

        void Update<T>(IReadOnlyMetaData meta, IReadOnlyMetaData oldMetadata, MetaTypeInfo typeInfo, DateTime lastModified, ISessionContext session, IConnection outerConnection = null)
            where T : class;

        void PatchUpdate<T>(IReadOnlyMetaData meta, IReadOnlyMetaData oldMetadata, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null)
            where T : class;

        /// <summary>
        /// Delete identifies the item by id alone, and the old metadata can be passed as an untyped
        /// object.
        /// </summary>
        void Delete<T>(string id, MetaTypeInfo typeInfo, ISessionContext session, IConnection outerConnection = null, object oldMetadata = null)
            where T : class;
    }
}

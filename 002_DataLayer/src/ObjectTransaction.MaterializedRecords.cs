/*
 * Loads related records lazily for the object transaction. A cache is created on first use, and
 * LoadRelatedRecords is its loader. That loader reads, from one table, the rows whose given field
 * equals an id, and returns each row as a resolver that holds only its key and that field.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Utils.Logic.Record;

namespace DataLayer
{
    public partial class ObjectTransaction
    {
        private MaterializedRecordsCache _materializedRecordsCache;

        /// <summary>
        /// Built on first access, so a transaction that never needs related records never creates
        /// the cache.
        /// </summary>
        private MaterializedRecordsCache materializedRecordsCache =>
            _materializedRecordsCache ?? (_materializedRecordsCache = new MaterializedRecordsCache(LoadRelatedRecords));

        private IEnumerable<IFieldResolver> LoadRelatedRecords(string tableRef, string fieldName, string id)
        {
            var result = new List<IFieldResolver>();
            var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            // An unknown table ref gives an empty list, not an error.
            if (tableMeta == null)
            {
                return result;
            }

            var primaryKey = tableMeta.PrimaryKeyFieldRef;
            using (var query = new Query { Connection = GetConnection() })
            {
                query.AddTable(tableMeta.TableName);
                query.AddFields(primaryKey, fieldName);
                // Only rows whose field value equals id match, for example all children pointing
                // at one parent id.
                query.AddWhere(r => r.tf[fieldName] == id);

                foreach (var record in query)
                {
                    var values = new Dictionary<string, object>();
                    values[primaryKey] = record.tf[primaryKey].GetValue();
                    values[fieldName] = record.tf[fieldName].GetValue();
                    result.Add(new DictionaryFieldResolver(values, tableRef));
                }
            }

            // The list is filled completely while the query is still open, so the results outlive
            // its disposal.
            return result;
        }
    }
}

/*
 * Caches records in memory by table and RecId, and caches lists of related records by table, field
 * and id; every key ignores case. A single lock guards both dictionaries. When a related list is
 * missing, it is fetched through an optional loader and then stored. Callers always receive copies
 * of stored lists, so changing a returned list leaves the cache untouched. Removing a record also
 * drops it from the related lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace ServiceManager.Utils.Logic.Record
{
    public class MaterializedRecordsCache
    {
        private readonly object sync = new object();

        /// <summary>
        /// Outer key is the table reference and inner key is the RecId.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, IFieldResolver>> records =
            new Dictionary<string, Dictionary<string, IFieldResolver>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by RelationshipKey, for example "Incident/Owner/42".
        /// </summary>
        private readonly Dictionary<string, List<IFieldResolver>> relatedRecords =
            new Dictionary<string, List<IFieldResolver>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Called with the table, field and id of a relationship that is not cached; returning null
        /// means nothing was found.
        /// </summary>
        private readonly Func<string, string, string, IEnumerable<IFieldResolver>> relatedRecordsLoader;

        public MaterializedRecordsCache(Func<string, string, string, IEnumerable<IFieldResolver>> relatedRecordsLoader = null)
        {
            this.relatedRecordsLoader = relatedRecordsLoader;
        }

        public void AddRecord(string tableRef, string recId, IFieldResolver record)
        {
            lock (sync)
            {
                Dictionary<string, IFieldResolver> table;
                if (!records.TryGetValue(tableRef, out table))
                {
                    table = new Dictionary<string, IFieldResolver>(StringComparer.OrdinalIgnoreCase);
                    records.Add(tableRef, table);
                }
                // Overwrites any record already stored under the same RecId.
                table[recId] = record;
            }
        }

        public IFieldResolver GetRecord(string tableRef, string recId)
        {
            lock (sync)
            {
                Dictionary<string, IFieldResolver> table;
                IFieldResolver record;
                return records.TryGetValue(tableRef, out table) && table.TryGetValue(recId, out record) ? record : null;
            }
        }

        public void SetRelatedRecords(string tableRef, string fieldName, string id, IEnumerable<IFieldResolver> related)
        {
            lock (sync)
            {
                // The sequence is copied at this point, so later changes to the caller's
                // collection do not reach the cache.
                relatedRecords[RelationshipKey(tableRef, fieldName, id)] = related.ToList();
            }
        }

        public IReadOnlyList<IFieldResolver> GetRelatedRecords(string tableRef, string fieldName, string id)
        {
            var key = RelationshipKey(tableRef, fieldName, id);
            lock (sync)
            {
                List<IFieldResolver> related;
                if (relatedRecords.TryGetValue(key, out related))
                {
                    return related.ToList();
                }
            }

            // The loader runs outside the lock so a slow load does not block other callers; two
            // threads missing the same key may both load, and the later store wins.
            if (relatedRecordsLoader == null)
            {
                return null;
            }

            var loaded = relatedRecordsLoader(tableRef, fieldName, id)?.ToList();
            // A null result is not cached, so the next call tries the loader again; an empty list
            // is cached and returned.
            if (loaded == null)
            {
                return null;
            }

            lock (sync)
            {
                relatedRecords[key] = loaded;
            }
            return loaded.ToList();
        }

        public void ClearRelatedRelationship(string tableRef, string fieldName, string id)
        {
            lock (sync)
            {
                // After this, the next GetRelatedRecords for the same key goes back to the loader.
                relatedRecords.Remove(RelationshipKey(tableRef, fieldName, id));
            }
        }

        public void RemoveRecord(string tableRef, string recId)
        {
            lock (sync)
            {
                Dictionary<string, IFieldResolver> table;
                IFieldResolver record;
                if (records.TryGetValue(tableRef, out table) && table.TryGetValue(recId, out record))
                {
                    table.Remove(recId);
                    // List.Remove drops only the first entry equal to the record from each list.
                    foreach (var related in relatedRecords.Values)
                    {
                        related.Remove(record);
                    }
                }
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                records.Clear();
                relatedRecords.Clear();
            }
        }

        private static string RelationshipKey(string tableRef, string fieldName, string id)
        {
            return tableRef + "/" + fieldName + "/" + id;
        }
    }
}

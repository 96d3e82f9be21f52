/*
 * Wraps a metadata provider and memoizes its accessor's lookups. Single items and fields are
 * cached per key in a concurrent dictionary, and the full list is cached once. Requesting an
 * updater clears both caches before handing out the wrapped provider's updater, so reads after an
 * update go back to the source. Path, Definition and the validator settings pass straight through
 * uncached.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Linq;
using SaaS.Shared;

namespace SaaS.StandardizedMetadata
{
    public class StandardizedMetadataCache : IMetadataProvider, IMetadataAccess
    {
        private readonly IMetadataProvider _provider;
        /// <summary>
        /// Keys are "type|id" for items and "field|table|field" for fields. The Option the provider
        /// returns is cached as is, so later lookups for that key reuse it until Clear runs.
        /// </summary>
        private readonly ConcurrentDictionary<string, Option<XElement>> _items = new ConcurrentDictionary<string, Option<XElement>>();
        /// <summary>
        /// Built lazily by GetAll; null means not yet loaded or cleared since.
        /// </summary>
        private List<Option<XElement>> _all;

        public StandardizedMetadataCache(IMetadataProvider provider)
        {
            _provider = provider;
        }

        public IMetadataProvider Provider => _provider;

        public bool InMemoryValidator
        {
            get => _provider.GetAccessor().InMemoryValidator;
            set => _provider.GetAccessor().InMemoryValidator = value;
        }

        public object ValidatorSqlSchemaState
        {
            get => _provider.GetAccessor().ValidatorSqlSchemaState;
            set => _provider.GetAccessor().ValidatorSqlSchemaState = value;
        }

        /// <summary>
        /// Returns the cache itself, so callers that read through the accessor hit the caches
        /// rather than the wrapped provider.
        /// </summary>
        public IMetadataAccess GetAccessor()
        {
            return this;
        }

        public IMetadataUpdate GetUpdater()
        {
            // Clearing first keeps the caches from serving entries that the coming update may
            // change.
            Clear();
            return _provider.GetUpdater();
        }

        public void Clear()
        {
            _items.Clear();
            _all = null;
        }

        public Option<XElement> Get(MetadataType metadataType, string id)
        {
            return _items.GetOrAdd(metadataType + "|" + id, _ => _provider.GetAccessor().Get(metadataType, id));
        }

        public IEnumerable<Option<XElement>> GetAll()
        {
            return _all ?? (_all = new List<Option<XElement>>(_provider.GetAccessor().GetAll()));
        }

        public string Path(MetadataType metadataType, string id)
        {
            return _provider.GetAccessor().Path(metadataType, id);
        }

        public MetadataDefinition Definition(MetadataType metadataType, string id)
        {
            return _provider.GetAccessor().Definition(metadataType, id);
        }

        public Option<XElement> GetField(string tableRef, string fieldRef)
        {
            return _items.GetOrAdd("field|" + tableRef + "|" + fieldRef, _ => _provider.GetAccessor().GetField(tableRef, fieldRef));
        }
    }
}

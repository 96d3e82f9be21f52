/*
 * Collects metadata results per type and key, and tracks which request items have been served and
 * which are still pending. IsRequestFullfilled records an item as served the first time it is
 * asked about. A Dependencies result queues the items not yet served; AreDependenciesFullfilled
 * drops queued items served since then, and GetDependenciesRequests returns the queue without
 * duplicates and empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.WebUI.Metadata;

namespace HEAT.WebUI.MetadataRequest
{
    [Serializable]
    public class MetadataProviderResponse
    {
        /// <summary>
        /// Items match by type and by entity name ignoring case, so "Incident" and "incident" of
        /// one type count once.
        /// </summary>
        private readonly HashSet<RequestItem> fulfilled = new HashSet<RequestItem>(new DistinctRequestItemComparer());
        private readonly List<RequestItem> pendingDependencies = new List<RequestItem>();

        public MetadataProviderResponse()
        {
            Items = new Dictionary<string, Dictionary<string, object>>();
        }

        public Dictionary<string, Dictionary<string, object>> Items { get; private set; }

        public void AddResponseItem(MetadataType type, string key, object value)
        {
            var typeName = type.ToString();
            if (!Items.TryGetValue(typeName, out Dictionary<string, object> bucket))
            {
                bucket = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Items[typeName] = bucket;
            }

            // A null key is stored as empty, and a repeated key overwrites the earlier value.
            bucket[key ?? string.Empty] = value;

            // A Dependencies value is queued only when it is a sequence of request items; any
            // other value is just stored.
            if (type == MetadataType.Dependencies && value is IEnumerable<RequestItem> dependencies)
            {
                AddDependencies(dependencies);
            }
        }

        public bool IsRequestFullfilled(RequestItem item)
        {
            if (item == null)
            {
                return true;
            }

            if (fulfilled.Contains(item))
            {
                return true;
            }

            fulfilled.Add(item);
            return false;
        }

        public void AddDependencies(IEnumerable<RequestItem> dependencies)
        {
            foreach (var dependency in dependencies ?? Enumerable.Empty<RequestItem>())
            {
                if (dependency != null && !fulfilled.Contains(dependency))
                {
                    pendingDependencies.Add(dependency);
                }
            }
        }

        public bool AreDependenciesFullfilled()
        {
            pendingDependencies.RemoveAll(d => fulfilled.Contains(d));
            return pendingDependencies.Count == 0;
        }

        public IEnumerable<RequestItem> GetDependenciesRequests()
        {
            var requests = pendingDependencies.Distinct(new DistinctRequestItemComparer()).ToList();
            pendingDependencies.Clear();
            return requests;
        }
    }
}

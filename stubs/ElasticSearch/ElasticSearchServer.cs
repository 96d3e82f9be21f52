// Stands in for the enhanced-search (Elasticsearch) server that SearchAPI reaches at the ElasticSearchUrl appSetting: one in-memory
// inverted index per index name (tenant and role), documents of the tenant's records, term search, and each user's recent queries.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElasticSearchStandIn
{
    public class ElasticSearchServer
    {
        private const int RecentQueriesKept = 10;

        private static readonly ConcurrentDictionary<string, ElasticSearchServer> Servers = new ConcurrentDictionary<string, ElasticSearchServer>(StringComparer.OrdinalIgnoreCase);

        private static readonly Regex Word = new Regex(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

        private readonly object sync = new object();

        private readonly Dictionary<string, Dictionary<string, ElasticSearchDocument>> indexes = new Dictionary<string, Dictionary<string, ElasticSearchDocument>>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, Dictionary<string, HashSet<string>>> postings = new Dictionary<string, Dictionary<string, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, List<KeyValuePair<string, DateTime>>> recent = new Dictionary<string, List<KeyValuePair<string, DateTime>>>(StringComparer.OrdinalIgnoreCase);

        public static ElasticSearchServer At(string url)
        {
            return Servers.GetOrAdd(url ?? string.Empty, u => new ElasticSearchServer());
        }

        public void CreateIndex(string index)
        {
            lock (sync)
            {
                // An existing index is replaced here by an empty one with no error, whereas
                // Elasticsearch refuses to create an index that already exists
                // (resource_already_exists_exception).
                indexes[index] = new Dictionary<string, ElasticSearchDocument>(StringComparer.OrdinalIgnoreCase);
                postings[index] = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            }
        }

        public bool IndexExists(string index)
        {
            lock (sync)
                return indexes.ContainsKey(index);
        }

        public void Index(string index, ElasticSearchDocument document)
        {
            lock (sync)
            {
                Dictionary<string, ElasticSearchDocument> documents;
                // A missing index fails here, whereas Elasticsearch by default creates the index
                // when the first document is written to it.
                if (!indexes.TryGetValue(index, out documents))
                    throw new InvalidOperationException(string.Format("index_not_found_exception: no such index [{0}]", index));
                var id = document.TableRef + "/" + document.ObjectId;
                ElasticSearchDocument old;
                if (documents.TryGetValue(id, out old))
                    foreach (var term in Terms(old.Text))
                        postings[index][term].Remove(id);
                documents[id] = document;
                foreach (var term in Terms(document.Text))
                {
                    HashSet<string> ids;
                    if (!postings[index].TryGetValue(term, out ids))
                        postings[index][term] = ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    ids.Add(id);
                }
            }
        }

        public List<ElasticSearchDocument> Search(string index, string text, int size)
        {
            var terms = Terms(text).Distinct().ToList();
            lock (sync)
            {
                Dictionary<string, ElasticSearchDocument> documents;
                // A missing index gives an empty list here, whereas Elasticsearch answers a search
                // on a missing index with index_not_found_exception.
                if (terms.Count == 0 || !indexes.TryGetValue(index, out documents))
                    return new List<ElasticSearchDocument>();
                IEnumerable<string> hits = null;
                foreach (var term in terms)
                {
                    var matching = postings[index].Where(p => p.Key.StartsWith(term, StringComparison.Ordinal)).SelectMany(p => p.Value);
                    hits = hits == null ? matching.ToList() : hits.Intersect(matching).ToList();
                }
                return hits.Distinct()
                    .Select(id => documents[id])
                    .OrderByDescending(d => Terms(d.Text).Count(t => terms.Any(q => t.StartsWith(q, StringComparison.Ordinal))))
                    .ThenByDescending(d => d.LastModDateTime)
                    .Take(size)
                    .ToList();
            }
        }

        public void AddRecentQuery(string index, string user, string query)
        {
            lock (sync)
            {
                List<KeyValuePair<string, DateTime>> queries;
                if (!recent.TryGetValue(index + "/" + user, out queries))
                    recent[index + "/" + user] = queries = new List<KeyValuePair<string, DateTime>>();
                queries.RemoveAll(q => string.Equals(q.Key, query, StringComparison.OrdinalIgnoreCase));
                queries.Insert(0, new KeyValuePair<string, DateTime>(query, DateTime.UtcNow));
                if (queries.Count > RecentQueriesKept)
                    queries.RemoveRange(RecentQueriesKept, queries.Count - RecentQueriesKept);
            }
        }

        public List<KeyValuePair<string, DateTime>> GetRecentQueries(string index, string user)
        {
            lock (sync)
            {
                List<KeyValuePair<string, DateTime>> queries;
                return recent.TryGetValue(index + "/" + user, out queries) ? queries.ToList() : new List<KeyValuePair<string, DateTime>>();
            }
        }

        private static IEnumerable<string> Terms(string text)
        {
            return Word.Matches(text ?? string.Empty).Cast<Match>().Select(m => m.Value.ToLowerInvariant());
        }
    }
}

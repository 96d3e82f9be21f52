// Stands in for a document of the enhanced-search (Elasticsearch) server: one record of the tenant, its text and its values.
using System;
using System.Collections.Generic;

namespace ElasticSearchStandIn
{
    public class ElasticSearchDocument
    {
        public string TableRef { get; set; }

        public string ObjectId { get; set; }

        public string Text { get; set; }

        public Dictionary<string, object> Values { get; set; }

        public DateTime LastModDateTime { get; set; }
    }
}

/*
 * A record to index: its table, object id, field values grouped under an outer key, and last
 * change time; SearchAPI.UpdateIndex flattens the groups into one document.
 */
using System;
using System.Collections.Generic;

namespace ServiceManager.ElasticSearch
{
    public class ElasticSearchSearchItem
    {
        public string TableRef { get; set; }

        public string ObjectId { get; set; }

        public Dictionary<string, Dictionary<string, object>> Data { get; set; }

        public DateTime LastModDateTime { get; set; }
    }
}

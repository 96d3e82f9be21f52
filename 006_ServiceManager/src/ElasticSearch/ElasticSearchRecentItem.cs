/*
 * One of a user's recent search queries and the time it was run.
 */
using System;

namespace ServiceManager.ElasticSearch
{
    public class ElasticSearchRecentItem
    {
        public string Query { get; set; }

        public DateTime SearchDateTime { get; set; }
    }
}

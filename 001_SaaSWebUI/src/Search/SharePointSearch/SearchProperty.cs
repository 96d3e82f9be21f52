/*
 * Name, type and value of one search property, as text.
 */
using System;

namespace SaaS.WebUI.Search.SharePointSearch
{
    [Serializable]
    public class SearchProperty
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}

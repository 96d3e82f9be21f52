/*
 * One search hit as a list of properties, which starts empty.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Search.SharePointSearch
{
    [Serializable]
    public class SearchDocument
    {
        public SearchDocument()
        {
            Properties = new List<SearchProperty>();
        }

        public List<SearchProperty> Properties { get; set; }
    }
}

/*
 * Options of one SharePoint search request. A new instance asks for a STRING request with 10
 * results starting at position 1, and leaves LanguagePack null and the three flags false; it is
 * marked serializable.
 */
using System;
using SaaS.WebUI.Search.SharePointSearch;

namespace SaaS.WebUI.Services
{
    public partial class SharePointSearch
    {
        [Serializable]
        public class SearchQueryParameters
        {
            public SearchQueryParameters()
            {
                RequestType = SearchServiceRequestType.STRING;
                RangeStartAt = 1;
                RangeCount = 10;
            }

            public SearchServiceRequestType RequestType { get; set; }
            public string LanguagePack { get; set; }
            public int RangeStartAt { get; set; }
            public int RangeCount { get; set; }
            public bool EnableStemming { get; set; }
            public bool TrimDuplicates { get; set; }
            public bool IgnoreAllNoiseQuery { get; set; }
        }
    }
}

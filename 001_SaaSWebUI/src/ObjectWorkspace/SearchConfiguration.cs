/*
 * Holds a workspace's switches for full-text, advanced and saved searches, plus its favorite
 * search list and default search definition.
 */
using MetaDataDefinition.Revisions.R1;
using HEAT.ObjectMatching.Models;

namespace SaaS.WebUI.ObjectWorkspace
{
    public class SearchConfiguration
    {
        public bool EnableFullTextSearch { get; set; }

        public bool EnableAdvancedSearch { get; set; }

        public bool EnableSavedSearches { get; set; }

        public SearchList FavoriteSearches { get; set; }

        public SearchDefinition DefaultSearch { get; set; }


    }
}

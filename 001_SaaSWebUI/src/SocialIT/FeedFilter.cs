/*
 * Carries feed-list criteria: a login, a search text, a team flag and a sort direction.
 */
using System;
using MetaDataDefinition;

namespace SaaS.WebUI.SocialIT
{
    [Serializable]
    public class FeedFilter
    {
        public string ByLoginID { get; set; }

        public string FullTextIndexSearch { get; set; }

        public bool ByMyTeams { get; set; }

        public OrderByDirection SortDirection { get; set; }
    }
}

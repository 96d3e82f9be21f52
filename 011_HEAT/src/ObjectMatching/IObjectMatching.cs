/*
 * Read-only contract for an object matching configuration: its name, table, a per-search-area
 * match count and its search sources.
 */
using System.Collections.Generic;
using HEAT.ObjectMatching.Models;

namespace HEAT.ObjectMatching
{
    public interface IObjectMatching
    {
        string Name { get; }

        string TableRef { get; }

        int MatchesPerSearchArea { get; }

        List<SearchSource> SearchSources { get; }
    }
}

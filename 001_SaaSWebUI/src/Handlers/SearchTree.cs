/*
 * Collects search conditions in insertion order and skips nulls. It exposes them through a
 * read-only view of the same list, so later additions show through.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Handlers
{
    public class SearchTree
    {
        private readonly List<SearchCondition> _conditions = new List<SearchCondition>();

        public IReadOnlyList<SearchCondition> Conditions => _conditions;

        public void AddNewCmp(SearchCondition condition)
        {
            if (condition != null)
            {
                _conditions.Add(condition);
            }
        }
    }
}

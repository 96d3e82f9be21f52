/*
 * Holds a grid search's object name, its conditions and its paging parameters; the list and paging
 * object start non-null.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using SaaS.LM;

namespace SaaS.WebUI.Handlers
{
    [Serializable]
    public class GridSearchInfo
    {
        public string ObjectName { get; set; }

        public List<SearchCondition> Query { get; set; } = new List<SearchCondition>();

        public GscPagingSearchParams GscPagingSearchParams { get; set; } = new GscPagingSearchParams();
    }
}

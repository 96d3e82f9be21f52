/*
 * Serializable holder for a default search, given as a list of search conditions with its name,
 * plus an untyped categories value.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.KnowledgeBase.Models
{
    [Serializable]
    public class KnowledgeWorkspaceData
    {
        public List<SearchCondition> DefaultSearchQuery { get; set; }

        public string DefaultSearchName { get; set; }

        public object Categories { get; set; }
    }
}

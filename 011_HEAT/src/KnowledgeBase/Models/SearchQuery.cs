/*
 * A list of search conditions under its own type name, adding no members.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.KnowledgeBase.Models
{
    public class SearchQuery : List<SearchCondition>
    {
    }
}

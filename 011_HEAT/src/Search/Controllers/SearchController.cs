/*
 * Turns request filter criteria into MetaDataDefinition search conditions. It walks each filter in
 * order and then each of that filter's field filters, producing a flat list of conditions.
 */
using System.Collections.Generic;
using DataLayer;
using HEAT.Search.Models.SearchFilterCriteria;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.Search.Controllers
{
    public static class SearchController
    {
        /// <summary>
        /// One filter condition per field filter, all joined with "and"; a field filter without operator compares for equality.
        /// </summary>
        public static List<SearchCondition> ConvertToSearchConditions(ISessionContext sessionContext, BusinessObjectFilterCriteria filterCriteria)
        {
            var result = new List<SearchCondition>();
            // Null criteria, or a null Filters list, give an empty list rather than an exception.
            if (filterCriteria?.Filters == null)
            {
                return result;
            }
            foreach (var filter in filterCriteria.Filters)
            {
                // Null filters and filters without a field filter list are skipped. The filter
                // name is not carried into the conditions, so the grouping into filters is lost.
                if (filter?.FieldFilters == null)
                {
                    continue;
                }
                foreach (var fieldFilter in filter.FieldFilters)
                {
                    // A field filter needs a field name, so null entries and entries with an empty
                    // name are dropped. For example, field filters {A, "", x} and {"", "=", y}
                    // give a single condition: A = x.
                    if (fieldFilter == null || string.IsNullOrEmpty(fieldFilter.FieldName))
                    {
                        continue;
                    }
                    result.Add(new SearchCondition
                    {
                        FieldName = fieldFilter.FieldName,
                        FieldValue = fieldFilter.Value,
                        Condition = string.IsNullOrEmpty(fieldFilter.Operator) ? "=" : fieldFilter.Operator,
                        ConditionType = SearchConditionType.Filter,
                        JoinRule = "and"
                    });
                }
            }
            return result;
        }
    }
}

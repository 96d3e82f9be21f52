using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.Search.Models.SearchFilterCriteria;
using HEAT.ServiceCatalog.Models;

namespace ServiceManager.ServiceCatalog.Helpers
{
    public static class ServiceCatalogHelper
    {
        private const string CategoryFilterName = "scCategory";
        private const string SearchFilterName = "scSearch";
        private const string AllCategory = "_All_";

        /// <summary>
        /// The filter applied when the caller asks for the default one: no field filters.
        /// </summary>
        public static BusinessObjectFilterCriteria GetDefaultBusObFilter(string tableRef, ISessionContext sessionContext)
        {
            return new BusinessObjectFilterCriteria();
        }

        /// <summary>
        /// The category shown when the caller asks for the default one: none, that is all categories.
        /// </summary>
        public static string GetDefaultCategoryFilter(string tableRef, ISessionContext sessionContext)
        {
            return null;
        }

        /// <summary>
        /// Walks up the parents of the category to the one without parent.
        /// </summary>
        public static scServiceReqCategory GetTopLevelCategory(string categoryRecId, List<scServiceReqCategory> categoryTree)
        {
            if (categoryTree == null || string.IsNullOrEmpty(categoryRecId))
            {
                return null;
            }
            // the tree holds the top-level categories with their subcategories nested under them
            var all = new List<scServiceReqCategory>();
            var pending = new Stack<scServiceReqCategory>(categoryTree.Where(c => c != null));
            while (pending.Count > 0)
            {
                var category = pending.Pop();
                all.Add(category);
                foreach (var sub in (category.lstSubCategories ?? new List<scServiceReqCategory>()).Where(c => c != null))
                {
                    pending.Push(sub);
                }
            }
            var byId = all.Where(c => c.strRecId != null).GroupBy(c => c.strRecId).ToDictionary(g => g.Key, g => g.First());
            scServiceReqCategory current;
            if (!byId.TryGetValue(categoryRecId, out current))
            {
                return null;
            }
            var visited = new HashSet<string>();
            scServiceReqCategory parent;
            while (!string.IsNullOrEmpty(current.strParentId) && visited.Add(current.strRecId) && byId.TryGetValue(current.strParentId, out parent))
            {
                current = parent;
            }
            return current;
        }

        /// <summary>
        /// True when the criteria select no category or the "all" category.
        /// </summary>
        public static bool IsAllOrEmptyCategoryFilter(BusinessObjectFilterCriteria filterCriteria)
        {
            var categoryFilter = filterCriteria?.Filters?.FirstOrDefault(f => string.Equals(f?.FilterName, CategoryFilterName, StringComparison.OrdinalIgnoreCase));
            string value = categoryFilter?.FieldFilters?.FirstOrDefault()?.Value;
            return string.IsNullOrWhiteSpace(value) || value == AllCategory;
        }

        /// <summary>
        /// Criteria with only the free text search filter of the given criteria, or null when there is none.
        /// </summary>
        public static BusinessObjectFilterCriteria GetSearchFilter(BusinessObjectFilterCriteria filterCriteria)
        {
            var searchFilter = filterCriteria?.Filters?.FirstOrDefault(f => string.Equals(f?.FilterName, SearchFilterName, StringComparison.OrdinalIgnoreCase));
            if (searchFilter == null)
            {
                return null;
            }
            var result = new BusinessObjectFilterCriteria();
            result.Filters.Add(searchFilter);
            return result;
        }
    }
}

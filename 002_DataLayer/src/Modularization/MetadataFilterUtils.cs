/*
 * Decides whether a table reference or a search query touches any business object listed in the
 * tenant's module items. Both public filter methods check the child table reference first and then
 * walk the search conditions and their subqueries depth-first. They return true as soon as one
 * reference matches, and a true result means the action is to be hidden.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using System.Linq;

namespace DataLayer.Modularization
{
    internal static class MetadataFilterUtils
    {
        /// <summary>
        /// Gets a value indicating whether the given <paramref name="tableRef"/>
        /// matches any of the <paramref name="moduleItems"/>.
        /// </summary>
        internal static bool MatchesTableRef(string tableRef, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            // A null or empty reference never matches, so callers with no child table fall through
            // to the search-query check.
            if (string.IsNullOrEmpty(tableRef))
            {
                return false;
            }

            return moduleItems.Any(bo => bo.MatchesTableRef(tableRef));
        }

        /// <summary>
        /// Gets a value indicating whether the Search and link action should be hidden
        /// </summary>
        internal static bool FilterSearchAndLink(string childTableRef, IEnumerable<SearchCondition> searchQuery, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            // The child table check runs first and short-circuits, so the search query is only
            // walked when the child table itself is not a module item.
            if (MatchesTableRef(childTableRef, moduleItems))
            {
                return true;
            }

            // A null query counts as no match rather than failing.
            if (searchQuery != null && HasModuleFilteredObjects(searchQuery, moduleItems))
                return true;

            return false;
        }
        /// <summary>
        /// Gets a value indicating whether the Search and unlink action should be hidden
        /// </summary>
        internal static bool FilterSearchAndUnlink(string childTableRef, IEnumerable<SearchCondition> searchQuery, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            // Same order of checks as FilterSearchAndLink: the child table first, then the query.
            if (MatchesTableRef(childTableRef, moduleItems))
            {
                return true;
            }

            if (searchQuery != null && HasModuleFilteredObjects(searchQuery, moduleItems))
                return true;

            return false;
        }

        private static bool HasModuleFilteredObjects(IEnumerable<SearchCondition> conditions, IEnumerable<BusinessObjectTenantModuleItem> moduleItems)
        {
            foreach (var condition in conditions)
            {
                // Condition object ids are qualified with a trailing segment. For example,
                // "Incident.Status" is cut at its last dot to "Incident", while an id with no dot
                // is used whole.
                var tableRef = condition.ObjectId;
                var lastIndex = tableRef.LastIndexOf('.');
                if (lastIndex >= 0)
                {
                    tableRef = tableRef.Substring(0, lastIndex);
                }

                if (moduleItems.Any(mi => mi.MatchesTableRef(tableRef)))
                {
                    return true;
                }

                // Recurses into nested subqueries, so a module object referenced only inside a
                // subquery still hides the action.
                if (condition.SubQuery != null && HasModuleFilteredObjects(condition.SubQuery, moduleItems))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

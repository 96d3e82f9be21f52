/*
 * Builds the paged list of service request templates the user may see, each tagged with its
 * categories. Filter criteria are first split into a category, search text and other search
 * conditions. The template list is then fetched and narrowed by favourites and by page, and a
 * second fetch under the "_Top_" category marks popular items. A query that joins each template to
 * its categories builds a category list per template, starting with "_All_", and the returned
 * items take from it their category ids, their top-level category name and id pairs, and a popular
 * flag.
 */
using DataLayer;
using DataLayer.Extensions;
using HEAT.Search.Controllers;
using HEAT.Search.Models.SearchFilterCriteria;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Base;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.ServiceCatalog.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.RestAPI.Helpers
{
    internal class ServiceCatalogHelper
    {
        /// <summary>
        /// Filter names matched case-insensitively; matching filters are taken out of the criteria
        /// and passed as plain arguments.
        /// </summary>
        private const string CategoryFilterName = "scCategory";
        private const string SearchFilterName = "scSearch";
        /// <summary>
        /// Used when paging is requested with a size outside 10 to 100.
        /// </summary>
        public const int RO_DEFAULT_PAGE_SIZE = 50;


        public static List<ServiceReqTemplateListItemWithCategories> GetCategoryTemplates(
            ISessionContext sessionContext,
            int top,
            string orgUnitId,
            string userRecId,
            List<string> userLocations,
            string sortMostPopularCategoryBy = null,
            BusinessObjectFilterCriteria filterCriteria = null,
            bool applyDefaultFilter = false,
            string searchText = null,
            string category = null,
            SearchCondition customCondition = null,
            HashSet<string> favourites = null,
            bool includeFavourites = true,
            int page = 0,
            int pageSize = RO_DEFAULT_PAGE_SIZE
            )
        {
            // Default filter and category replace any filterCriteria and category the caller
            // passed.
            if (applyDefaultFilter)
            {
                filterCriteria = ServiceManager.ServiceCatalog.Helpers.ServiceCatalogHelper.GetDefaultBusObFilter("ServiceReqTemplate#", sessionContext);
                category = ServiceManager.ServiceCatalog.Helpers.ServiceCatalogHelper.GetDefaultCategoryFilter("ServiceReqTemplate#", sessionContext);
            }
            else if (filterCriteria?.Filters != null)
            {
                // Only the first category filter is removed. This mutates the caller's
                // filterCriteria.Filters list.
                var categoryIndex = filterCriteria.Filters.FindIndex(item => item.FilterName.Equals(CategoryFilterName, StringComparison.OrdinalIgnoreCase));
                if (categoryIndex > -1)
                {
                    // Takes the first field filter's value, or null when the filter has none.
                    category = filterCriteria.Filters[categoryIndex].FieldFilters.Count > 0 ? filterCriteria.Filters[categoryIndex].FieldFilters[0].Value : null;
                    filterCriteria.Filters.RemoveAt(categoryIndex);
                }
                var searchIndex = filterCriteria.Filters.FindIndex(item => item.FilterName.Equals(SearchFilterName, StringComparison.OrdinalIgnoreCase));
                if (searchIndex > -1)
                {
                    searchText = filterCriteria.Filters[searchIndex].FieldFilters.Count > 0 ? filterCriteria.Filters[searchIndex].FieldFilters[0].Value : null;
                    filterCriteria.Filters.RemoveAt(searchIndex);
                }
            }
            // Collects the remaining converted filters plus customCondition; when it ends up
            // empty, null is passed to the list call.
            var searchConditions = new List<SearchCondition>();
            if (filterCriteria != null)
            {
                var convertedConditions = SearchController.ConvertToSearchConditions(sessionContext, filterCriteria);
                if (convertedConditions != null)
                {
                    searchConditions.AddRange(convertedConditions);
                }
            }
            if (customCondition != null)
            {
                searchConditions.Add(customCondition);
            }
            
            // Only the exact, case-sensitive value "alphabet" switches to alphabetical sorting.
            bool sortByAlphabet = !string.IsNullOrEmpty(sortMostPopularCategoryBy) && sortMostPopularCategoryBy.Equals("alphabet");
            
            var result = ServiceReqTemplateController.GetSubscriptionsList(category, searchText, top, sessionContext, orgUnitId, userRecId, userLocations, sortByAlphabet, searchConditions.Count > 0 ? searchConditions : null);

            // With includeFavourites true only favourites are kept; with false favourites are
            // excluded.
            if (favourites != null)
            {
                if (includeFavourites)
                {
                    result = result.Where(item => favourites.Contains(item.strRecId)).ToList();
                }
                else
                {
                    result = result.Where(item => !favourites.Contains(item.strRecId)).ToList();
                }
            }

            // Page 0 means no paging. Pages start at 1: page 3 with size 20 skips 40 and takes 20.
            if (page != 0)
            {
                // Example: pageSize 5 or 150 becomes 50.
                if (pageSize < 10 || pageSize > 100)
                {
                    pageSize = RO_DEFAULT_PAGE_SIZE;
                }
                result = result.Skip((page - 1) * pageSize).Take(pageSize).ToList();
            }

            // Get top web subscription recIds to mark popular categories
            var topSubIds = new HashSet<string>(ServiceReqTemplateController.GetSubscriptionsList("_Top_", searchText, top, sessionContext, orgUnitId, userRecId, userLocations, sortByAlphabet).Select(p => p.strRecId));

            // Get categories and top-level categories
            var categoryTree = ServiceReqCategoryController.GetCategories(sessionContext);

            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext, false, PasswordFieldBehavior.None) { Connection = connection };
                var tmpTable = query.AddTable("ServiceReqTemplate#");
                query.AddField(tmpTable.TableKey, "RecId");
                // Limits the query to the templates that remain after favourites and paging.
                query.AddWhere(r => SQLFunctions.In(r.of[tmpTable, "RecId"], result.Select(p => p.strRecId)), false);
                // Join to categories produces one row per template and category pair.
                query.AddRelatedTable("cat", "ServiceReqCategory#", tmpTable, string.Empty, default(MetaDataDefinition.QueryJoinKind));
                query.AddField("cat", "RecId");

                var categories = new Dictionary<string, List<string>>();
                foreach (var record in query)
                {
                    var strRecId = record.of[tmpTable, "RecId"].GetString();
                    // "_All_" is added once per template, on its first row.
                    if (!categories.ContainsKey(strRecId))
                    {
                        categories[strRecId] = new List<string>() { "_All_" };
                    }
                    // Checked on every row, so a template with several category rows gets "_Top_"
                    // more than once; IsPopular uses Any, so the count does not matter.
                    if (topSubIds.Contains(strRecId))
                    {
                        categories[strRecId].Add("_Top_");
                    }
                    // Category RecId from the joined row.
                    categories[strRecId].Add(record.tf["cat.RecId"].GetString());
                }

                // Keeps the order of result and drops templates that got no row from the query.
                // TopLevelCategories maps each real category id to its top-level category as
                // [name, recId], skipping the "_Top_" and "_All_" markers. strLayoutTableRef is
                // looked up only for form offerings.
                return result.Where(p => categories.ContainsKey(p.strRecId)).Select(p => new ServiceReqTemplateListItemWithCategories()
                {
                    strRecId = p.strRecId,
                    Categories = categories[p.strRecId],
                    TopLevelCategories = categories[p.strRecId].Where(categoryRecId => categoryRecId != "_Top_" && categoryRecId != "_All_")
                            .Select(categoryRecId => ServiceManager.ServiceCatalog.Helpers.ServiceCatalogHelper.GetTopLevelCategory(categoryRecId, categoryTree))
                            .Select(scServiceReqCategory => new string[] { scServiceReqCategory.strName, scServiceReqCategory.strRecId })
                            .ToList(),
                    strServiceId = p.strServiceId,
                    strName = p.strName,
                    strDescription = p.strDescription,
                    strEstimation = p.strEstimation,
                    strIcon = p.strIcon,
                    bIsAllowAnonymousSubmit = p.bIsAllowAnonymousSubmit,
                    bIsFormOffering = p.bIsFormOffering,
                    bIsExternal = p.bIsExternal,
                    strConfigOptions = p.strConfigOptions,
                    strLayoutName = p.strLayoutName,
                    price = p.price,
                    strSubscriptionId = p.strSubscriptionId,
                    IsPopular = categories[p.strRecId].Any(cat => cat == "_Top_"),
                    strLayoutTableRef = p.bIsFormOffering == false ? null : ServiceReqSubscriptionController.GetFormSubscriptionData(p.strLayoutName, sessionContext)
                }).ToList();
            }
        }
    }
}

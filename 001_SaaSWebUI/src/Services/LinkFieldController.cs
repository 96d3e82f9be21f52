/*
 * Supplies the data for link-field pickers and autocomplete using one session context captured at
 * construction. GetLinkFieldSelectData resolves the table the field links to, falling back to the
 * owning table. It uses the given grid or else the one metadata finds for that table, adds a
 * full-text condition on the control field when there is search text, and returns the first page
 * of rows. GetLinkFieldPrompts passes its arguments on to FullTextSearchHelper.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.RestAPI.Helpers;

namespace SaaS.WebUI.Services
{
    public class LinkFieldController
    {
        /// <summary>
        /// Used whenever the caller's preferred page size is zero or negative.
        /// </summary>
        private const int DefaultPageSize = 50;

        private readonly ISessionContext _sessionContext;

        public LinkFieldController(ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;
        }

        /// <summary>
        /// Paging always starts at row 0. Example: preferableMaxPageSize 0 gives 50 rows per page,
        /// and 20 gives 20.
        /// </summary>
        public LinkFieldSelectData GetLinkFieldSelectData(LinkFieldSelectParams p, string gridName = null, int preferableMaxPageSize = DefaultPageSize)
        {
            var link = GetLink(p.tableRef, p.linkFieldName);
            // With no link metadata, the picker lists rows of the owning table itself.
            var linkTableRef = link != null ? link.LinkTableRef : p.tableRef;
            if (string.IsNullOrEmpty(gridName))
            {
                var grid = MetadataUtils.FindByTableRef<IGridMetaData>(linkTableRef, _sessionContext);
                // Throws a localized error when no grid is defined for the table, since there is
                // then nothing to list.
                if (grid == null)
                    throw new Exception(string.Format(S._S("List is not found for table '{0}'."), linkTableRef));
                gridName = grid.Name;
            }

            var gridParams = new GridParams
            {
                GridDefName = gridName,
                PageSize = preferableMaxPageSize > 0 ? preferableMaxPageSize : DefaultPageSize,
                StartRow = 0
            };

            // the advanced search (the mobile API's link-field data) posts its text as a LinkFieldAdvancedSearchValue
            var searchText = p.linkFieldSelectMode != LinkFieldSelectMode.AdvancedSearch || string.IsNullOrEmpty(p.searchValue) ? p.searchValue
                : JsonReadWrite.JsonObject.JsonToObject<LinkFieldAdvancedSearchValue>(p.searchValue).fullTextSearch;
            // Empty search text leaves SearchInfo unset, so the unfiltered first page is returned.
            if (!string.IsNullOrEmpty(searchText))
            {
                gridParams.SearchInfo = new GridSearchInfo
                {
                    ObjectName = linkTableRef,
                    Query = new List<SearchCondition>
                    {
                        new SearchCondition
                        {
                            ObjectId = linkTableRef,
                            JoinRule = "AND",
                            Condition = "->",
                            ConditionType = SearchConditionType.Field,
                            FieldName = p.controlFieldName,
                            FieldValue = searchText
                        }
                    }
                };
            }

            // categoryValue is the link table ref only when the link has a category field, and
            // null otherwise. IsGscObject is not set and stays false.
            return new LinkFieldSelectData
            {
                gridName = gridName,
                tableRef = linkTableRef,
                gridData = new GridData2(gridParams, _sessionContext).GetRows(),
                categoryValue = link != null && !string.IsNullOrEmpty(link.LinkCategoryFieldRef) ? linkTableRef : null
            };
        }

        public AutocompleteResultData GetLinkFieldPrompts(string ownerTableRef, string linkObjectRef, string searchText, int maxResult, bool useLikeSearch, string linkSearchField, bool doNotSort, string linkIdField, ExpressionMetaData condition, string masterObjectId = null, DataModel masterObjectValues = null)
        {
            if (string.IsNullOrEmpty(linkObjectRef))
            {
                // Thrown for an empty string as well as for null.
                throw new ArgumentNullException(nameof(linkObjectRef));
            }

            // the helper takes the REST name of the object (Profile__Employee), not its table ref (Profile#Employee)
            return new FullTextSearchHelper().GetAutocompleteResultData(_sessionContext, linkObjectRef.Replace("#", "__"), searchText, maxResult, true, useLikeSearch, linkSearchField, doNotSort, condition);
        }

        /// <summary>
        /// Returns null for missing arguments, an unknown table, a table without fields, or a field
        /// name that is not a key of its Fields.
        /// </summary>
        private ILinkMetaData GetLink(string tableRef, string fieldName)
        {
            if (string.IsNullOrEmpty(tableRef) || string.IsNullOrEmpty(fieldName))
            {
                return null;
            }

            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, _sessionContext);
            if (table == null || table.Fields == null || !table.Fields.ContainsKey(fieldName))
            {
                return null;
            }

            return table.Fields[fieldName].Link;
        }
    }
}

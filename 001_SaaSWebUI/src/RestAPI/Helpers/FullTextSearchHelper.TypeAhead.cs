using System;
using DataLayer;
using HEAT.ObjectMatching.Controllers;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class FullTextSearchHelper
    {
        public AutocompleteResultData GetAutocompleteResultData(ISessionContext context, string tableName, string searchText, int top, bool partialWordSearch, int skip = 0)
        {
            return GetAutocompleteResultData(context, tableName, searchText, top, partialWordSearch, false, null, false, null, skip);
        }

        internal PreviewData GetTypeAheadPreviewData(ISessionContext context, ITableMetaData tableMeta, string likeSearchField, string searchText, bool partialWordSearch, int top, bool useLikeSearch, bool sortByRelevance, IExpressionMetaData condition)
        {
            return GetTypeAheadPreviewData(context, tableMeta, likeSearchField, searchText, partialWordSearch, top, useLikeSearch, sortByRelevance, condition, out _);
        }

        private PreviewData GetTypeAheadPreviewData(ISessionContext context, ITableMetaData tableMeta, string likeSearchField, string searchText, bool partialWordSearch, int top, bool useLikeSearch, bool sortByRelevance, IExpressionMetaData condition, out int totalRows, int skip = 0)
        {
            throw new NotImplementedException();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using static DataLayer.ExpressionFunction;

namespace HEAT.ObjectMatching.Controllers
{
    public static partial class SearchController
    {
        public class CategoryData
        {
            public string original;
            public string translation;
        }

        private const string SavedSearchesNotAvailable = "Saved searches are read from the tenant database.";

        public static List<SearchDefinition> GetSavedSearchesList(string objectType, string loginId, ISessionContext sessionContext, bool isForDesigner)
        {
            var searches = GetSavedSearchesList(objectType, loginId, sessionContext);
            return isForDesigner ? searches : searches.Where(s => s != null).ToList();
        }

        public static List<SearchDefinitionValid> GetValidatedSavedSearchesList(List<SearchDefinition> searches, ISessionContext sessionContext)
        {
            return (searches ?? new List<SearchDefinition>()).Select(s => GetValidatedSavedSearch(s, sessionContext)).ToList();
        }

        public static SearchDefinitionValid GetValidatedSavedSearch(SearchDefinition search, ISessionContext sessionContext)
        {
            if (search == null)
                return null;
            var table = GetTable(search.ObjectId, sessionContext);
            var valid = table != null && (search.Conditions == null || search.Conditions.All(c => IsConditionValid(c, table)));
            return new SearchDefinitionValid(search, valid);
        }

        private static bool IsConditionValid(SearchCondition condition, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table)
        {
            return condition != null;
        }

        public static SearchDefinitionValid GetDefaultSearchDefinition(string objectId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SavedSearchesNotAvailable);
        }

        public static SearchList GetFavoritesList(string objectId, string loginId, ISessionContext sessionContext, SearchDefinition defaultSearch = null)
        {
            var list = new SearchList();
            list.AddRange(GetSavedSearchesList(objectId, loginId, sessionContext).Where(s => s.isFavorite || (defaultSearch != null && s.Id == defaultSearch.Id)));
            return list;
        }

        public static SearchList GetSearchList(string objectId, ISessionContext sessionContext, string loginId = null)
        {
            var list = new SearchList();
            list.AddRange(GetSavedSearchesList(objectId, loginId, sessionContext));
            return list;
        }

        public static SearchList GetSearchListForRole(string objectId, ISessionContext sessionContext, string roleId)
        {
            var list = new SearchList();
            list.AddRange(GetSavedSearchesList(objectId, null, sessionContext)
                .Where(s => s.RoleScope == null || s.RoleScope.Count == 0 || s.RoleScope.Contains(roleId, StringComparer.OrdinalIgnoreCase)));
            return list;
        }

        public static List<CategoryData> GetCategoriesList(string objectId, string loginId, ISessionContext sessionContext)
        {
            return GetSavedSearchesList(objectId, loginId, sessionContext)
                .Select(s => s.CategoryName)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .Select(c => new CategoryData { original = c, translation = c })
                .ToList();
        }

        public static Guid GetSearchId(string objectId, string name, ISessionContext sessionContext, IConnection connection = null)
        {
            var search = GetSearchMetaData(objectId, sessionContext, connection)
                .FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            Guid id;
            return search != null && Guid.TryParse(search.Id, out id) ? id : Guid.Empty;
        }

        public static void SaveSearch(SearchDefinition search, string loginId, ISessionContext sessionContext, bool updateMetadata, IConnection connection = null)
        {
            if (search.Id == Guid.Empty)
                search.Id = Guid.NewGuid();
            search.CreatedBy = search.CreatedBy ?? loginId;
            search.Owner = search.Owner ?? loginId;
            if (updateMetadata)
                Meta.Writable.Insert((SearchMetaData)search, sessionContext, connection);
        }

        public static void UpdateSearch(SearchDefinition search, string loginId, ISessionContext sessionContext, bool updateMetadata, IConnection connection = null)
        {
            if (updateMetadata)
                Meta.Writable.Update((SearchMetaData)search, sessionContext, connection);
        }

        public static void DeleteSearch(Guid searchId, ISessionContext sessionContext, IConnection connection = null)
        {
            Meta.Writable.Delete<SearchMetaData>(searchId.ToString(), sessionContext, connection);
        }

        public static void SetSearchMyDefault(string searchId, string objectId, bool myDefault, string loginId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SavedSearchesNotAvailable);
        }

        public static void UpdateRolePermission(SearchDefinition search, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SavedSearchesNotAvailable);
        }

        public static bool CancreateSearch(ISessionContext sessionContext)
        {
            throw new NotImplementedException("Search rights are read from the tenant's role permissions.");
        }

        public static bool CheckSearchPublishPermissions(SearchDefinition search, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Search rights are read from the tenant's role permissions.");
        }

        public static bool CheckSearchDeletePermissions(Guid searchId, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Search rights are read from the tenant's role permissions.");
        }

        public static string CheckSearchModifyPermissions(SearchDefinition search, string updateType, ISessionContext sessionContext)
        {
            throw new NotImplementedException("Search rights are read from the tenant's role permissions.");
        }

        public static void SaveDefaultSearch(string definitionType, string objectType, string typeName, string queryJson, string loginId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SavedSearchesNotAvailable);
        }

        public static void ResetDefaultSearch(string definitionType, string objectType, string typeName, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SavedSearchesNotAvailable);
        }

        public static string LoadDefaultSearch(string definitionType, string objectType, string typeName, ISessionContext sessionContext)
        {
            throw new NotImplementedException(SavedSearchesNotAvailable);
        }

        public static List<Array> GetFieldsValuesList(string objectId, string field, string fieldValue, ISessionContext sessionContext)
        {
            return GetFieldsValuesList(objectId, field, fieldValue, sessionContext, null, true, null, 500);
        }

        public static List<Array> GetFieldsValuesList(string objectId, string field, string fieldValue, ISessionContext sessionContext, string validList, List<PromptData> prompts)
        {
            throw new NotImplementedException("Field values are queried from the tenant database.");
        }

        public static List<Array> GetFieldsValuesList(string objectId, string field, string fieldValue, ISessionContext sessionContext, string validList, bool distinct, List<SearchCondition> conditions, int top)
        {
            throw new NotImplementedException("Field values are queried from the tenant database.");
        }

        public static List<Array> GetFunctionsList(string objectId, string field, string fieldValue, EvalContext evalContext)
        {
            return GetFunctionsList(objectId, field, null, evalContext, fieldValue);
        }

        public static List<Array> GetFunctionsList(string objectId, string field, string validList, EvalContext evalContext, string fieldValue)
        {
            throw new NotImplementedException("The global function list comes from the expression function registry.");
        }
    }
}

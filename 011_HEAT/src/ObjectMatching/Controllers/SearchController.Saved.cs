/*
 * Manages saved searches and the per-user and per-role options attached to them: favorites, a
 * personal default per object type, role defaults and a stored default search query. Options are
 * keyed by names built from the fixed prefixes below, and role defaults are kept under
 * UserOptionController.DefaultLogin rather than a real login. Saving a search optionally writes
 * its metadata, then its columns in the searches table, then the favorite and personal default
 * options. Permission checks and the value and function suggestion lists for the search editor
 * also live here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Models;
using HEAT.Permissions.Controllers;
using MetaDataDefinition.Revisions.R1;
using static DataLayer.ExpressionFunction;
using SystemModule = DataLayer.Security.Authorization.SystemModule;

namespace HEAT.ObjectMatching.Controllers
{
    public static partial class SearchController
    {
        /// <summary>
        /// Pairs a category name with its display text, and GetCategoriesList sets both to the same
        /// stored name.
        /// </summary>
        public class CategoryData
        {
            public string original;
            public string translation;
        }

        /// <summary>
        /// The MyDefault prefix is followed by the object type and RoleDefault by the object type,
        /// a dot and the role. Favorite is followed by the search id, and DefaultSearch by the
        /// three parts joined in DefaultSearchOptionName. For example, object "Incident" with role
        /// "Admin" gives SavedSearch.RoleDefault.Incident.Admin.
        /// </summary>
        private const string MyDefaultOption = "SavedSearch.MyDefault.";
        private const string RoleDefaultOption = "SavedSearch.RoleDefault.";
        private const string FavoriteOption = "SavedSearch.Favorite.";
        private const string DefaultSearchOption = "DefaultSearch.";

        /// <summary>
        /// Designer callers get the list as built, and other callers get it with null entries
        /// removed.
        /// </summary>
        public static List<SearchDefinition> GetSavedSearchesList(string objectType, string loginId, ISessionContext sessionContext, bool isForDesigner)
        {
            var searches = GetSavedSearchesList(objectType, loginId, sessionContext);
            return isForDesigner ? searches : searches.Where(s => s != null).ToList();
        }

        public static List<SearchDefinitionValid> GetValidatedSavedSearchesList(List<SearchDefinition> searches, ISessionContext sessionContext)
        {
            return (searches ?? new List<SearchDefinition>()).Select(s => GetValidatedSavedSearch(s, sessionContext)).ToList();
        }

        /// <summary>
        /// Returns null for a null search. A search is valid when its object's table resolves and
        /// every condition passes IsConditionValid, and no conditions at all counts as valid.
        /// Rights are computed against the search owner, and Publish comes from the GlobalEdit
        /// right.
        /// </summary>
        public static SearchDefinitionValid GetValidatedSavedSearch(SearchDefinition search, ISessionContext sessionContext)
        {
            if (search == null)
                return null;
            var table = GetTable(search.ObjectId, sessionContext);
            var valid = table != null && (search.Conditions == null || search.Conditions.All(c => IsConditionValid(c, table)));
            var rights = SystemPermissionController.GetObjectSecurityRight(SystemModule.Searches, sessionContext, search.Owner);
            return new SearchDefinitionValid(search, valid)
            {
                SearchRights = new SearchRights { View = rights.View, Edit = rights.Edit, Delete = rights.Delete, Publish = rights.GlobalEdit }
            };
        }

        /// <summary>
        /// Treats every non-null condition as valid.
        /// </summary>
        private static bool IsConditionValid(SearchCondition condition, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table)
        {
            return condition != null;
        }

        /// <summary>
        /// Prefers the current user's own default. Otherwise it takes the first search, in name
        /// order, whose role defaults include the current role, and it returns null when neither
        /// exists.
        /// </summary>
        public static SearchDefinitionValid GetDefaultSearchDefinition(string objectId, ISessionContext sessionContext)
        {
            var searches = GetSavedSearchesList(objectId, sessionContext.LoginID(), sessionContext);
            var search = searches.FirstOrDefault(s => s.isDefaultMy)
                ?? searches.FirstOrDefault(s => s.RolesDefault != null && s.RolesDefault.Contains(sessionContext.CurrentRole(), StringComparer.OrdinalIgnoreCase));
            return GetValidatedSavedSearch(search, sessionContext);
        }

        /// <summary>
        /// Keeps the user's favorites and also the passed default search, matched by Id, even when
        /// that search is not a favorite.
        /// </summary>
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

        /// <summary>
        /// Loads without a login, so the favorite and personal default flags stay false. A search
        /// with no role scope is offered to every role.
        /// </summary>
        public static SearchList GetSearchListForRole(string objectId, ISessionContext sessionContext, string roleId)
        {
            var list = new SearchList();
            list.AddRange(GetSavedSearchesList(objectId, null, sessionContext)
                .Where(s => s.RoleScope == null || s.RoleScope.Count == 0 || s.RoleScope.Contains(roleId, StringComparer.OrdinalIgnoreCase)));
            return list;
        }

        /// <summary>
        /// Drops empty category names. Names that differ only in case collapse to the first
        /// spelling seen.
        /// </summary>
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

        /// <summary>
        /// Matches names case-insensitively and takes the first hit. Returns Guid.Empty when
        /// nothing matches or the stored id does not parse as a Guid.
        /// </summary>
        public static Guid GetSearchId(string objectId, string name, ISessionContext sessionContext, IConnection connection = null)
        {
            var search = GetSearchMetaData(objectId, sessionContext, connection)
                .FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            Guid id;
            return search != null && Guid.TryParse(search.Id, out id) ? id : Guid.Empty;
        }

        /// <summary>
        /// A search with an empty Id gets a new one, and a missing creator or owner defaults to the
        /// saving login. Metadata is inserted only when updateMetadata is true, but the columns and
        /// user options are written in both cases.
        /// </summary>
        public static void SaveSearch(SearchDefinition search, string loginId, ISessionContext sessionContext, bool updateMetadata, IConnection connection = null)
        {
            if (search.Id == Guid.Empty)
                search.Id = Guid.NewGuid();
            search.CreatedBy = search.CreatedBy ?? loginId;
            search.Owner = search.Owner ?? loginId;
            if (updateMetadata)
                Meta.Writable.Insert((SearchMetaData)search, sessionContext, connection);
            SaveUserSettings(search, loginId, sessionContext);
        }

        /// <summary>
        /// Unlike SaveSearch, this neither assigns an Id nor fills in creator and owner.
        /// </summary>
        public static void UpdateSearch(SearchDefinition search, string loginId, ISessionContext sessionContext, bool updateMetadata, IConnection connection = null)
        {
            if (updateMetadata)
                Meta.Writable.Update((SearchMetaData)search, sessionContext, connection);
            SaveUserSettings(search, loginId, sessionContext);
        }

        /// <summary>
        /// Columns are written even without a login, while the favorite and personal default need
        /// one. The personal default is only ever set here, never cleared; clearing goes through
        /// SetSearchMyDefault with myDefault false. Each step opens its own connection.
        /// </summary>
        private static void SaveUserSettings(SearchDefinition search, string loginId, ISessionContext sessionContext)
        {
            WriteSearchColumns(search, sessionContext);
            if (string.IsNullOrEmpty(loginId))
                return;
            using (var connection = new Connection(sessionContext))
            {
                SetFavorite(search, loginId, connection);
            }
            if (search.isDefaultMy)
                SetSearchMyDefault(search.Id.ToString(), search.ObjectId, true, loginId, sessionContext);
        }

        public static void DeleteSearch(Guid searchId, ISessionContext sessionContext, IConnection connection = null)
        {
            Meta.Writable.Delete<SearchMetaData>(searchId.ToString(), sessionContext, connection);
        }

        /// <summary>
        /// Setting replaces whichever search was the user's default for this object type. Clearing
        /// happens only when the current default is this search, so clearing search B leaves a
        /// default of search A in place.
        /// </summary>
        public static void SetSearchMyDefault(string searchId, string objectId, bool myDefault, string loginId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var current = UserOptionController.GetOption(connection, MyDefaultOption + objectId, loginId);
                if (myDefault)
                    UserOptionController.SaveDefaultOption(MyDefaultOption + objectId, searchId, loginId, connection);
                else if (string.Equals(current, searchId, StringComparison.OrdinalIgnoreCase))
                    UserOptionController.SaveDefaultOption(MyDefaultOption + objectId, null, loginId, connection);
            }
        }

        /// <summary>
        /// First nulls the role-default options that point to this search for roles no longer in
        /// RolesDefault. It then points every listed role at this search. Because the key is per
        /// object type and role, a role that was the default of another search moves to this one.
        /// </summary>
        public static void UpdateRolePermission(SearchDefinition search, ISessionContext sessionContext)
        {
            var searchId = search.Id.ToString();
            var roles = search.RolesDefault ?? new List<string>();
            using (var connection = new Connection(sessionContext))
            {
                foreach (var role in GetOptions(connection, UserOptionController.DefaultLogin, RoleDefaultOption + search.ObjectId + "."))
                {
                    if (string.Equals(role.Value, searchId, StringComparison.OrdinalIgnoreCase) && !roles.Contains(role.Key, StringComparer.OrdinalIgnoreCase))
                        UserOptionController.SaveDefaultOption(RoleDefaultOption + search.ObjectId + "." + role.Key, null, connection);
                }
                foreach (var role in roles)
                    UserOptionController.SaveDefaultOption(RoleDefaultOption + search.ObjectId + "." + role, searchId, connection);
            }
        }

        public static bool CancreateSearch(ISessionContext sessionContext)
        {
            return SystemPermissionController.CanCreateObject(SystemModule.Searches, sessionContext);
        }

        /// <summary>
        /// A search without a role scope may always be published. Otherwise every scoped role must
        /// be among the enabled search scopes, ignoring case. For example, scope {A, B} with only A
        /// enabled fails.
        /// </summary>
        public static bool CheckSearchPublishPermissions(SearchDefinition search, ISessionContext sessionContext)
        {
            if (search.RoleScope == null || search.RoleScope.Count == 0)
                return true;
            var enabled = SaaS.WebUI.Action.ActionController.GetSearchScopes(sessionContext).Where(r => r.enabled).Select(r => r.id);
            return search.RoleScope.All(role => enabled.Contains(role, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns false when the search cannot be loaded; otherwise delete rights are judged
        /// against its owner.
        /// </summary>
        public static bool CheckSearchDeletePermissions(Guid searchId, ISessionContext sessionContext)
        {
            var search = GetSearchDefinitionWithConditions(searchId.ToString(), sessionContext);
            return search != null && SystemPermissionController.CanDeleteObject(SystemModule.Searches, sessionContext, search.Owner);
        }

        /// <summary>
        /// Returns an error message, or null when the change is allowed. Edit rights are checked
        /// against the owner of the stored search, not the Owner on the incoming definition.
        /// </summary>
        public static string CheckSearchModifyPermissions(SearchDefinition search, string updateType, ISessionContext sessionContext)
        {
            var stored = GetSearchDefinitionWithConditions(search.Id.ToString(), sessionContext);
            if (stored == null)
                return "The saved search you want to update does not exist.";
            if (!SystemPermissionController.GetObjectSecurityRight(SystemModule.Searches, sessionContext, stored.Owner).Edit)
                return "You are not allowed to modify this search.";
            return null;
        }

        public static void SaveDefaultSearch(string definitionType, string objectType, string typeName, string queryJson, string loginId, ISessionContext sessionContext)
        {
            if (string.IsNullOrWhiteSpace(queryJson))
                throw new ArgumentException("The default search has no conditions.", nameof(queryJson));
            // The parsed conditions are discarded, so this step only lets a parse exception stop
            // the save. The raw JSON string is what gets stored.
            JsonReadWrite.JsonObject.JsonToTypedList<SearchCondition>(queryJson);
            using (var connection = new Connection(sessionContext))
            {
                UserOptionController.SaveDefaultOption(DefaultSearchOptionName(definitionType, objectType, typeName), queryJson, loginId, connection);
            }
        }

        /// <summary>
        /// Writes null under the current login's option for this key, and LoadDefaultSearch reads
        /// the same key for the same login.
        /// </summary>
        public static void ResetDefaultSearch(string definitionType, string objectType, string typeName, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                UserOptionController.SaveDefaultOption(DefaultSearchOptionName(definitionType, objectType, typeName), null, sessionContext.LoginID(), connection);
            }
        }

        public static string LoadDefaultSearch(string definitionType, string objectType, string typeName, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                return UserOptionController.GetOption(connection, DefaultSearchOptionName(definitionType, objectType, typeName), sessionContext.LoginID());
            }
        }

        /// <summary>
        /// For example, definitionType "A", objectType "B" and typeName "C" give
        /// DefaultSearch.A.B.C.
        /// </summary>
        private static string DefaultSearchOptionName(string definitionType, string objectType, string typeName)
        {
            return DefaultSearchOption + definitionType + "." + objectType + "." + typeName;
        }

        /// <summary>
        /// A favorite is stored as "1", and unfavoriting writes null under the same key.
        /// </summary>
        private static void SetFavorite(SearchDefinition search, string loginId, IConnection connection)
        {
            UserOptionController.SaveDefaultOption(FavoriteOption + search.Id, search.isFavorite ? "1" : null, loginId, connection);
        }

        /// <summary>
        /// Reads every option of the login whose name starts with the prefix, using LIKE with a
        /// trailing %. Results are keyed by the rest of the name, case-insensitively, and null data
        /// stays null. With prefix SavedSearch.RoleDefault.Incident., a row named
        /// SavedSearch.RoleDefault.Incident.Admin yields the key Admin.
        /// </summary>
        private static Dictionary<string, string> GetOptions(IConnection connection, string loginId, string optionPrefix)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var query = new Query { Connection = connection })
            {
                query.AddTable("UserOptions");
                query.AddFields("OptionName", "OptionData");
                query.AddWhere(r => r.tf["Login"] == (DataValue)loginId && SQLFunctions.Like(r.tf["OptionName"], (DataValue)(optionPrefix + "%")));
                foreach (var r in query)
                    options[r.tf["OptionName"].GetString().Substring(optionPrefix.Length)] = r.tf["OptionData"].IsNull() ? null : r.tf["OptionData"].GetString();
            }
            return options;
        }

        /// <summary>
        /// The short overloads use distinct values, no conditions and a limit of 500.
        /// </summary>
        public static List<Array> GetFieldsValuesList(string objectId, string field, string fieldValue, ISessionContext sessionContext)
        {
            return GetFieldsValuesList(objectId, field, fieldValue, sessionContext, null, true, null, 500);
        }

        public static List<Array> GetFieldsValuesList(string objectId, string field, string fieldValue, ISessionContext sessionContext, string validList, List<PromptData> prompts)
        {
            return GetFieldsValuesList(objectId, field, fieldValue, sessionContext, validList, true, null, 500);
        }

        /// <summary>
        /// Lists the values of one field for the object type, ordered by that field. The list can
        /// be narrowed by search conditions and by a value prefix matched with LIKE. Each row pairs
        /// the value with itself, and null values are skipped, so fewer rows than fetched can come
        /// back.
        /// </summary>
        public static List<Array> GetFieldsValuesList(string objectId, string field, string fieldValue, ISessionContext sessionContext, string validList, bool distinct, List<SearchCondition> conditions, int top)
        {
            var values = new List<Array>();
            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext) { Connection = connection, Distinct = distinct };
                // One row beyond top is fetched. With top 500 up to 501 values can return, and a
                // count above 500 shows the list was cut off. Zero or a negative top sets no
                // limit.
                if (top > 0)
                    query.Top = top + 1;
                var table = query.AddTable(objectId);
                query.AddField(table.TableKey, field);
                if (conditions != null && conditions.Count > 0)
                    DataLayer.MetaData.ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, table, conditions, objectId, null);
                if (!string.IsNullOrEmpty(fieldValue))
                    query.AddWhere(r => SQLFunctions.Like(r.of[table.TableKey, field], (DataValue)(fieldValue + "%")));
                query.AddOrderBy(r => r.of[table.TableKey, field]);
                foreach (var r in query)
                {
                    var value = r.of[table, field];
                    if (!value.IsNull())
                        values.Add(new object[] { value.GetString(), value.GetString() });
                }
            }
            return values;
        }

        public static List<Array> GetFunctionsList(string objectId, string field, string fieldValue, EvalContext evalContext)
        {
            return GetFunctionsList(objectId, field, null, evalContext, fieldValue);
        }

        /// <summary>
        /// Leading $ and ( characters are stripped from the typed text, so "$(No" searches for
        /// "No". Only functions with no required arguments and search-designer visibility are
        /// offered, sorted by name. Each is returned as the insertable text $(Name()) paired with
        /// the plain name.
        /// </summary>
        public static List<Array> GetFunctionsList(string objectId, string field, string validList, EvalContext evalContext, string fieldValue)
        {
            var prefix = (fieldValue ?? string.Empty).TrimStart('$', '(');
            return GetSupportedFunctions(EvalContext.Search)
                .Where(f => f.MinimumArgumentCount == 0 && f.HasDesignerVisibility(DesignerVisibility.Search)
                    && f.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => (Array)new object[] { "$(" + f.Name + "())", f.Name })
                .ToList();
        }
    }
}

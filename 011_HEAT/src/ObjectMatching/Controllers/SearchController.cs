/*
 * Loads saved searches from metadata and completes them with columns kept in a separate searches
 * table and with role, favorite and personal default options. GetSearchMetaData supplies the
 * definitions. ReadSearchColumns then overlays description, category and creator by Id, and
 * WriteSearchColumns writes those columns back by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.ObjectMatching.Controllers
{
    public static partial class SearchController
    {
        /// <summary>
        /// Holds description, category and creator for each search id, alongside the metadata
        /// record.
        /// </summary>
        private const string SearchesTable = "Frs_def_searches";

        /// <summary>
        /// Returns null for a null or empty id. A connection is opened and disposed here only when
        /// the caller passed none; a null resource in the using statement disposes nothing.
        /// </summary>
        public static SearchDefinition GetSearchDefinitionWithConditions(string searchId, ISessionContext sessionContext, IConnection connection = null)
        {
            if (string.IsNullOrEmpty(searchId))
                return null;
            var search = (SearchDefinition)Meta.Readonly.Get<SearchMetaData>(searchId, sessionContext, connection);
            if (search != null)
                using (var own = connection == null ? new Connection(sessionContext) : null)
                    ReadSearchColumns(new List<SearchDefinition> { search }, search.ObjectId, connection ?? own);
            return search;
        }

        /// <summary>
        /// An empty objectType loads searches of every type, and with no searches the method
        /// returns before opening a connection. Without a login, favorites and the personal default
        /// are skipped and those flags stay false. Role defaults are always filled from the options
        /// whose value equals the search id.
        /// </summary>
        public static List<SearchDefinition> GetSavedSearchesList(string objectType, string loginId, ISessionContext sessionContext)
        {
            var searches = GetSearchMetaData(objectType, sessionContext, null)
                .Select(s => (SearchDefinition)s)
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (searches.Count == 0)
                return searches;
            using (var connection = new Connection(sessionContext))
            {
                ReadSearchColumns(searches, objectType, connection);
                var roleDefaults = GetOptions(connection, UserOptionController.DefaultLogin, RoleDefaultOption + objectType + ".");
                var favorites = string.IsNullOrEmpty(loginId) ? new Dictionary<string, string>() : GetOptions(connection, loginId, FavoriteOption);
                var myDefault = string.IsNullOrEmpty(loginId) ? null : UserOptionController.GetOption(connection, MyDefaultOption + objectType, loginId);
                foreach (var search in searches)
                {
                    var id = search.Id.ToString();
                    search.RolesDefault = roleDefaults.Where(r => string.Equals(r.Value, id, StringComparison.OrdinalIgnoreCase)).Select(r => r.Key).ToList();
                    search.isFavorite = favorites.ContainsKey(id);
                    search.isDefaultMy = string.Equals(myDefault, id, StringComparison.OrdinalIgnoreCase);
                }
            }
            return searches;
        }

        private static void ReadSearchColumns(List<SearchDefinition> searches, string objectType, IConnection connection)
        {
            // Ids are compared in N format (32 hex digits, no hyphens) after parsing the stored
            // value, so a stored id with or without hyphens still matches. ToDictionary throws if
            // two searches share an Id.
            var byId = searches.ToDictionary(s => s.Id.ToString("N"), StringComparer.OrdinalIgnoreCase);
            using (var query = new Query { Connection = connection })
            {
                query.AddTable(SearchesTable);
                query.AddFields("Id", "Description", "CategoryName", "CreatedBy");
                if (!string.IsNullOrEmpty(objectType))
                    query.AddWhere(r => r.tf["ObjectId"] == (DataValue)objectType);
                foreach (var r in query)
                {
                    Guid id;
                    SearchDefinition search;
                    // Skips rows whose id does not parse or that match no loaded search.
                    if (!Guid.TryParse(r.tf["Id"].GetString(), out id) || !byId.TryGetValue(id.ToString("N"), out search))
                        continue;
                    search.Description = r.tf["Description"].IsNull() ? null : r.tf["Description"].GetString();
                    search.CategoryName = r.tf["CategoryName"].IsNull() ? null : r.tf["CategoryName"].GetString();
                    // A non-null stored creator replaces both Owner and CreatedBy, overriding the
                    // owner that came from metadata.
                    if (!r.tf["CreatedBy"].IsNull())
                        search.Owner = search.CreatedBy = r.tf["CreatedBy"].GetString();
                }
            }
        }

        /// <summary>
        /// Description and category are written even when null. CreatedBy is written only when set,
        /// so an existing creator survives an update without one. The row is matched on the Id in
        /// its default hyphenated form.
        /// </summary>
        private static void WriteSearchColumns(SearchDefinition search, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var update = new Update(SearchesTable) { Connection = connection })
            {
                update.SetValue("Name", search.Name);
                update.SetValue("ObjectId", search.ObjectId);
                update.SetValue("Description", search.Description);
                update.SetValue("CategoryName", search.CategoryName);
                if (search.CreatedBy != null)
                    update.SetValue("CreatedBy", search.CreatedBy);
                var id = search.Id.ToString();
                update.AddWhere(r => r.tf["Id"] == (DataValue)id);
                update.Execute();
            }
        }

        /// <summary>
        /// The case-insensitive object type filter is deferred, so it runs when the caller
        /// enumerates the result.
        /// </summary>
        private static IEnumerable<SearchMetaData> GetSearchMetaData(string objectType, ISessionContext sessionContext, IConnection connection)
        {
            return Meta.Readonly.GetAll<SearchMetaData>(sessionContext, connection)
                .Where(s => string.IsNullOrEmpty(objectType) || string.Equals(s.ObjectId, objectType, StringComparison.OrdinalIgnoreCase));
        }
    }
}

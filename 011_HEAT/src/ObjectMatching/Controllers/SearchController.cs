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
        public static SearchDefinition GetSearchDefinitionWithConditions(string searchId, ISessionContext sessionContext, IConnection connection = null)
        {
            if (string.IsNullOrEmpty(searchId))
                return null;
            return (SearchDefinition)Meta.Readonly.Get<SearchMetaData>(searchId, sessionContext, connection);
        }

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

        private static IEnumerable<SearchMetaData> GetSearchMetaData(string objectType, ISessionContext sessionContext, IConnection connection)
        {
            return Meta.Readonly.GetAll<SearchMetaData>(sessionContext, connection)
                .Where(s => string.IsNullOrEmpty(objectType) || string.Equals(s.ObjectId, objectType, StringComparison.OrdinalIgnoreCase));
        }
    }
}

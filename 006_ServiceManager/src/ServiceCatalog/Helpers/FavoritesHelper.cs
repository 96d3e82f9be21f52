/*
 * Stores and reads the current login's favorites in the ServiceCatalogFavorite table, where each
 * row holds a login, a favorite type, a favorite id and a creation time. IsFavoritesEnabled reads
 * a global constant that gates the feature. The count and add methods both reuse
 * GetCurrentUserFavorites. Add checks that list for a duplicate before it inserts a row with a new
 * RecId, and remove deletes the rows that match on login, id and type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace ServiceManager.ServiceCatalog.Helpers
{
    /// <summary>
    /// The service request offerings a user marked as favorites.
    /// </summary>
    public static class FavoritesHelper
    {
        /// <summary>
        /// FavoriteType value that callers pass for service request offerings.
        /// </summary>
        public const string ServiceRequestFavoriteType = "ServiceReqTemplate";

        private const string FavoritesEnabledConstant = "EnableServiceCatalogFavorites";
        private const string FavoritesTable = "ServiceCatalogFavorite";

        public static bool IsFavoritesEnabled(ISessionContext sessionContext)
        {
            var constant = GlobalConstants.getGlobalConstantByName(FavoritesEnabledConstant, sessionContext, false);
            // Only the text "True", in any letter case, turns the feature on, so a missing
            // constant or a value such as "1" or "yes" leaves it off.
            return constant != null && string.Equals(constant.Value, "True", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the FavoriteId of each row that matches both the session's login and the given
        /// type, ordered by CreatedDateTime; the result is an empty list when the user has no rows.
        /// </summary>
        public static List<string> GetCurrentUserFavorites(ISessionContext sessionContext, string favoriteType)
        {
            var loginId = sessionContext.LoginID();
            using (var connection = new Connection(sessionContext))
            using (var query = new global::DataLayer.Query() { Connection = connection })
            {
                query.AddFields("FavoriteId");
                query.AddTable(FavoritesTable);
                query.AddWhere(r => r.tf["LoginId"] == loginId && r.tf["FavoriteType"] == favoriteType);
                query.AddOrderBy(r => r.tf["CreatedDateTime"]);
                return query.Select(r => r.tf["FavoriteId"].FetchString()).ToList();
            }
        }

        public static int GetCurrentUserFavoriteCount(ISessionContext sessionContext, string favoriteType)
        {
            // Loads the whole id list just to count it, so it costs as much as
            // GetCurrentUserFavorites.
            return GetCurrentUserFavorites(sessionContext, favoriteType).Count;
        }

        /// <summary>
        /// Marks the item as the user's favorite; false when it already is one.
        /// </summary>
        public static bool AddCurrentUserFavorites(ISessionContext sessionContext, string favoriteId, string favoriteType)
        {
            // The duplicate check ignores case, so an existing "abc" blocks adding "ABC"; the
            // check and the insert use separate connections.
            if (string.IsNullOrEmpty(favoriteId) || GetCurrentUserFavorites(sessionContext, favoriteType).Contains(favoriteId, StringComparer.OrdinalIgnoreCase))
                return false;
            using (var connection = new Connection(sessionContext))
            using (var insert = new Insert(FavoritesTable) { Connection = connection })
            {
                insert.SetValue("RecId", ODB.NewGuid());
                insert.SetValue("LoginId", sessionContext.LoginID());
                insert.SetValue("FavoriteId", favoriteId);
                insert.SetValue("FavoriteType", favoriteType);
                insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                // True only when the insert reports at least one affected row.
                return insert.Execute() > 0;
            }
        }

        public static bool RemoveCurrentUserFavorites(ISessionContext sessionContext, string favoriteId, string favoriteType)
        {
            var loginId = sessionContext.LoginID();
            using (var connection = new Connection(sessionContext))
            using (var delete = new Delete(FavoritesTable) { Connection = connection })
            {
                // Login, id and type must all match; when no row matches, nothing is deleted and
                // the method returns false.
                delete.AddWhere(r => r.tf["LoginId"] == loginId && r.tf["FavoriteId"] == favoriteId && r.tf["FavoriteType"] == favoriteType);
                return delete.Execute() > 0;
            }
        }
    }
}

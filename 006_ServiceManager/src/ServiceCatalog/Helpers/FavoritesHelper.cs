using System;
using System.Collections.Generic;
using DataLayer;

namespace ServiceManager.ServiceCatalog.Helpers
{
    /// <summary>
    /// The service request offerings a user marked as favorites.
    /// </summary>
    public static class FavoritesHelper
    {
        public const string ServiceRequestFavoriteType = "ServiceReqTemplate";

        private const string FavoritesEnabledConstant = "EnableServiceCatalogFavorites";

        public static bool IsFavoritesEnabled(ISessionContext sessionContext)
        {
            var constant = GlobalConstants.getGlobalConstantByName(FavoritesEnabledConstant, sessionContext, false);
            return constant != null && string.Equals(constant.Value, "True", StringComparison.OrdinalIgnoreCase);
        }

        public static List<string> GetCurrentUserFavorites(ISessionContext sessionContext, string favoriteType)
        {
            throw new NotImplementedException();
        }

        public static int GetCurrentUserFavoriteCount(ISessionContext sessionContext, string favoriteType)
        {
            return GetCurrentUserFavorites(sessionContext, favoriteType).Count;
        }

        public static bool AddCurrentUserFavorites(ISessionContext sessionContext, string favoriteId, string favoriteType)
        {
            throw new NotImplementedException();
        }

        public static bool RemoveCurrentUserFavorites(ISessionContext sessionContext, string favoriteId, string favoriteType)
        {
            throw new NotImplementedException();
        }
    }
}

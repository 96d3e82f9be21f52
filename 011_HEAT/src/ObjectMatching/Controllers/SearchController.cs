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
            return GetSearchMetaData(objectType, sessionContext, null)
                .Select(s => (SearchDefinition)s)
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static IEnumerable<SearchMetaData> GetSearchMetaData(string objectType, ISessionContext sessionContext, IConnection connection)
        {
            return Meta.Readonly.GetAll<SearchMetaData>(sessionContext, connection)
                .Where(s => string.IsNullOrEmpty(objectType) || string.Equals(s.ObjectId, objectType, StringComparison.OrdinalIgnoreCase));
        }
    }
}

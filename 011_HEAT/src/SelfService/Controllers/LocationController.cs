using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.SelfService.Models.Locations;

namespace HEAT.SelfService.Controllers
{
    public static class LocationController
    {
        private const string LocationTable = "Location";
        private const string UserLocationNotAvailable = "The user's location link and the location service switch are tenant settings not known here.";

        public static bool IsLocationServiceEnabled(IConnection connection, ISessionContext context)
        {
            throw new NotImplementedException(UserLocationNotAvailable);
        }

        public static string GetLocationIdCurrentUserBelongsTo(ISessionContext context)
        {
            throw new NotImplementedException(UserLocationNotAvailable);
        }

        public static List<string> GetLocationIdsByUserId(string userId, bool includeParents, ISessionContext context)
        {
            throw new NotImplementedException(UserLocationNotAvailable);
        }

        public static Location GetLocationById(string locationId, ISessionContext context)
        {
            if (string.IsNullOrEmpty(locationId))
                return null;
            var map = new Dictionary<string, Location>(StringComparer.OrdinalIgnoreCase);
            BuildUnitOfWorksTree(context, map);
            return map.TryGetValue(locationId, out var location) ? location : null;
        }

        public static void BuildUnitOfWorksTree(ISessionContext context, Dictionary<string, Location> locationsById)
        {
            foreach (var location in LoadLocations(context))
                locationsById[location.RecId] = location;
            foreach (var location in locationsById.Values)
            {
                if (!string.IsNullOrEmpty(location.ParentId) && locationsById.TryGetValue(location.ParentId, out var parent) && parent != location)
                    parent.Items.Add(location);
            }
        }

        public static List<Location> GetConvertedFullLocationsTree(ISessionContext context)
        {
            var map = new Dictionary<string, Location>(StringComparer.OrdinalIgnoreCase);
            BuildUnitOfWorksTree(context, map);
            return map.Values.Where(l => string.IsNullOrEmpty(l.ParentId) || !map.ContainsKey(l.ParentId))
                .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public static List<Location> GetLocationTreeForCurrentUser(bool includeChildren, ISessionContext context)
        {
            var locationId = GetLocationIdCurrentUserBelongsTo(context);
            var location = GetLocationById(locationId, context);
            if (location == null)
                return new List<Location>();
            if (!includeChildren)
                location.Items = new List<Location>();
            return new List<Location> { location };
        }

        private static List<Location> LoadLocations(ISessionContext context)
        {
            using (var connection = new Connection(context))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "ParentLink_RecID");
                query.AddTable(LocationTable);
                return query.Select(r => new Location(r.tf["RecId"].FetchString(), r.tf["ParentLink_RecID"].FetchString(), r.tf["Name"].FetchString())).ToList();
            }
        }
    }
}

/*
 * Reads Location records and the employee Profile link to them, and arranges locations into
 * parent-child trees. Most methods open their own Connection from the session context, while
 * IsLocationServiceEnabled uses the caller's connection. Tree building adds children to the Items
 * of the Location objects it loads, and each call loads fresh objects from the table. Ids are
 * compared case-insensitively in the maps.
 */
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
        private const string EmployeeTable = "Profile";

        /// <summary>
        /// Locations take part in offering access once the tenant has any location records.
        /// </summary>
        public static bool IsLocationServiceEnabled(IConnection connection, ISessionContext context)
        {
            // Top = 1 fetches at most one row, which is enough to tell an empty table from a
            // non-empty one.
            using (var query = new DataLayer.Query() { Connection = connection, Top = 1 })
            {
                query.AddFields("RecId");
                query.AddTable(LocationTable);
                return query.Select(r => r.tf["RecId"].FetchString()).Any();
            }
        }

        /// <summary>
        /// Finds the Profile row by login id and returns its location link. The result is null when
        /// no row matches, and the first row returned wins when several match.
        /// </summary>
        public static string GetLocationIdCurrentUserBelongsTo(ISessionContext context)
        {
            var loginId = context.LoginID();
            using (var connection = new Connection(context))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("LocationLink_RecID");
                query.AddTable(EmployeeTable);
                query.AddWhere(r => r.tf["LoginID"] == loginId);
                return query.Select(r => r.tf["LocationLink_RecID"].FetchString()).FirstOrDefault();
            }
        }

        /// <summary>
        /// The employee's location, and with <paramref name="includeParents"/> the locations above it.
        /// </summary>
        public static List<string> GetLocationIdsByUserId(string userId, bool includeParents, ISessionContext context)
        {
            var result = new List<string>();
            string locationId;
            using (var connection = new Connection(context))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("LocationLink_RecID");
                query.AddTable(EmployeeTable);
                // Matches the Profile on RecId, whereas GetLocationIdCurrentUserBelongsTo matches
                // on LoginID.
                query.AddWhere(r => r.tf["RecId"] == userId);
                locationId = query.Select(r => r.tf["LocationLink_RecID"].FetchString()).FirstOrDefault();
            }
            if (string.IsNullOrEmpty(locationId))
                return result;
            result.Add(locationId);
            if (!includeParents)
                return result;
            // ToDictionary throws if two locations share a RecId ignoring case, or if a RecId is
            // null.
            var byId = LoadLocations(context).ToDictionary(l => l.RecId, StringComparer.OrdinalIgnoreCase);
            Location current;
            // Walks up the parent links until a location is unknown, has no parent, or has a
            // parent already in the list; that last check ends a cycle. For example, a user at C,
            // with C under B and B under A, gives [C, B, A].
            while (byId.TryGetValue(locationId, out current) && !string.IsNullOrEmpty(current.ParentId) && !result.Contains(current.ParentId))
            {
                locationId = current.ParentId;
                result.Add(locationId);
            }
            return result;
        }

        /// <summary>
        /// Builds the whole tree just to find one id, so the returned location has its Items filled
        /// with its subtree.
        /// </summary>
        public static Location GetLocationById(string locationId, ISessionContext context)
        {
            if (string.IsNullOrEmpty(locationId))
                return null;
            var map = new Dictionary<string, Location>(StringComparer.OrdinalIgnoreCase);
            BuildUnitOfWorksTree(context, map);
            return map.TryGetValue(locationId, out var location) ? location : null;
        }

        /// <summary>
        /// The map should start empty. Children are appended to Items, so locations already in the
        /// map would get their children added again. A later location with the same RecId replaces
        /// an earlier one, and a location that names itself as parent is not attached.
        /// </summary>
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
            // Roots are locations with no parent id, or with a parent id that is not in the map,
            // sorted by name ignoring case. Child lists keep the order in which they were
            // attached.
            return map.Values.Where(l => string.IsNullOrEmpty(l.ParentId) || !map.ContainsKey(l.ParentId))
                .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns at most one location: the user's own, as a root. It is empty when the user has
        /// no location link or the link is not found. Passing false for includeChildren replaces
        /// its Items with an empty list.
        /// </summary>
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

        /// <summary>
        /// Each Location is constructed from RecId, then ParentLink_RecID, then Name, in that
        /// argument order.
        /// </summary>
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

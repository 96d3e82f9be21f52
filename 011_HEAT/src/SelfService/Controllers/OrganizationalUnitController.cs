/*
 * Reads organizational units and an employee's unit link from Profile, builds parent-child unit
 * trees, and answers lookups for a user or for the current user. GetFullOrgUnitsTree reloads the
 * table and builds a fresh tree on each call. Because GetOrgUnitsTreeForCurrentUser also calls
 * GetOrgUnitsIdsByUserId, it loads the units more than once. Tree lookups and parent walks compare
 * ids case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.SelfService.Models.Locations;

namespace HEAT.SelfService.Controllers
{
    public static class OrganizationalUnitController
    {
        private const string OrgUnitTable = "OrganizationalUnit";
        private const string EmployeeTable = "Profile";

        /// <summary>
        /// employeeFieldName is used as the Profile field to match on, for example "RecId". The
        /// first matching row's unit link is returned, or null when no row matches.
        /// </summary>
        public static string GetOrgUnitIdUserBelongsTo(string employeeFieldName, string value, ISessionContext context)
        {
            using (var connection = new Connection(context))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("OrgUnitLink_RecID");
                query.AddTable(EmployeeTable);
                query.AddWhere(r => r.tf[employeeFieldName] == value);
                return query.Select(r => r.tf["OrgUnitLink_RecID"].FetchString()).FirstOrDefault();
            }
        }

        public static List<string> GetOrgUnitsIdsByUserId(string userId, bool includeParents, ISessionContext context)
        {
            var result = new List<string>();
            var orgUnitId = GetOrgUnitIdUserBelongsTo("RecId", userId, context);
            if (string.IsNullOrEmpty(orgUnitId))
                return result;
            result.Add(orgUnitId);
            if (!includeParents)
                return result;

            // ToDictionary throws if two units share a RecId ignoring case, or if a RecId is null,
            // whereas BuildTree keeps the first and skips empty ids.
            var byId = LoadOrgUnits(context).ToDictionary(o => o.strRecId, StringComparer.OrdinalIgnoreCase);
            OrgUnit current;
            // Stops at an unknown unit, a unit without a parent, or a parent already in the list,
            // which ends cycles. For example, unit U under P under R gives [U, P, R].
            while (byId.TryGetValue(orgUnitId, out current) && !string.IsNullOrEmpty(current.strParentRecId) && !result.Contains(current.strParentRecId))
            {
                orgUnitId = current.strParentRecId;
                result.Add(orgUnitId);
            }
            return result;
        }

        public static OrgUnit GetOrgUnitById(string orgUnitId, ISessionContext context)
        {
            if (string.IsNullOrEmpty(orgUnitId))
                return null;
            // Builds the full tree and searches it depth-first, so the unit returned carries its
            // subtree in lstSubCategories.
            return FindInTree(GetFullOrgUnitsTree(context), orgUnitId);
        }

        public static List<OrgUnit> GetFullOrgUnitsTree(ISessionContext context)
        {
            return BuildTree(LoadOrgUnits(context));
        }

        public static List<OrgUnit> GetOrgUnitsTreeForCurrentUser(ISessionContext context, bool includeParents = false, bool withChildrenFirst = false)
        {
            var tree = GetFullOrgUnitsTree(context);
            // userId and orgUnitId come from UserInfoController. The user's own unit is taken from
            // the freshly built tree, together with its subtree.
            UserInfoController.RetrieveUserInfo(out var userId, out var orgUnitId, context);
            List<OrgUnit> result;
            if (string.IsNullOrEmpty(orgUnitId))
            {
                result = new List<OrgUnit>();
            }
            else
            {
                var own = FindInTree(tree, orgUnitId);
                result = own == null ? new List<OrgUnit>() : new List<OrgUnit> { own };
                if (includeParents)
                {
                    // Skip(1) drops the user's own unit, which the walk puts first, leaving
                    // parents nearest first. Parents are added as new objects carrying only id,
                    // name and parent id, so their subtrees, which would contain the user's unit
                    // again, are not included.
                    var parents = GetOrgUnitsIdsByUserId(userId, true, context).Skip(1);
                    result.AddRange(parents.Select(id => FindInTree(tree, id)).Where(o => o != null)
                        .Select(o => new OrgUnit { strRecId = o.strRecId, strName = o.strName, strParentRecId = o.strParentRecId }));
                }
            }
            return withChildrenFirst ? SortChildrenFirst(result) : result;
        }

        /// <summary>
        /// Orders each level recursively: units with children first, then leaves, each group by
        /// name ignoring case. It assigns the sorted lists back into the units, so the tree is
        /// changed in place. For example, [Beta (leaf), Alpha (leaf), Zed (has children)] becomes
        /// [Zed, Alpha, Beta].
        /// </summary>
        private static List<OrgUnit> SortChildrenFirst(List<OrgUnit> units)
        {
            foreach (var unit in units)
                unit.lstSubCategories = SortChildrenFirst(unit.lstSubCategories);
            return units.OrderBy(u => u.lstSubCategories.Count > 0 ? 0 : 1).ThenBy(u => u.strName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Pre-order depth-first search; the first unit with a matching id is returned, or null.
        /// </summary>
        private static OrgUnit FindInTree(IEnumerable<OrgUnit> units, string orgUnitId)
        {
            foreach (var unit in units)
            {
                if (string.Equals(unit.strRecId, orgUnitId, StringComparison.OrdinalIgnoreCase))
                    return unit;
                var found = FindInTree(unit.lstSubCategories, orgUnitId);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static List<OrgUnit> LoadOrgUnits(ISessionContext context)
        {
            using (var connection = new Connection(context))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "ParentLink_RecID");
                query.AddTable(OrgUnitTable);
                return query.Select(r => new OrgUnit
                {
                    strRecId = r.tf["RecId"].FetchString(),
                    strName = r.tf["Name"].FetchString(),
                    strParentRecId = r.tf["ParentLink_RecID"].FetchString()
                }).ToList();
            }
        }

        /// <summary>
        /// The dictionary keeps the first unit for each RecId ignoring case and leaves out empty
        /// ids, so duplicate ids do not throw here. Units are placed in name order, so each child
        /// list and the root list come out sorted by name. A unit whose parent id is empty, unknown
        /// or its own id becomes a root.
        /// </summary>
        private static List<OrgUnit> BuildTree(List<OrgUnit> units)
        {
            var byId = units.Where(u => !string.IsNullOrEmpty(u.strRecId))
                .GroupBy(u => u.strRecId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var roots = new List<OrgUnit>();
            foreach (var unit in units.OrderBy(u => u.strName, StringComparer.CurrentCultureIgnoreCase))
            {
                OrgUnit parent;
                if (!string.IsNullOrEmpty(unit.strParentRecId) && byId.TryGetValue(unit.strParentRecId, out parent) && parent != unit)
                    parent.lstSubCategories.Add(unit);
                else
                    roots.Add(unit);
            }
            return roots;
        }
    }
}

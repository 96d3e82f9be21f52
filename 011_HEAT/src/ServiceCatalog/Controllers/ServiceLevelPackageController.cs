/*
 * Reads service level packages, their links to request offerings in ServiceLevelPackageTemplate,
 * and the service agreements that tie org units to packages. The current user's agreements come
 * from GetAgreementsOfCurrentUser, which tags each agreement with the position of its org unit in
 * the user's org-unit list. The subscribed-package and nearest-offering lookups both build on
 * those tagged agreements. Some methods open their own connection, while others take the caller's
 * IConnection so that several queries share it; ReadPackages and the link readers are shared by
 * both kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceLevelPackage;
using MetaDataDefinition;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceLevelPackageController
    {
        internal const string PackageTable = "ServiceLevelPackage";
        internal const string PackageTemplateTable = "ServiceLevelPackageTemplate";
        internal const string AgreementTable = "ServiceAgreement";

        public static List<string> GetPackagesIdCurrentUserSubscribedTo(ISessionContext sessionContext)
        {
            // A package agreed through several of the user's org units is listed once; ids are
            // compared ignoring case.
            return GetAgreementsOfCurrentUser(sessionContext).Select(a => a.PackageId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<scServiceLevelPackage> GetPackagesByServiceId(string serviceId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                // ReadPackages is called with its default, so inactive packages are included here.
                return ReadPackages(connection, r => r.tf["ServiceLink_RecID"] == serviceId);
            }
        }

        /// <summary>
        /// The packages of a service, each with the org unit's agreement for it (if any); without <paramref name="includeAll"/> only the active packages.
        /// </summary>
        public static object GetPackagesDataByServiceAndOrgUnit(ISessionContext sessionContext, IConnection connection, string serviceId, string orgUnitId, bool includeAll)
        {
            // includeAll is passed through as includeInactive: when it is false, only packages
            // whose Status is "Active" are read.
            var packages = ReadPackages(connection, r => r.tf["ServiceLink_RecID"] == serviceId, includeAll);
            // Maps package RecId to agreement RecId, ignoring case. If the org unit has two
            // agreements for the same package, the one read last is kept.
            var agreements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "ServiceLevelPackageLink_RecID");
                query.AddTable(AgreementTable);
                query.AddWhere(r => r.tf["ServiceLink_RecID"] == serviceId && r.tf["OrgUnitLink_RecID"] == orgUnitId);
                foreach (Record r in query)
                    agreements[r.tf["ServiceLevelPackageLink_RecID"].FetchString()] = r.tf["RecId"].FetchString();
            }
            // Each package becomes a row dictionary; Subscribed and AgreementId both depend on
            // whether the agreement map holds the package's RecId, and AgreementId is null when it
            // does not.
            var data = packages.Select(p => new Dictionary<string, object>
            {
                { "RecId", p.strRecId },
                { "Name", p.strName },
                { "Description", p.strDescription },
                { "Subscribed", agreements.ContainsKey(p.strRecId) },
                { "AgreementId", agreements.TryGetValue(p.strRecId, out var agreementId) ? agreementId : null }
            }).ToList();
            // The row list is wrapped in a one-element array under Data, alongside Code 0 and a
            // null ClientActions.
            return new { Data = (object)new object[] { data }, Code = 0, ClientActions = (object)null };
        }

        public static List<scServiceLevelPackage> GetServiceLevelPackagesByRequestTemplate(string requestTemplateId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                // Both queries run on one connection; when no package links to the offering, the
                // method returns early instead of building an empty IN list.
                var ids = GetPackageIdsOfTemplate(requestTemplateId, connection);
                return ids.Count == 0 ? new List<scServiceLevelPackage>() : ReadPackages(connection, r => SQLFunctions.In(r.tf["RecId"], ids));
            }
        }

        /// <summary>
        /// Offerings of the packages agreed for the current user: per service, the agreement of the org unit nearest to the user wins.
        /// </summary>
        public static List<string> GetNearestPackageTemplatesIds(ISessionContext sessionContext)
        {
            var agreements = GetAgreementsOfCurrentUser(sessionContext);
            // Agreements are grouped by service, ignoring case, with a null service id folded into
            // the empty-string group. In each group the agreement with the lowest Distance
            // supplies the package. For example, if the org-unit list is [A, B] and service S has
            // P1 via B (distance 1) and P2 via A (distance 0), then P2 is chosen. On a tie,
            // OrderBy keeps the agreement read first.
            var packageIds = agreements.GroupBy(a => a.ServiceId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(a => a.Distance).First().PackageId).ToList();
            if (packageIds.Count == 0)
                return new List<string>();
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("ServiceReqTemplateLink_RecID");
                query.AddTable(PackageTemplateTable);
                query.AddWhere(r => SQLFunctions.In(r.tf["ServiceLevelPackageLink_RecID"], packageIds));
                // Offerings linked to more than one chosen package are returned once, compared
                // ignoring case.
                return query.Select(r => r.tf["ServiceReqTemplateLink_RecID"].FetchString()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public static PackageInfo GetPackageInfo(string packageId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                PackageInfo info;
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddTable(new QuerySyntax.Table(PackageTable, "p"));
                    // The left outer join still finds a package whose service link matches no CI
                    // row; only the service columns are then missing.
                    query.AddJoin("p", new QuerySyntax.Table("CI", "s"), QueryJoinKind.LeftOuterJoin, r => r.tf["s.RecId"] == r.tf["p.ServiceLink_RecID"]);
                    query.AddFields("p.RecId", "p.Name", "p.ServiceLink_RecID", "s.Name");
                    query.AddWhere(r => r.tf["p.RecId"] == packageId);
                    info = query.Select(r => new PackageInfo
                    {
                        strRecId = r.tf["p.RecId"].FetchString(),
                        strName = r.tf["p.Name"].FetchString(),
                        strServiceId = r.tf["p.ServiceLink_RecID"].FetchString(),
                        strServiceName = r.tf["s.Name"].FetchString()
                    }).FirstOrDefault();
                }
                // An unknown package id raises ArgumentException instead of returning null.
                if (info == null)
                    throw new ArgumentException("Service level package " + packageId + " does not exist.", nameof(packageId));
                // The offering ids are read on the same connection after the package query has
                // been disposed.
                info.lstTemplateIds = GetTemplateIdsOfPackage(packageId, connection);
                return info;
            }
        }

        internal static List<string> GetTemplateIdsOfPackage(string packageId, IConnection connection)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("ServiceReqTemplateLink_RecID");
                query.AddTable(PackageTemplateTable);
                query.AddWhere(r => r.tf["ServiceLevelPackageLink_RecID"] == packageId);
                // The rows are not de-duplicated, so a repeated link yields the same offering id
                // twice.
                return query.Select(r => r.tf["ServiceReqTemplateLink_RecID"].FetchString()).ToList();
            }
        }

        private static List<string> GetPackageIdsOfTemplate(string templateId, IConnection connection)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("ServiceLevelPackageLink_RecID");
                query.AddTable(PackageTemplateTable);
                query.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == templateId);
                return query.Select(r => r.tf["ServiceLevelPackageLink_RecID"].FetchString()).ToList();
            }
        }

        /// <summary>
        /// includeInactive defaults to true, so the Status filter is added only when a caller
        /// passes false. The caller's condition and the optional Status condition are added as
        /// separate where clauses.
        /// </summary>
        private static List<scServiceLevelPackage> ReadPackages(IConnection connection, System.Linq.Expressions.Expression<Func<Record, bool>> where, bool includeInactive = true)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description", "ServiceLink_RecID", "Status");
                query.AddTable(PackageTable);
                query.AddWhere(where);
                if (!includeInactive)
                    query.AddWhere(r => r.tf["Status"] == "Active");
                query.AddOrderBy(r => r.tf["Name"]);
                return query.Select(r => new scServiceLevelPackage
                {
                    strRecId = r.tf["RecId"].FetchString(),
                    strName = r.tf["Name"].FetchString(),
                    strDescription = r.tf["Description"].FetchString(),
                    strServiceId = r.tf["ServiceLink_RecID"].FetchString()
                }).ToList();
            }
        }

        /// <summary>
        /// An empty user id, or a user with no org units, returns an empty list without touching
        /// the agreement table. Each tuple's Distance is the index, compared ignoring case, of the
        /// agreement's org unit in the list returned by GetOrgUnitsIdsByUserId. The list and its
        /// order therefore decide which agreement counts as nearest.
        /// </summary>
        private static List<(string PackageId, string ServiceId, int Distance)> GetAgreementsOfCurrentUser(ISessionContext sessionContext)
        {
            var userId = SelfService.Controllers.UserInfoController.RetrieveUserId(sessionContext);
            var orgUnits = string.IsNullOrEmpty(userId) ? new List<string>() : SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(userId, true, sessionContext);
            if (orgUnits.Count == 0)
                return new List<(string, string, int)>();
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("ServiceLevelPackageLink_RecID", "ServiceLink_RecID", "OrgUnitLink_RecID");
                query.AddTable(AgreementTable);
                query.AddWhere(r => SQLFunctions.In(r.tf["OrgUnitLink_RecID"], orgUnits));
                return query.Select(r => (r.tf["ServiceLevelPackageLink_RecID"].FetchString(), r.tf["ServiceLink_RecID"].FetchString(),
                    orgUnits.FindIndex(o => string.Equals(o, r.tf["OrgUnitLink_RecID"].FetchString(), StringComparison.OrdinalIgnoreCase)))).ToList();
            }
        }
    }
}

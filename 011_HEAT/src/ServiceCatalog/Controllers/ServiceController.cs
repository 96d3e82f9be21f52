/*
 * Reads service configuration items (rows of the CI table whose CIType is "Service") in three
 * ways: by id or name, by the offerings linked to a category subtree, or by a name pattern. Every
 * lookup goes through ReadServices, which opens its own connection, adds the caller's condition
 * beside the fixed CIType filter, and returns RecId, Name and Description ordered by Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceController
    {
        private const string ServiceTable = "CI";
        private const string ServiceType = "Service";

        public static CIServiceData GetServiceByIdOrName(string serviceId, string serviceName, ISessionContext sessionContext)
        {
            // A non-empty serviceId is matched against RecId and serviceName is then ignored; only
            // an empty id falls back to an exact Name match. The first row in Name order is
            // returned, or null when nothing matches.
            return ReadServices(sessionContext, string.IsNullOrEmpty(serviceId)
                ? (System.Linq.Expressions.Expression<Func<Record, bool>>)(r => r.tf["Name"] == serviceName)
                : r => r.tf["RecId"] == serviceId).FirstOrDefault();
        }

        /// <summary>
        /// The services that have offerings in the category or its subcategories.
        /// </summary>
        public static List<CIServiceData> GetServicesByCategory(string categoryId, ISessionContext sessionContext)
        {
            // The category ids come from the category controller's subtree lookup; an empty result
            // returns early, so no IN clause is ever built from an empty list.
            var categoryIds = ServiceReqCategoryController.GetAllChildsIds(ServiceReqCategoryController.GetSubTreeCategories(categoryId, sessionContext));
            if (categoryIds.Count == 0)
                return new List<CIServiceData>();
            List<string> serviceIds;
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddTable(new QuerySyntax.Table("ServiceReqTemplateCategory", "tc"));
                // The inner join keeps only category links whose offering row exists, and each
                // such offering contributes its service link.
                query.AddJoin("tc", new QuerySyntax.Table("ServiceReqTemplate", "t"), MetaDataDefinition.QueryJoinKind.InnerJoin,
                    r => r.tf["t.RecId"] == r.tf["tc.ServiceReqTemplateLink_RecID"]);
                query.AddFields("t.ServiceLink_RecID");
                query.AddWhere(r => SQLFunctions.In(r.tf["tc.ServiceReqCategoryLink_RecID"], categoryIds));
                // Offerings without a service link are dropped, and Distinct collapses services
                // reached through several offerings or categories into one id.
                serviceIds = query.Select(r => r.tf["t.ServiceLink_RecID"].FetchString()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            }
            // ReadServices also applies the CIType filter, so a linked id that is not a Service CI
            // drops out of the result.
            return serviceIds.Count == 0 ? new List<CIServiceData>() : ReadServices(sessionContext, r => SQLFunctions.In(r.tf["RecId"], serviceIds));
        }

        /// <summary>
        /// Services as [RecId, Name] pairs whose name holds <paramref name="query"/>, with an "All" entry first when <paramref name="includeAll"/>.
        /// </summary>
        public static List<Array> GetServices(ISessionContext sessionContext, string query, bool includeAll)
        {
            // The query is trimmed and wrapped for a contains match; for example " mail " becomes
            // "%mail%", and a null or blank query becomes "%%".
            var pattern = "%" + (query ?? string.Empty).Trim() + "%";
            var result = new List<Array>();
            if (includeAll)
                result.Add(new[] { "_All_", "All" });
            // Each service becomes a two-element string array cast to Array to fit the list type:
            // RecId first, then Name.
            result.AddRange(ReadServices(sessionContext, r => SQLFunctions.Like(r.tf["Name"], pattern)).Select(s => (Array)new[] { s.strRecId, s.strName }));
            return result;
        }

        /// <summary>
        /// The caller's condition is added as a second where clause beside the CIType filter.
        /// Results are sorted by Name and disposed with the connection, which is opened fresh on
        /// every call.
        /// </summary>
        private static List<CIServiceData> ReadServices(ISessionContext sessionContext, System.Linq.Expressions.Expression<Func<Record, bool>> where)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description");
                query.AddTable(ServiceTable);
                query.AddWhere(r => r.tf["CIType"] == ServiceType);
                query.AddWhere(where);
                query.AddOrderBy(r => r.tf["Name"]);
                return query.Select(r => new CIServiceData
                {
                    strRecId = r.tf["RecId"].FetchString(),
                    strName = r.tf["Name"].FetchString(),
                    strDescription = r.tf["Description"].FetchString()
                }).ToList();
            }
        }
    }
}

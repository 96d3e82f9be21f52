/*
 * Narrows a service catalog grid to one service by adding a where clause to its query when that
 * query is created.
 */
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.ServiceCatalog
{
    public partial class ServiceSubscription
    {
        private const string AllServices = "_All_";

        private static void ApplyServiceFilter(GridData2 gd, string serviceId)
        {
            // A null or empty ID, or an exact match of "_All_", leaves the grid unfiltered.
            if (string.IsNullOrEmpty(serviceId) || string.Equals(serviceId, AllServices))
            {
                return;
            }

            gd.OnQueryCreated += delegate (ObjectQuery query)
            {
                // If neither the found table nor the first table is ServiceReqTemplate, the
                // template table is joined onto the first table through srtService so that its
                // ServiceLink_RecID can be tested.
                var table = query.FindObjectTable("ServiceReqTemplate") ?? query.FirstTable;
                if (table.TableKey != "ServiceReqTemplate")
                {
                    table = query.AddRelatedTable("srtService", "ServiceReqTemplate#", query.FirstTable, string.Empty);
                }

                query.AddWhereCondition(table.TableKey, "ServiceLink_RecID", FieldStringComparisonKind.In, serviceId, true, false);
            };
        }
    }
}

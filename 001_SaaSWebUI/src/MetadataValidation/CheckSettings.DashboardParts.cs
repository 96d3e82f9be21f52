/*
 * Builds, but does not run, a query for dashboard parts whose Data text contains runtimeField; the
 * caller executes it and owns its disposal.
 */
using DataLayer;

namespace SaaS.WebUI.MetadataValidation
{
    public partial class CheckSettings
    {
        private Query GetAllDashboardPartRuntimeFields(IConnection connection)
        {
            var query = new Query();
            query.AddTable("Frs_def_DashboardPart");
            query.AddFields("RecId", "Name", "ObjectId", "Data");
            query.AddWhere(r => r.tf["Data"].Like("%runtimeField%"));
            query.Connection = connection;
            return query;
        }
    }
}

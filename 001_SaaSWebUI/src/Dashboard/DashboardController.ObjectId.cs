/*
 * Turns a dashboard name into an object id: the id of the ownerless dashboard with that name,
 * prefixed with "#", or null when there is none.
 */
using DataLayer;

namespace SaaS.WebUI.Dashboard
{
    public partial class DashboardController
    {
        private const string DashboardObjectIdPrefix = "#";

        public static string getObjectId(string name, ISessionContext context)
        {
            var id = GetDashboardId(name, null, context);
            return string.IsNullOrEmpty(id) ? null : DashboardObjectIdPrefix + id;
        }
    }
}

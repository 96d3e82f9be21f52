/*
 * DbDashboardPart is a plain record for one dashboard-part row. GetDashboardPartLists filters
 * these by DashboardId, sorts them by Type and converts them to DashboardPart values.
 */
namespace SaaS.WebUI.MetadataServices
{
    public class DbDashboardPart
    {
        public string DashboardId { get; set; }
        public string DashboardpartId { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Config { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Type is not set here and stays null unless it is assigned afterwards. Config defaults to
        /// null.
        /// </summary>
        public DbDashboardPart(string dashboardId, string dashboardpartId, string name, string description, string config = null)
        {
            DashboardId = dashboardId;
            DashboardpartId = dashboardpartId;
            Name = name;
            Description = description;
            Config = config;
        }
    }
}

/*
 * Names the dashboard part kinds, nine lower-case members numbered from zero in declaration order.
 */
namespace SaaS.WebUI.Dashboard
{
    public enum DashboardPartType
    {
        dashboardobjectgrid,
        dashboardmspgridpart,
        dashboardcommandlist,
        dashboardchartpanel,
        dashboardtreepart,
        dashboardspecialgrid,
        dashboardpivotpart,
        dashboardtile,
        dashboardrsspanel
    }
}

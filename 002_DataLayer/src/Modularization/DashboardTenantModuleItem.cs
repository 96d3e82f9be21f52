/*
 * Module item subclass for dashboards, adding no members to TenantModuleItem.
 */
namespace DataLayer.Modularization
{
	public class DashboardTenantModuleItem : TenantModuleItem
	{
	}
}

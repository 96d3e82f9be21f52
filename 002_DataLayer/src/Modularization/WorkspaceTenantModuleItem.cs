/*
 * Module item subclass for workspaces, adding no members to TenantModuleItem.
 */
namespace DataLayer.Modularization
{
	public class WorkspaceTenantModuleItem : TenantModuleItem
	{
	}
}

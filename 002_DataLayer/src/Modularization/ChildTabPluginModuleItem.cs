/*
 * Module item subclass for child tab plugins, adding no members to TenantModuleItem.
 */
namespace DataLayer.Modularization
{
	public class ChildTabPluginModuleItem : TenantModuleItem
	{
	}
}

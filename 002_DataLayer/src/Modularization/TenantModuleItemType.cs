/*
 * The five kinds of tenant module item, from business object to hide role.
 */
namespace DataLayer.Modularization
{
	public enum TenantModuleItemType
	{
		BusinessObject,
		Workspace,
		Dashboard,
		ChildTabPlugin,
		HideRole
	}
}

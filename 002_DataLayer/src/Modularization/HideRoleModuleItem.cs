/*
 * Module item subclass HideRoleModuleItem, adding no members to TenantModuleItem.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Modularization
{
	public class HideRoleModuleItem : TenantModuleItem
	{
	}
}

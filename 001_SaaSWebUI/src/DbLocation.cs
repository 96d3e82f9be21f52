/*
 * None is 0 and the other eighteen members follow as 1 to 18 in order, so inserting one renumbers
 * those after it.
 */
namespace SaaS.WebUI
{
	public enum DbLocation
	{
		None = 0,
		Table,
		SystemTable,
		EFTable,
		ValidationList,
		TableMetaData,
		FormMetaData,
		GridMetaData,
		LayoutMetaData,
		RoleWindowMetaData,
		RoleDisplayName,
		BrandingOptions,
		QuickAction,
		QuickActionMetaData,
		SearchDefinition,
		Dashboard,
		DashboardPart,
		ObjectMatching,
		FilterMetaData
	}
}

/*
 * Kinds of row condition that a RowConditionDefinition can carry.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum RowConditionKind
	{
		CurrentUser,
		Expression,
		Group,
		UserAssociatedList,
		UserAssociatedSubtree,
		UserAssociatedTenants
	}
}

/*
 * Row condition like the associated-list one, with an extra ParentRelKey for walking a subtree.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class UserAssociatedSubtreeRowCondition : RowConditionDefinition, IUserAssociatedSubtreeRowCondition
	{
		/// <summary>
		/// Kind is set in the constructor, so it starts as UserAssociatedSubtree.
		/// </summary>
		public UserAssociatedSubtreeRowCondition()
		{
			Kind = RowConditionKind.UserAssociatedSubtree;
		}

		public string AssociatedRelKey { get; set; }
		public string ParentRelKey { get; set; }
		public string AssociatedFieldName { get; set; }
		public string RowFieldRef { get; set; }
	}
}

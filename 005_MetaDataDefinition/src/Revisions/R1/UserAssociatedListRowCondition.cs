/*
 * Row condition matching rows against a user's associated list through a relationship key, field
 * name and row field.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class UserAssociatedListRowCondition : RowConditionDefinition, IUserAssociatedListRowCondition
	{
		/// <summary>
		/// Fixes Kind at construction, so each instance reports UserAssociatedList without a caller
		/// setting it.
		/// </summary>
		public UserAssociatedListRowCondition()
		{
			Kind = RowConditionKind.UserAssociatedList;
		}

		public string AssociatedRelKey { get; set; }
		public string AssociatedFieldName { get; set; }
		public string RowFieldRef { get; set; }
	}
}

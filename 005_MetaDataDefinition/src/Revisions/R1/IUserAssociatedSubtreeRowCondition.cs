/*
 * Like the associated-list row condition, with a parent relationship key added.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IUserAssociatedSubtreeRowCondition : IRowConditionDefinition
	{
		string AssociatedRelKey { get; }
		string ParentRelKey { get; }
		string AssociatedFieldName { get; }
		string RowFieldRef { get; }
	}
}

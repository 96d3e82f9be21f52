/*
 * Row condition contract naming an associated relationship key, an associated field and a row
 * field.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IUserAssociatedListRowCondition : IRowConditionDefinition
	{
		string AssociatedRelKey { get; }
		string AssociatedFieldName { get; }
		string RowFieldRef { get; }
	}
}

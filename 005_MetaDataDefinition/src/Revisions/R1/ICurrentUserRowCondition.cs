/*
 * Row condition contract that adds one row field reference.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ICurrentUserRowCondition : IRowConditionDefinition
	{
		string RowFieldRef { get; }
	}
}

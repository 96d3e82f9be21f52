/*
 * Row condition contract with a single row field reference.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IUserAssociatedTenantsRowCondition : IRowConditionDefinition
	{
		string RowFieldRef { get; }
	}
}

/*
 * One filter term of an index: a field reference compared by an operation against a string value.
 */
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IIndexCondition
	{
		string FieldRef { get; }
		IndexConditionOperation Operation { get; }
		string Value { get; }
	}
}

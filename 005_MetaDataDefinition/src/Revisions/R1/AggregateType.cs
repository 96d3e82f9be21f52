/*
 * Aggregate kinds in lowercase; none is 0 and the default.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum AggregateType
	{
		none,
		list,
		set,
		dictionary
	}
}

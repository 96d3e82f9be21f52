/*
 * Names fourteen comparison operators: equality, ordering, pattern, set and null tests.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum Comparator
	{
		Equal,
		NotEqual,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual,
		Like,
		NotLike,
		Begins,
		Ends,
		In,
		NotIn,
		IsNull,
		IsNotNull
	}
}

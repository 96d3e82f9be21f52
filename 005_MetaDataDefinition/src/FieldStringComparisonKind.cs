/*
 * String comparison kinds as enum members; Equal is 0 and so is the default.
 */
namespace MetaDataDefinition
{
	public enum FieldStringComparisonKind
	{
		Equal,
		NotEqual,
		In,
		NotIn,
		StartsWith,
		EndsWith,
		Contains
	}
}

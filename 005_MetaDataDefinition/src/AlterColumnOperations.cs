/*
 * Kinds of column alteration as plain enum members, numbered from 0 in the order declared.
 */
namespace MetaDataDefinition
{
	public enum AlterColumnOperations
	{
		DecimalToDecimal,
		Explicit,
		FomNtextNotSupported,
		Implicit,
		NotSupported
	}
}

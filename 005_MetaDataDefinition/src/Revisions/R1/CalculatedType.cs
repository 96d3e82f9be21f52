/*
 * Calculation kinds as enum members; Always is 0 and the default.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum CalculatedType
	{
		Always,
		CalculatedAllways,
		ComputedValue,
		File,
		Formula,
		OnReadOnly,
		Read,
		Stored
	}
}

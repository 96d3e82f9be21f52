/*
 * Two conversion methods; None is 0 and so is the default value.
 */
namespace MetaDataDefinition
{
	public enum DBDataTypeConversionMethod
	{
		None,
		Conversion
	}
}

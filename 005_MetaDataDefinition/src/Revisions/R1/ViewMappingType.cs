/*
 * Ways a view field can be mapped: by expression, by field, or through a grid reference or
 * synonym.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum ViewMappingType
	{
		ExpressionMapping,
		FieldMapping,
		UseGridReference,
		UseGridSynonim
	}
}

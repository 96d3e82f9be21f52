/*
 * Three item kinds, numbered 0 to 2 in declaration order.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum HCMetaDataItemType
	{
		MRIDefPointRef,
		MRIIsPopulated,
		MRIRefDefPoint
	}
}

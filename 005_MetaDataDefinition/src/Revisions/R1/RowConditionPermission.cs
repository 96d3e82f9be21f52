/*
 * Permission a row condition applies to; Read is 0, so an unset value means Read.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum RowConditionPermission
	{
		Read,
		Write,
		Allow
	}
}

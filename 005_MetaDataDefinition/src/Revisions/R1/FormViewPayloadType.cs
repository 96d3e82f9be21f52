/*
 * Five named values, Control through TableBrief, numbered 0 to 4 in declaration order.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum FormViewPayloadType
	{
		Control,
		Form,
		Grid,
		Panel,
		TableBrief
	}
}

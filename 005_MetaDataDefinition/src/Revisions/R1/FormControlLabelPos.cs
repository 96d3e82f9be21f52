/*
 * Where a control's label sits; left is 0 and Top is 1.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum FormControlLabelPos
	{
		left,
		Top
	}
}

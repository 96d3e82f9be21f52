/*
 * Field reference with a display name, offered read-only as IGridFilterField.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class GridFilterField : IGridFilterField
	{
		public string FieldRef { get; set; }
		public string DisplayName { get; set; }
	}
}

/*
 * A sort on a display field with a direction, and a flag marking the default sort.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SortField : ISortField
	{
		public DisplayField Field { get; set; }
		public OrderByDirection Direction { get; set; }
		public bool Default { get; set; }

		IDisplayField ISortField.Field => Field;
	}
}

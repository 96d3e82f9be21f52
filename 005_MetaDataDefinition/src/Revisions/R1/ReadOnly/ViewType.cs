/*
 * The three kinds of view: form, list and grid.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public enum ViewType
	{
		Form,
		List,
		Grid
	}
}

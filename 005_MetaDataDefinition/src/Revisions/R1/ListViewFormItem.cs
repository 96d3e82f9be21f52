/*
 * Pairs an object id with a form name for list-view form choices.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ListViewFormItem
	{
		public string objectId { get; set; }
		public string Form { get; set; }
	}
}

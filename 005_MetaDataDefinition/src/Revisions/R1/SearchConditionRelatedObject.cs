/*
 * An object tied to a search condition: its id, name and style.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SearchConditionRelatedObject
	{
		public string ObjectId { get; set; }
		public string Name { get; set; }
		public string Style { get; set; }
	}
}

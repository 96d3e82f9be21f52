/*
 * Form control that adds a grid name and a relationship tag to FormControlMetaData.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class GridControlMetaData : FormControlMetaData
	{
		public string GridName { get; set; }
		public string GridRelationshipTag { get; set; }
	}
}

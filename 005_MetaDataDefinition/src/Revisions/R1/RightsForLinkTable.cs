/*
 * Four independent flags for view, add, edit and delete rights on a link table.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class RightsForLinkTable
	{
		public bool View { get; set; }
		public bool Add { get; set; }
		public bool Edit { get; set; }
		public bool Delete { get; set; }
	}
}

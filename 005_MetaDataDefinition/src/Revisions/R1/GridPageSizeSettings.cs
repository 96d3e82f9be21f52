/*
 * Four page sizes, one each for child panel, dashboard, popup and workspace display.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class GridPageSizeSettings
	{
		public int ChildPanel { get; set; }
		public int Dashboard { get; set; }
		public int Popup { get; set; }
		public int Workspace { get; set; }
	}
}

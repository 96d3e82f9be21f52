/*
 * Carries label and branch-name strings for a tree grid's current and selected branches.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class TreeGridConfig
	{
		public string CurrentBranchLabel { get; set; }
		public string SelectionBranch { get; set; }
		public string SelectionBranchLabel { get; set; }
	}
}

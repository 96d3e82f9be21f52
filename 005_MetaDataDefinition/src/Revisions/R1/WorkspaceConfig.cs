/*
 * Settings for one workspace tab: its title, type, JSON config, visibility and closability, and an
 * expression controlling whether it is hidden.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class WorkspaceConfig : IWorkspaceConfig
	{
		public string tabTitle { get; set; }
		public string workspaceType { get; set; }
		public string jsonConfig { get; set; }
		public bool tabVisible { get; set; }
		public bool tabClosable { get; set; }
		public ExpressionMetaData HiddenExpression { get; set; }
	}
}

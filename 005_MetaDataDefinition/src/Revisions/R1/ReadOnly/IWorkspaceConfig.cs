/*
 * The settings of one workspace tab; HiddenExpression is the only member here that also has a
 * setter.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IWorkspaceConfig
	{
		string tabTitle { get; }
		string workspaceType { get; }
		string jsonConfig { get; }
		bool tabVisible { get; }
		bool tabClosable { get; }
		ExpressionMetaData HiddenExpression { get; set; }
	}
}

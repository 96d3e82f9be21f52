/*
 * Components keyed in MetaDataReadOnlyExclusion; values follow declaration order from zero.
 */
namespace CentralConfig.Contract
{
	public enum MetaReadOnlyExclusionComponentKey
	{
		Workflows,
		WorkflowDefinitions,
		WorkflowManager,
		RulesSystem
	}
}

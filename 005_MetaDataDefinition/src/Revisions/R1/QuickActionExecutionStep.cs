/*
 * Named steps a quick action can run in, including before and after commit.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum QuickActionExecutionStep
	{
		AfterCommit,
		BeforeCommit,
		Regular,
		Step0
	}
}

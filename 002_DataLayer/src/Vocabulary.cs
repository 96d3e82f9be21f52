/*
 * Holds the names of two workflow-related items as shared string constants.
 */
namespace DataLayer
{
	public static class Vocabulary
	{
		public const string WORKFLOWTYPE = "Frs_def_workflow_type";

		public const string WORKFLOWDEFINITION = "Frs_def_workflow_definition";
	}
}

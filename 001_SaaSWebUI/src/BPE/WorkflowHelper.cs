/*
 * Looks up the TaskType of one task catalog row by its RecId, on a connection it opens and
 * disposes itself, and returns an empty string when no row matches.
 */
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.BPE
{
	public static class WorkflowHelper
	{
		public static string GetTaskTypeNameByTaskCatalog(string catalogId, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				var q = new Query(null) { Connection = conn };
				q.AddTable(new QuerySyntax.Table(WorkflowController.TaskCatalogTable, "t", null, null, null));
				q.AddFields("t.TaskType");
				q.AddWhere(r => r.tf["t.RecId"] == catalogId);
				return q.Select(r => r.tf["t.TaskType"].FetchString()).FirstOrDefault() ?? string.Empty;
			}
		}
	}
}

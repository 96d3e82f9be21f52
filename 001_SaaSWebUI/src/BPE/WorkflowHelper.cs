using System;
using DataLayer;

namespace SaaS.WebUI.BPE
{
	public static class WorkflowHelper
	{
		public static string GetTaskTypeNameByTaskCatalog(string catalogId, ISessionContext context)
		{
			throw new NotImplementedException();
		}
	}
}

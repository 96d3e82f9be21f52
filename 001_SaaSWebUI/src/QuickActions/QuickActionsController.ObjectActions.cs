using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		public static List<object[]> GetObjectQuickActions(string tableRef, string ownerId, ISessionContext context, bool showHidden = false, bool forEdit = false)
		{
			var actions = GetQuickActionsList(tableRef, "All", ownerId, showHidden, forEdit, context) ?? new List<SaaS.WebUI.Action.ActionListItem>();
			return actions
				.Where(a => a != null && a.ActionId.HasValue)
				.Select(a => new object[] { a.ActionId.Value.ToString("N").ToUpperInvariant(), a.Name, a.ActionType ?? string.Empty })
				.ToList();
		}

		public static List<object[]> GetWorkflowsForExecuteQuickAction(string tableRef, ISessionContext context)
		{
			throw new NotImplementedException();
		}

		public static string CreateTemplateActionFromObject(string tableRef, string objectId, string ownerId, ISessionContext context)
		{
			throw new NotImplementedException();
		}
	}
}

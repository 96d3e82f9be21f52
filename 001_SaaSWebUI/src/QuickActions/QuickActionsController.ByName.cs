/*
 * Finds a quick action on a table by name: it flattens the action groups, hidden ones included,
 * takes the first item with an id whose name matches case-insensitively, and loads its definition
 * by that id, or returns null.
 */
using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		public static MetaDataDefinition.Revisions.R1.QuickActionMetaData GetActionDefinition(string actionName, string tableRef, ISessionContext context)
		{
			var item = GetQuickActionsList(tableRef, String.Empty, false, context.LoginID(), true, false, context)
				.SelectMany(a => a is SaaS.WebUI.Action.ActionGroup g ? g.Items : new System.Collections.Generic.List<SaaS.WebUI.Action.ActionListItem> { a })
				.FirstOrDefault(a => a.ActionId.HasValue && string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
			return item == null ? null : GetActionDefinition(item.ActionId.Value.ToString(), context);
		}
	}
}

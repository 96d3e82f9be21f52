/*
 * Adds toolbar entries for the quick actions of a table, either the shared ones or those private
 * to the current login.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI
{
	public partial class ObjectToolbarDef
	{
		private static void AddActionToolbarItems(List<IObjectToolbarItemMetaData> result, QuickActionScope scope, string tableRef, ActionOwnership ownership, ISessionContext sessionContext)
		{
			string loginId = sessionContext.LoginID();
			var actions = SaaS.WebUI.QuickActions.QuickActionsController.GetQuickActionsList(tableRef, String.Empty, false,
				ownership == ActionOwnership.Private ? loginId : null, false, false, sessionContext);
			AddActionToolbarItems(result, actions, ownership, loginId);
		}

		private static void AddActionToolbarItems(List<IObjectToolbarItemMetaData> result, List<Action.ActionListItem> actions, ActionOwnership ownership, string loginId)
		{
			if (actions == null) return;
			foreach (var actionItem in actions)
			{
				var group = actionItem as Action.ActionGroup;
				if (group != null)
				{
					// Groups are flattened recursively, so nested actions land in the same result
					// list.
					AddActionToolbarItems(result, group.Items, ownership, loginId);
					continue;
				}
				if (actionItem.NodeStyle != "item" || !actionItem.ActionId.HasValue) continue;
				// A leaf is kept only if it is an item with an ActionId and its ownership matches.
				// A private request takes actions owned by this login, compared without case; a
				// shared request takes actions with no OwnerId.
				bool isPrivate = !String.IsNullOrEmpty(actionItem.OwnerId);
				if (isPrivate != (ownership == ActionOwnership.Private)) continue;
				if (isPrivate && !String.Equals(actionItem.OwnerId, loginId, StringComparison.OrdinalIgnoreCase)) continue;
				result.Add(new ObjectToolbarItemMetaData
				{
					Kind = ObjectToolbarItemKind.Action,
					ActionId = actionItem.ActionId.ToString()
				});
			}
		}
	}
}

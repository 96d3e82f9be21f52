/*
 * Builds the quick-action menu for a table as groups of items. Actions are filtered from the
 * metadata and grouped by GroupName case-insensitively, with empty names under "No Category";
 * groups and items are both sorted by name. IsInShowMode narrows the list by template type or to a
 * single action id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		public static List<ActionListItem> GetQuickActionsList(string tableRef, string showMode, bool isWorkspace, string OwnerId, bool showHidden, bool forEdit, ISessionContext context, string actionId = "", string[] keywords = null, MetaDataDefinition.Revisions.R1.QuickActionType? actionType = null)
		{
			var table = string.IsNullOrEmpty(tableRef) ? null : Meta.Readonly.Get<ITableMetaData>(tableRef, context);
			var tableRefs = new HashSet<string>(table == null ? new[] { tableRef } : table.AllTableRefs(), StringComparer.OrdinalIgnoreCase);
			var role = context.CurrentRole();
			// Null keywords keep every action, since All over no words is true.
			var words = keywords ?? new string[0];

			// Personal actions of the owner skip the role-scope check. forEdit skips the core-only
			// check, and isWorkspace keeps complex actions. Every keyword must appear in the name
			// or description, e.g. "send" and "mail" must both be found.
			var actions = Meta.Readonly.GetAll<IQuickActionMetaData>(context)
				.Where(a => !a.IsInternal && a.TableRef != null && tableRefs.Contains(a.TableRef))
				// shared actions, and the personal ones of the given owner
				.Where(a => string.IsNullOrEmpty(a.OwnerId) || string.Equals(a.OwnerId, OwnerId, StringComparison.OrdinalIgnoreCase))
				// published to the current role (no scope: every role) unless the hidden ones are asked for too
				.Where(a => showHidden || !string.IsNullOrEmpty(a.OwnerId) || a.RoleScopes == null || a.RoleScopes.Count == 0
					|| a.RoleScopes.Contains(role, StringComparer.OrdinalIgnoreCase))
				.Where(a => forEdit || IsOkToAddCoreOnlyAction(context, a))
				.Where(a => isWorkspace || !IsComplexAction(a))
				.Where(a => IsInShowMode(a, showMode, actionId))
				.Where(a => actionType == null || string.Equals(a.ActionType, actionType.ToString(), StringComparison.OrdinalIgnoreCase))
				.Where(a => words.All(w => (a.Name ?? string.Empty).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0
					|| (a.Description ?? string.Empty).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));

			var defaultLocale = context.IsDefaultLanguagePack();
			return actions
				.GroupBy(a => string.IsNullOrEmpty(a.GroupName) ? "No Category" : a.GroupName, StringComparer.OrdinalIgnoreCase)
				.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
				.Select(g => (ActionListItem)new ActionGroup
				{
					// For a non-default language pack, the shown Name passes through S._S, while
					// pureGroupName keeps the raw key.
					Name = defaultLocale ? g.Key : S._S(g.Key),
					pureGroupName = g.Key,
					Items = g.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Select(a =>
					{
						var item = CreateActionListItem(a.CloneToWritable(), context);
						item.ObjectId = a.TableRef;
						return item;
					}).ToList()
				})
				.ToList();
		}

		private static bool IsInShowMode(IQuickActionMetaData action, string showMode, string actionId)
		{
			var isTemplate = string.Equals(action.ActionType, MetaDataDefinition.Revisions.R1.QuickActionType.TemplateItem.ToString(), StringComparison.OrdinalIgnoreCase);
			switch (showMode)
			{
				case ShowModeOnlyTemplates:
				// The literal "templates" selects templates just as ShowModeOnlyTemplates does.
				case "templates":
					return isTemplate;
				case ShowModeExceptTemplates:
					return !isTemplate;
				case ShowModeSingleQuickaction:
					// Ids are compared as GUIDs, so case and braces do not matter; an unparseable
					// id matches nothing.
					return Guid.TryParse(actionId, out var id) && Guid.TryParse(action.Id, out var own) && id == own;
				// Any other mode, null included, keeps every action.
				default:
					return true;
			}
		}
	}
}

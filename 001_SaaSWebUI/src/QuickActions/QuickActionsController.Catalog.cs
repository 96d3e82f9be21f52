/*
 * Runs direct queries on the quick-action table to test for a duplicate name, to list the actions
 * of one object and type, and to list the action types an object uses. Ids are compared through
 * CompactId, so differently formatted GUIDs match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		public static bool CheckActionNameUniqueness(MetaDataDefinition.Revisions.R1.QuickActionMetaData action, ISessionContext context, IConnection connection)
		{
			// A null or nameless action returns false.
			if (action == null || string.IsNullOrEmpty(action.Name))
			{
				return false;
			}

			// A connection is opened here only when none is given, and only that one is disposed.
			var ownConnection = connection == null ? new Connection(context) : null;
			try
			{
				var query = new Query { Connection = connection ?? ownConnection };
				query.AddTable(QuickActionsTableName);
				query.AddFields("Id", "Name", "TableRef");
				query.AddWhere(r => r.tf["Name"] == action.Name);
				query.AddWhere(r => r.tf["TableRef"] == action.TableRef);
				var ownId = CompactId(action.Id);
				// Returns true when another row with the same Name and TableRef has a different
				// id; the action's own row does not count.
				return query.Select(r => r.tf["Id"].GetString()).Any(id => CompactId(id) != ownId);
			}
			finally
			{
				ownConnection?.Dispose();
			}
		}

		public static List<AllActionListItem> GetAllQuickActionsByType(string tableRef, string actionType, ISessionContext context)
		{
			return SaaS.WebUI.Services.WorkflowController.GetAllQuickActionsByType(tableRef, actionType, context);
		}

		public static List<string[]> GetSpecificQuickActions(ISessionContext context, string objectType, string quickActionType, string[] exceptIds)
		{
			// A null exceptIds excludes nothing.
			var excluded = new HashSet<string>((exceptIds ?? new string[0]).Select(CompactId));
			using (var connection = new Connection(context))
			{
				var query = new Query { Connection = connection };
				query.AddTable(QuickActionsTableName);
				query.AddFields("Id", "Name", "ActionType", "TableRef");
				query.AddWhere(r => r.tf["TableRef"] == objectType);
				query.AddWhere(r => r.tf["ActionType"] == quickActionType);
				// Exclusion and sorting by name happen in memory after the query runs.
				return query.Select(r => new[] { r.tf["Id"].GetString(), r.tf["Name"].GetString() })
					.Where(a => !excluded.Contains(CompactId(a[0])))
					.OrderBy(a => a[1])
					.ToList();
			}
		}

		public static List<string> GetExistingQuickActionTypesForBusinessRules(ISessionContext context, string objectType)
		{
			using (var connection = new Connection(context))
			{
				var query = new Query { Connection = connection };
				query.AddTable(QuickActionsTableName);
				query.AddFields("ActionType", "TableRef");
				query.AddWhere(r => r.tf["TableRef"] == objectType);
				// Empty types are dropped, and types that differ only in case appear once.
				return query.Select(r => r.tf["ActionType"].FetchString())
					.Where(t => !string.IsNullOrEmpty(t))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderBy(t => t)
					.ToList();
			}
		}

		private static string CompactId(string id)
		{
			// Example: "{1a2b-3c4d}" becomes "1A2B3C4D", and null becomes an empty string.
			return (id ?? string.Empty).Replace("-", string.Empty).Trim('{', '}').ToUpperInvariant();
		}
	}
}

/*
 * Thin wrappers over the data layer's quick action calls, plus a parser that replaces expressions
 * embedded in text values with $(n) placeholders that index a shared expression list.
 */
using System.Collections.Generic;
using DataLayer;
using DataLayer.Expressions;
using DataLayer.QuickAction;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.QuickActions
{
	public static class QuickActionsHelper
	{
		public static QuickActionMetaData GetActionDefinitionNoCache(string actionId, ISessionContext context)
		{
			return global::DataLayer.QuickAction.QuickActionsController.GetActionDefinition(actionId, context, null);
		}

		public static void PrepareClientData(QuickActionMetaData action, ISessionContext context)
		{
			PrepareActionDataHelper.PrepareClientData(action, context, null);
		}

		/// <summary>
		/// Clears the expressions list, then fills it in parse order, so n in $(n) is the item's
		/// position. For example, two parsed expressions become $(0) and $(1). Non-string values
		/// map to null. When expressions is null, texts are returned unchanged. An expression that
		/// fails to parse stays in the text as written.
		/// </summary>
		public static Dictionary<string, string> ParseExpressions(string tableRef, string otherTableRef, Dictionary<string, object> values, List<ExpressionMetaData> expressions, ISessionContext sessionContext)
		{
			var result = new Dictionary<string, string>();
			expressions?.Clear();
			foreach (var pair in values)
			{
				var text = pair.Value as string;
				// Set before any skip, so every key appears in the result, including empty or
				// non-string ones.
				result[pair.Key] = text;
				if (string.IsNullOrEmpty(text) || expressions == null)
				{
					continue;
				}
				foreach (string exprInText in ExpressionUtils.ExtractExpressions(text))
				{
					var parsed = SystemActionDef.ParseExpressionText(exprInText, "string", tableRef, otherTableRef, true, sessionContext);
					if (parsed != null)
					{
						// the text keeps the expression's index, $(n), as its readers (calendars, Gantt charts) look it up
						text = text.Replace(exprInText, "$(" + expressions.Count + ")");
						expressions.Add(parsed);
					}
				}
				result[pair.Key] = text;
			}
			return result;
		}
	}
}

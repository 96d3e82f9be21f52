/*
 * Loads, validates and saves quick action definitions held in the metadata store. Ids are
 * normalized to hyphenated GUID text before lookups, and missing ids are filled in recursively
 * through template and composite child actions. UpdateQuickAction runs a fixed pipeline:
 * structural validation, id filling, copying confirmation settings into run-for-child steps,
 * expression parsing, action-specific validation, the store write and an after-save hook.
 * Validation failures surface as UserInterfaceException.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.QuickAction
{
	public static class QuickActionsController
	{
		public static QuickActionMetaData GetActionDefinition(string actionId, ISessionContext context)
		{
			return GetActionDefinition(actionId, context, null);
		}

		public static QuickActionMetaData GetActionDefinition(string actionId, ISessionContext context, IConnection connection)
		{
			actionId = NormalizeId(actionId);
			IQuickActionMetaData imeta = Meta.Readonly.Get<IQuickActionMetaData>(actionId, context);
			// Returns null when no definition exists for the id; otherwise the writable copy gets
			// the normalized id, and any children lacking an id get one.
			QuickActionMetaData meta = imeta?.CloneToWritable();
			if (meta == null)
				return null;
			meta.Id = actionId;
			EnsureActionId(meta);
			return meta;
		}

		public static void EnsureActionId(QuickActionMetaData meta)
		{
			// An id that is empty or equals Guid.Empty gets a fresh GUID; nested action lists are
			// walked depth first, and a null list is skipped.
			if (string.IsNullOrEmpty(meta.Id) || meta.Id == Guid.Empty.ToString())
				meta.Id = Guid.NewGuid().ToString();
			if (meta is TemplateItemActionMetaData)
			{
				TemplateItemActionMetaData titMeta = meta as TemplateItemActionMetaData;
				if (titMeta.actions != null)
				{
					foreach (QuickActionMetaData actMeta in titMeta.actions)
						EnsureActionId(actMeta);
				}
			}
			else if (meta is CompositeActionMetaData)
			{
				CompositeActionMetaData caMeta = meta as CompositeActionMetaData;
				if (caMeta.actions != null)
				{
					foreach (QuickActionMetaData actMeta in caMeta.actions)
						EnsureActionId(actMeta);
				}
			}
		}

		public static string NormalizeId(string id)
		{
			// Example: 32 hex digits without hyphens become the hyphenated lowercase form; text
			// containing any hyphen is returned unchanged, and non-GUID text without one makes the
			// Guid constructor throw FormatException.
			if (!id.Contains("-"))
				return (new Guid(id)).ToString();
			return id;
		}

        public static IEnumerable<string> GetAllQuickActionsPublishedForRole(string roleName, ISessionContext sessionContext)
        {
            IEnumerable<IQuickActionMetaData> allQuickActions = Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext);

            // Matching is case-insensitive, actions with no role scopes are excluded, and the
            // sequence is evaluated lazily.
            return allQuickActions.
                Where(a => a.RoleScopes != null && a.RoleScopes.Contains(roleName, StringComparer.OrdinalIgnoreCase))
                .Select(a => a.Id);
        }

        public static string UpdateQuickAction(QuickActionMetaData action, string otherTableRef, ISessionContext context)
		{
			// Each check runs before Meta.Writable.Update, so a failing one throws and nothing is
			// written; the returned id may be one that EnsureActionId just generated.
			action.Validate();
			EnsureActionId(action);
			LoadChildActionsContext(action, context);
			ValidateExpressions(action, GetOtherTableRef(action, otherTableRef), context);
			ValidateQuickAction(action, context);
			Meta.Writable.Update(action, context);
			AfterSaveQuickAction(action, context);
			return action.Id;
		}

		public static string GetOtherTableRef(QuickActionMetaData action, string otherTableRef)
		{
			// An explicit reference wins; otherwise an insert-child or insert-object action
			// supplies its child table, and any other action gets the input back.
			if (!string.IsNullOrEmpty(otherTableRef))
				return otherTableRef;

			if (action is InsertChildObjectActionMetaData)
				return (action as InsertChildObjectActionMetaData).ChildTableRef;
			else if (action is InsertObjectActionMetaData)
				return (action as InsertObjectActionMetaData).ChildTableRef;

			return otherTableRef;
		}

		public static QuickActionMetaData GetActionDefinitionNoCache(string actionId, ISessionContext context)
		{
			actionId = NormalizeId(actionId);
			IQuickActionMetaData meta = Meta.Readonly.Get<IQuickActionMetaData>(actionId, context);
			// Unlike GetActionDefinition, the copy keeps its stored id, and child ids are not
			// filled in.
			return meta?.CloneToWritable();
		}

		private static void LoadChildActionsContext(QuickActionMetaData action, ISessionContext context)
		{
			if (!(action is CompositeActionMetaData))
				return;
			CompositeActionMetaData parentAction = action as CompositeActionMetaData;
			if (parentAction.actions == null)
				return;

			// Only direct children of the composite are examined; each run-for-child step takes
			// ExecConfirm and its message from the referenced action, which must exist.
			foreach (QuickActionMetaData childAction in parentAction.actions)
			{
				if (childAction is RunForChildActionMetaData)
				{
					RunForChildActionMetaData childRunAction = childAction as RunForChildActionMetaData;
					QuickActionMetaData childActionMeta = QuickActionsController.GetActionDefinitionNoCache(childRunAction.ChildActionId, context);
					if (childActionMeta == null)
						throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E("Child action not found: {0}", childRunAction.ChildActionId));
					childRunAction.ExecConfirm = childActionMeta.ExecConfirm;
					childRunAction.ExecConfirmMsg = childActionMeta.ExecConfirmMsg;
				}
			}
		}

		private static bool ValidateExpressions(QuickActionMetaData meta, string otherTableRef, ISessionContext context)
		{
			SaaS.ComponentConfigDefinition.SystemActionDef manageAction = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(meta);
			try
			{
				// The action's own expressions are parsed against its table and the other table,
				// then the hidden and disabled conditions; both caught exception kinds are
				// rethrown as UserInterfaceException, the first keeping only its message.
				manageAction.ParseExpressions(meta.TableRef, otherTableRef, true, context);
				ParseExpression(meta.HiddenExpression, meta.TableRef, context);
				ParseExpression(meta.DisabledExpression, meta.TableRef, context);
			}
			catch (ApplicationException ex)
			{
				throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E("Error occured during parsing expression: {0}", ex.Message));
			}
			catch (SaaS.ComponentConfigDefinition.ActionException ex)
			{
				throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E(ex.Message), ex);
			}
			return true;
		}

		private static void ParseExpression(IExpressionMetaData expression, string tableRef, ISessionContext context)
		{
			if (expression != null)
			{
				// The expression is printed back to text and reparsed as a Boolean in the client
				// evaluation context, and any errors collected in the status become a
				// UserInterfaceException.
				ExpressionStatus.Status status = new ExpressionStatus.Status(context, tableRef, null, null, null);
				status.functionEvalContext = ExpressionFunction.EvalContext.Client;
				string printedExpr = DataLayer.Expressions.ExpressionPrinter.ExpressionToString(expression, context, null, 80, null);
				ExpressionParser2.ParseExpression(printedExpr, ExpressionParser2.ToExpressionType(MetaDataDefinition.DBDataType.Boolean), status);
				if (status.HasErrors())
					throw new SaaS.WebUI.Exceptions.UserInterfaceException(S._E(status.ComposeMessage()));
			}
		}

		private static void ValidateQuickAction(QuickActionMetaData meta, ISessionContext context)
		{
			SaaS.ComponentConfigDefinition.SystemActionDef manageAction = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(meta);
			manageAction.ValidateQuickAction(context);
		}

		private static void AfterSaveQuickAction(QuickActionMetaData meta, ISessionContext context)
		{
			SaaS.ComponentConfigDefinition.SystemActionDef manageAction = SaaS.ComponentConfigDefinition.SystemActionDef.GetRuntimeInstance(meta);
			manageAction.AfterSaveQuickActionDefinition(context);
		}
	}
}

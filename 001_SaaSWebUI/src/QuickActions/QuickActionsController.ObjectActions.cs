/*
 * Lists a business object's quick actions as flat rows, lists the workflows a quick action can
 * start, and turns one stored record into a new template quick action. The template path reads the
 * table's metadata, keeps only the user-fillable stored fields, reads the record's values for
 * those fields in one query, and writes each non-empty value as a quoted string literal. The
 * finished action is then handed to CreateQuickAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		/// <summary>
		/// A field is left out of a template when its type shares any bit with this mask, as tested
		/// by (f.FieldType &amp; NotTemplatedFieldTypes) == 0 below.
		/// </summary>
		private const MetaDataDefinition.Revisions.R1.FieldType NotTemplatedFieldTypes = MetaDataDefinition.Revisions.R1.FieldType.DocContent
			| MetaDataDefinition.Revisions.R1.FieldType.ImageIcon | MetaDataDefinition.Revisions.R1.FieldType.StatusFlag
			| MetaDataDefinition.Revisions.R1.FieldType.AutoGen | MetaDataDefinition.Revisions.R1.FieldType.RecId;

		/// <summary>
		/// Each row is { id, name, type }. The id is formatted with "N" and upper-cased, so it has
		/// 32 hex digits and no hyphens. A group is replaced by its own items. Any entry whose
		/// ActionId has no value is dropped, and a missing ActionType becomes an empty string.
		/// </summary>
		public static List<object[]> GetObjectQuickActions(string tableRef, string ownerId, ISessionContext context, bool showHidden = false, bool forEdit = false)
		{
			// A null list from the lookup is treated as empty, so the method returns an empty list
			// rather than throwing.
			var actions = GetQuickActionsList(tableRef, "All", ownerId, showHidden, forEdit, context) ?? new List<SaaS.WebUI.Action.ActionListItem>();
			return actions
				.SelectMany(a => a is SaaS.WebUI.Action.ActionGroup g ? g.Items : new List<SaaS.WebUI.Action.ActionListItem> { a })
				.Where(a => a != null && a.ActionId.HasValue)
				.Select(a => new object[] { a.ActionId.Value.ToString("N").ToUpperInvariant(), a.Name, a.ActionType ?? string.Empty })
				.ToList();
		}

		public static List<object[]> GetWorkflowsForExecuteQuickAction(string tableRef, ISessionContext context)
		{
			// The workflows of the object that a quick action can start: { workflow type id, name }.
			return SaaS.WebUI.BPE.WorkflowController.GetWorkflows(tableRef, null, context)
				.Select(w => new object[] { w.RecId, w.Name })
				.ToList();
		}

		/// <summary>
		/// Throws ArgumentException when the table or the record is not found. Otherwise it returns
		/// whatever CreateQuickAction returns for the new action.
		/// </summary>
		public static string CreateTemplateActionFromObject(string tableRef, string objectId, string ownerId, ISessionContext context)
		{
			var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
			if (table == null)
			{
				throw new ArgumentException(S._S("Business object {0} is not found.", tableRef));
			}

			// The record's own values of the fields a user may fill; keys, unique and system fields stay out of a template.
			var fields = SaaS.WebUI.Services.DesignerHelper.GetAllowedFields(table.Fields.Values)
				.Where(f => f.Stored && !f.Unique && !f.System && f.Link == null
					&& !string.Equals(f.FieldName, table.PrimaryKeyFieldRef, StringComparison.OrdinalIgnoreCase)
					&& !DataLayer.CurrencyController.IsCurrencyComponentField(f)
					&& (f.FieldType & NotTemplatedFieldTypes) == 0)
				.ToList();

			var fieldValues = new List<FieldValue>();
			using (var connection = new Connection(context))
			{
				var query = new ObjectQuery(context) { Connection = connection };
				var t = query.AddTable(tableRef);
				foreach (var field in fields)
				{
					// Fields are added in the order of the fields list, so values[i] below belongs
					// to fields[i].
					query.AddField(t.TableKey, field.FieldName, null);
				}
				query.AddWhere(r => r.of[t, "RecId"] == objectId);

				// Every value is read as a string. Only the first row is used, and null means no
				// record has that RecId.
				var values = query.Select(r => fields.Select(f => r.of[t.TableKey, f.FieldName].GetString()).ToList()).FirstOrDefault();
				if (values == null)
				{
					throw new ArgumentException(S._S("Record {0} of {1} is not found.", objectId, tableRef));
				}

				// Worked example: the value He said "hi" becomes the expression text "He said
				// \"hi\"", with its inner quotes escaped and the whole wrapped in quotes.
				for (var i = 0; i < fields.Count; i++)
				{
					var field = fields[i];
					var value = values[i];
					// Null or empty values get no FieldValue, so the template does not set those
					// fields.
					if (string.IsNullOrEmpty(value))
					{
						continue;
					}

					// Kept as the literal's text; the action parses it when it runs.
					fieldValues.Add(new FieldValue
					{
						FieldName = field.FieldName,
						FieldType = "string",
						FieldLength = field.Length,
						Overwrite = true,
						ExpressionText = "\"" + value.Replace("\"", "\\\"") + "\""
					});
				}
			}

			// The name is the table's display name, or tableRef when that is missing, followed by
			// the current UTC time in yyyy-MM-dd HH:mm:ss form. RoleScopes and child actions start
			// empty.
			var action = new TemplateItemActionMetaData
			{
				Name = S._S("{0} template {1:yyyy-MM-dd HH:mm:ss}", table.DisplayName ?? tableRef, DateTime.UtcNow),
				TableRef = tableRef,
				OwnerId = ownerId,
				ActionType = QuickActionType.TemplateItem.ToString(),
				RoleScopes = new List<string>(),
				FieldValues = fieldValues,
				actions = new List<QuickActionMetaData>()
			};
			return CreateQuickAction(action, null, context);
		}
	}
}

/*
 * Holds the quick-action table names and helpers for a business-rule action list, a query of
 * translated group names, a two-step column search and temporary integration records. Those
 * records form a chain: a connection-setting row named by the quick action id in the temporary
 * category points at an integration connection, which has integrations with mappings and a common
 * connection. GetConnectionId follows the chain, UpdateScript writes a script into a connection
 * row, and CleanupTemporaryIntegrationRecords deletes the whole chain, child rows first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		/// <summary>
		/// Category value that marks the temporary setting rows; GetConnectionId and the cleanup
		/// both filter on it.
		/// </summary>
		private const string TemporaryQa2IntCategory = "temporaryQa2Int";
		private const string QuickActionsTableAlias = "ad";
		private const string QuickActionsTableName = "Bradalin_def_quick_actions";

		public static List<ActionListItem> GetBusinessRuleQuickActionsList(string tableRef, ISessionContext context, DataLayer.Revisions.R1.IMetaDataRegistry registry)
		{
			// The object's shared actions of the kinds a business rule can run, its internal (rule) actions included.
			var table = registry.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, context);
			// Without table metadata, only the given ref is matched; the set is case-insensitive.
			var tableRefs = new HashSet<string>(table == null ? new[] { tableRef } : table.AllTableRefs(), StringComparer.OrdinalIgnoreCase);
			// Unlike GetQuickActionsList, internal actions stay in, and only shared actions, those
			// with no owner, are kept.
			return registry.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(context)
				.Where(a => a.TableRef != null && tableRefs.Contains(a.TableRef) && string.IsNullOrEmpty(a.OwnerId)
					&& SupportedBusinessRuleActions.Contains(a.ActionType, StringComparer.OrdinalIgnoreCase))
				.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
				.Select(a =>
				{
					var item = CreateActionListItem(a.CloneToWritable(), context);
					// ObjectId is the action's own table ref, which may differ from tableRef when
					// it matched through AllTableRefs.
					item.ObjectId = a.TableRef;
					return item;
				})
				.ToList();
		}

		private static FieldTranslatingQuery CreateQuery(string tableRef, ISessionContext context, IConnection connection)
		{
			var culture = context.LanguageId();
			// Distinct makes each group name appear once.
			var query = new FieldTranslatingQuery { Connection = connection, Distinct = true };
			query.AddTable(new QuerySyntax.Table(QuickActionsTableName, QuickActionsTableAlias));
			query.AddField(QuickActionsTableAlias + ".GroupName");
			query.AddWhere(r => r.tf[QuickActionsTableAlias + ".TableRef"] == tableRef);
			// The alias is fetched before AddTranslation so that the join condition below can name
			// the translation table's columns.
			var translationAlias = query.TranslationTableAlias(query.AlreadyTranslatedFields);
			query.AddTranslation(culture, QuickActionsTableAlias, "GroupName",
				r => r.tf[translationAlias + ".InEnglish"] == r.tf[QuickActionsTableAlias + ".GroupName"]
					&& r.tf[translationAlias + ".Culture"] == culture
					&& r.tf[translationAlias + ".ObjectType"] == QuickActionsTableName
					&& r.tf[translationAlias + ".PropertyName"] == "GroupName");
			return query;
		}

		/// <summary>
		/// Works in two modes chosen by result: null adds an OR of LIKE filters over the columns to
		/// the query, and a list runs the query and appends one row per record, keyed by ToId of
		/// each column. The filter has to be added before the read, since enumerating the query
		/// runs it.
		/// </summary>
		private static void ProcessColumns(string tableKey, List<object> result, ObjectQuery query, string[] columns, string value)
		{
			if (result == null)
			{
				// An empty value or no columns adds no filter, so every row stays in.
				if (string.IsNullOrEmpty(value) || columns.Length == 0)
				{
					return;
				}

				var parameter = Expression.Parameter(typeof(Record), "r");
				Expression filter = null;
				foreach (var column in columns)
				{
					var field = column;
					Expression<Func<Record, bool>> like = r => SQLFunctions.Like(r.of[tableKey, field], value);
					// Each lambda has its own r; swapping it for the shared parameter lets the
					// bodies join into one lambda, e.g. columns A and B give Like(A) || Like(B).
					var body = new ParameterReplacer(like.Parameters[0], parameter).Visit(like.Body);
					filter = filter == null ? body : Expression.OrElse(filter, body);
				}

				query.AddWhere(Expression.Lambda<Func<Record, bool>>(filter, parameter));
				return;
			}

			foreach (Record record in query)
			{
				var row = new Dictionary<string, object>();
				foreach (var column in columns)
				{
					row[ToId(column)] = record.of[tableKey, column].GetString();
				}
				result.Add(row);
			}
		}

		public static string GetConnectionId(IConnection connection, string quickActionId, string integrationName)
		{
			var settings = new Query { Connection = connection };
			settings.AddTable("Frs_def_Common_Connection_Setting");
			settings.AddFields("Name", "Address", "ParentLink_RecID", "ParentLink_Category");
			settings.AddWhere(r => r.tf["Name"] == quickActionId);
			settings.AddWhere(r => r.tf["ParentLink_Category"] == TemporaryQa2IntCategory);
			// An empty integrationName accepts any setting row; otherwise Address must match it
			// case-insensitively.
			var integrationConnectionId = settings
				.Where(r => string.IsNullOrEmpty(integrationName) || string.Equals(r.tf["Address"].FetchString(), integrationName, StringComparison.OrdinalIgnoreCase))
				.Select(r => r.tf["ParentLink_RecID"].FetchString())
				.FirstOrDefault(id => !string.IsNullOrEmpty(id));
			if (string.IsNullOrEmpty(integrationConnectionId))
			{
				return null;
			}

			var integrationId = GetIntegrationIds(connection, integrationConnectionId).FirstOrDefault();
			// Returns the connection id and the first integration id joined by a comma, e.g.
			// "C1,I1", or null when the connection has no integration.
			return string.IsNullOrEmpty(integrationId) ? null : integrationConnectionId + "," + integrationId;
		}

		private static string GetTargetConnection(IConnection connection)
		{
			// A script action's web adapter writes into the tenant database: the integration connection of that type.
			var query = new Query { Connection = connection };
			query.AddTable("Frs_def_integration_connection");
			query.AddFields("RecId", "Type");
			query.AddWhere(r => r.tf["Type"] == (DataValue)SaaS.WebUI.Services.IntegrationController.getTargetConnectionType("FrontRange.Integration.Adapter.Connection.WebAdapterConnectionDef"));
			// Returns the first non-empty RecId of that type, or null when none exists.
			return query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault(id => !string.IsNullOrEmpty(id));
		}

		private static void UpdateScript(IConnection connection, string integrationConnectionId, string script)
		{
			var update = new Update("Frs_def_integration_connection") { Connection = connection };
			update.SetValue("XSLT", script);
			update.SetValue("LastModBy", "InternalServices");
			// The timestamp is the server's local time.
			update.SetValue("LastModDatetime", DateTime.Now);
			update.AddWhere(r => r.tf["RecId"] == integrationConnectionId);
			update.Execute();
		}

		private static void CleanupTemporaryIntegrationRecords(IConnection connection, string quickActionId)
		{
			var settings = new Query { Connection = connection };
			settings.AddTable("Frs_def_Common_Connection_Setting");
			settings.AddFields("RecId", "ParentLink_RecID");
			settings.AddWhere(r => r.tf["Name"] == quickActionId);
			settings.AddWhere(r => r.tf["ParentLink_Category"] == TemporaryQa2IntCategory);
			// All setting rows are read into a list before any delete runs.
			var rows = settings.Select(r => new { RecId = r.tf["RecId"].FetchString(), ConnectionId = r.tf["ParentLink_RecID"].FetchString() }).ToList();

			foreach (var row in rows)
			{
				if (!string.IsNullOrEmpty(row.ConnectionId))
				{
					foreach (var integrationId in GetIntegrationIds(connection, row.ConnectionId))
					{
						// Mappings are deleted before the integration they point to.
						DeleteWhere(connection, "Frs_def_integration_mapping", "IntegrationLink_RecID", integrationId);
						DeleteWhere(connection, "Frs_def_integration", "RecId", integrationId);
					}

					var common = new Query { Connection = connection };
					common.AddTable("Frs_def_integration_connection");
					common.AddFields("RecId", "CommonLink_RecID");
					common.AddWhere(r => r.tf["RecId"] == row.ConnectionId);
					// Common link ids are read before their connection row is deleted, because
					// they live on that row.
					var commonIds = common.Select(r => r.tf["CommonLink_RecID"].FetchString()).Where(id => !string.IsNullOrEmpty(id)).ToList();

					DeleteWhere(connection, "Frs_def_integration_connection", "RecId", row.ConnectionId);
					foreach (var commonId in commonIds)
					{
						DeleteWhere(connection, "Frs_def_Common_Connection", "RecId", commonId);
					}
				}

				// The setting row is deleted even when it points at no connection.
				DeleteWhere(connection, "Frs_def_Common_Connection_Setting", "RecId", row.RecId);
			}
		}

		private static List<string> GetIntegrationIds(IConnection connection, string integrationConnectionId)
		{
			var query = new Query { Connection = connection };
			query.AddTable("Frs_def_integration");
			query.AddFields("RecId", "ConnectionLink_RecID");
			query.AddWhere(r => r.tf["ConnectionLink_RecID"] == integrationConnectionId);
			// Empty ids are dropped.
			return query.Select(r => r.tf["RecId"].FetchString()).Where(id => !string.IsNullOrEmpty(id)).ToList();
		}

		private static void DeleteWhere(IConnection connection, string table, string field, string value)
		{
			var delete = new Delete(table) { Connection = connection };
			// Deletes every row whose field equals value.
			delete.AddWhere(r => r.tf[field] == value);
			delete.Execute();
		}

		private sealed class ParameterReplacer : ExpressionVisitor
		{
			private readonly ParameterExpression _from;
			private readonly ParameterExpression _to;

			public ParameterReplacer(ParameterExpression from, ParameterExpression to)
			{
				_from = from;
				_to = to;
			}

			protected override Expression VisitParameter(ParameterExpression node)
			{
				// Only the one given parameter is swapped; any other parameter is visited as
				// usual.
				return node == _from ? _to : base.VisitParameter(node);
			}
		}
	}
}

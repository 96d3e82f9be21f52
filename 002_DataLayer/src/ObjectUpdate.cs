/*
 * Builds and runs a single-table update. Values go through the shared SetValue conversion, and
 * rows are chosen by SetId, AddWhere or SetAllRecords, one of which must be called before Execute.
 * Execute checks the role's Write right on the table and refuses changes to a record in final
 * state unless the role may move state. It then adds the id filter and runs the statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer;
using DataLayer.BAL.ValidationRules;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.Modifying;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Extensions;
using DataLayer.Exceptions;

namespace DataLayer
{
	public class ObjectUpdate : ObjectInsertUpdate
	{
		private Expression<Func<Record, bool>> m_recIdWhere;
		/// <summary>
		/// Stops Execute from running an update with no row filter. SetAllRecords sets it
		/// explicitly to allow updating every row.
		/// </summary>
		private                                          bool                    m_isWhereSet;
		private string m_recId;
		
		public ObjectUpdate(ISessionContext context)
			: base(context, new Update())
		{
			m_isWhereSet = false;
		}
		
		public void SetValues(Dictionary<string, object> values, string recId)
		{
			foreach (var entry in values)
			{
				SetValue(entry.Key, entry.Value);
			}
			
			SetId(recId);
		}

		public void SetValues(Dictionary<string, object> values, string recId, bool localized)
		{
			if (!localized)
			{
				SetValues(values, recId);
				return;
			}

			foreach (var entry in values)
			{
				var components = entry.Key.Split('#');
				if (components.Length == 3 && components[1].Equals("_culture"))
				{
					SetValue(components[0], entry.Value, components[2]);
				}
				else
				{
					SetValue(entry.Key, entry.Value);
				}
			}
			
			SetId(recId);
		}

		public void       SetId(string recId)
		{
			// The filter is only stored here and added to the statement in Execute, so calling
			// SetId again replaces the earlier id.
			m_recIdWhere = r => r.tf[m_firstTable.Table.TableName + "." + m_firstTable.Table.PrimaryKeyFieldRef] == recId;
			m_isWhereSet = true;
			m_recId      = recId;
		}

		public void SetAllRecords()
		{
			m_isWhereSet = true;
		}

		public void AddWhere(Expression<Func<Record, bool>> where)
		{
			var sqlexpr = ExpressionConversion.ExpressionToSQLNode(where);
			var sqltext = ObjectExpressionToSQLText(sqlexpr);

			((Update)m_statement).AddWhere(sqltext, where);
			m_isWhereSet = true;
		}

		public void      ClearWhere()
		{
			((Update)m_statement).ClearWhere();
			// After clearing, the guard stays satisfied only if SetId was called. SetAllRecords
			// alone no longer counts.
			m_isWhereSet = m_recIdWhere!=null;
		}

		private static bool IsEqualDbValue(object value, DataValue dbValue)
		{
			if (value != null)
				return value.Equals(dbValue.GetValue());
			return dbValue.IsNull(); // assume that the object is considered as equal to NULL DataValue
		}
		
		private bool HasBreakingFinalStateFieldUpdates(out string[] breakingFields)
		{
			breakingFields = null;
			IRuleMetaData rules;
			// The check applies only to updates by id on tables that have a ReadOnly field and a
			// final state rule. In every other case nothing is blocked.
			if (string.IsNullOrEmpty(m_recId) || !FirstTable.Table.Fields.ContainsKey("ReadOnly") || (rules = Meta.Readonly.Get<IRuleMetaData>(FirstTable.Table.TableRef, m_session)).FinalStateRule is null)
				return false;

			using var q = new Query(null)
			{
				Connection = Connection
			};
			q.AddTable(new SQLText(FirstTable.Table.TableName));
			var fields = Values.Keys.Where(f => !rules.FinalStateRule.Exceptions.Contains(f));
			
			q.AddFields(fields); // Get all field values for comparison, expect exceptions
			// The row is read only when it is flagged ReadOnly, so a record not in final state
			// returns no rows and passes.
			q.AddWhere(r => r.tf[FirstTable.Table.TableName + "." + FirstTable.Table.PrimaryKeyFieldRef] == m_recId && r.tf["ReadOnly"] == true);

			foreach (var r in q)
			{
				// Each pending field outside the rule's exceptions is compared with its stored
				// value. Differences are listed for the error message, e.g. a changed Name gives
				// Name='new value'.
				breakingFields = fields.Where(f => !IsEqualDbValue(Values[f], r.tf[f])).Select(f => $"{f}='{Values[f] ?? "null"}'").ToArray();
				return breakingFields.Any();
			}

			return false;
		}
		
		public override void    Execute()
		{
			base.Execute();

			if (!Security.Authorization.HasObjectRight(m_session, FirstTable.Table.TableRef, SecurityRight.Write))
				throw new InsufficientRightsException(S._E("Role {0} does not have rights to update object {1}.",
					m_session.CurrentRole(), FirstTable.Table.TableRef).SetLocalized());
			if (!m_isWhereSet)
				throw new Exception(S._S("ObjectUpdate: You should call either SetId, AddWhere or SetAllRecords before Execute()"));

			if (m_tables.Count == 0)
				throw new Exception(S._S("ObjectUpdate: no tables to update"));

			// Roles allowed to move the record's state skip the final state check.
			if (!Security.Authorization.HasObjectRight(m_session, FirstTable.Table.TableRef, SecurityRight.MoveState)
			    && HasBreakingFinalStateFieldUpdates(out var breakingFields))
				throw new InsufficientRightsException(S._E("Role {0} does not have rights to update following fields in {1} because the object is in final state: {2}.",
					m_session.CurrentRole(), FirstTable.Table.DesignerName, string.Join(", ", breakingFields)).SetLocalized());
				
			// Added last, after any AddWhere clauses.
			if (m_recIdWhere != null)
				((Update)m_statement).AddWhere(m_recIdWhere);

			m_statement.SetTable(m_firstTable.Table.TableName);
			m_statement.Execute();
		}
	}
}

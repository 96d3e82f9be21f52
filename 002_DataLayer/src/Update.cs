/*
 * Builds a SQL UPDATE that sets the column/value pairs held by InsertUpdate on rows matching
 * AND-joined conditions, or, on an in-memory tracker connection, updates the IDdl copy of the
 * table instead. Conditions added as lambda expressions are kept both as SQL text and as
 * expressions for the in-memory path, while raw SQLText conditions reach only the SQL. In tracker
 * mode BuildSQL writes no SQL but turns expression values into plain key values, and Execute
 * updates matching rows or reports that none were found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace DataLayer
{
	public class Update : InsertUpdate
    {
        private List<SQLText> m_wheres;
        /// <summary>
        /// Created on the first expression condition; remains null when only raw SQL conditions
        /// exist.
        /// </summary>
        private List<Expression<Func<Record, bool>>> m_TrackerWhereExpressions;


        public Update()
        {
            this.m_wheres = new List<SQLText>();
        }

        public Update(string table)
            : this()
        {
            SetTable(table);
        }

        public Update(string table, string schema, string database)
            : this()
        {
            SetTable(table, schema, database);
        }


        public Update AddWhere(Expression<Func<Record, bool>> where)
        {
            SQLText w = ExpressionConversion.ExpressionToSQLNode(where, null).ToSQLText();
            return AddWhere(w, where);
        }

        /// <summary>
        /// VerifyChangeSQL is called before the condition lists change; the expression is stored
        /// only when one is given.
        /// </summary>
        internal Update AddWhere(SQLText where, Expression<Func<Record, bool>> whereExpr = null)
        {
            VerifyChangeSQL();
            m_wheres.Add(where);

            if (whereExpr != null)
            {
                if (m_TrackerWhereExpressions == null) m_TrackerWhereExpressions = new List<Expression<Func<Record, bool>>>();
                m_TrackerWhereExpressions.Add(whereExpr);
            }

            return this;
        }

        internal Update ClearWhere()
        {
            VerifyChangeSQL();
            m_wheres.Clear();
            m_TrackerWhereExpressions?.Clear();
            return this;
        }

        public IEnumerable<SQLText> Wheres
        {
            get { return m_wheres; }
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                // Only values given as Expression<Func<Record, DataValue>> are replaced, each by
                // what GetExpressionKeyValue computes from its body under the same key.
                foreach (KeyValuePair<string, object> pair in Values.Where(w => w.Value is Expression<Func<Record, DataValue>>))
                {
                    Expression<Func<Record, DataValue>> exp = pair.Value as Expression<Func<Record, DataValue>>;
                    Values[pair.Key] = ExpressionConversion.ValidatorExpression.GetExpressionKeyValue(pair.Key, exp?.Body);
                }
            }
            else
            {

                sql.AddString("update");
                sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
                sql.AddString("set");

                // Each pair becomes the column name, =, and its value written by AddValueToSQL,
                // comma-separated; e.g. {Qty: 5, Note: "x"} gives Qty = 5, Note = "x".
                int count = 0;
                foreach (KeyValuePair<string, object> pair in Values)
                {
                    if (count > 0)
                        sql.AddString(",");
                    sql.AddString(pair.Key + " =");
                    AddValueToSQL(pair.Value, sql);
                    count += 1;
                }

                // The conditions follow a single where keyword, joined with AND.
                QuerySyntax.AddList(sql, m_wheres, "where", "AND");
            }
        }

        public override int Execute()
        {
            // Tables flagged by SkipDmlException return 0 without changes.
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                // Exception flag with DML_EXCEPTION
                if (DmlController.SkipDmlException(m_table.TableName))
                    return 0;

                // Each stored expression is flattened into filter values with renamed keys and
                // gathered in one list, which stays null when there are no expression conditions.
                List<ExpressionConversion.ValidatorWhereExpression> whereExpr = null;
                if (m_TrackerWhereExpressions != null)
                {
                    whereExpr = new List<ExpressionConversion.ValidatorWhereExpression>();
                    foreach (Expression<Func<Record, bool>> exp in m_TrackerWhereExpressions)
                    {
                        whereExpr.AddRange(ExpressionConversion.ValidatorExpression.RenameKey(ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(exp)));
                    }
                }
                IDdl ddl = DdlController.GetDdl(Connection);
                DmlController.RowExistEnum existEnum = DmlController.IsTableRowExist(ddl, m_table.TableName, whereExpr, m_TrackerWhereExpressions, this.Connection);
                // Any result other than NotExist counts as a match; UpdateTableRow applies Values
                // to the matching rows and supplies the returned count, with no rows cached
                // beforehand.
                if (existEnum != DmlController.RowExistEnum.NotExist)
                {

                    return ddl.UpdateTableRow(m_table.TableName, Values, whereExpr);
                }
				else if (!SkipMemoryValidatorWarnings && !DdlController.IsTrackingEnabled(this.Connection))
                {
                    // No match throws unless SkipMemoryValidatorWarnings is set or tracking is
                    // enabled, in which case 0 is returned.
                    throw new DuplicateKeyException("Warning: No data found to update.");
                }

                return 0;
            }
            else
            {
                // Normal connections run the SQL built above through the base class.
                return base.Execute();
            }
        }

        /// <summary>
        /// Follows Execute step for step; only the database path is awaited.
        /// </summary>
        public override async Task<int> ExecuteAsync()
        {
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                // Exception flag with DML_EXCEPTION
                if (DmlController.SkipDmlException(m_table.TableName))
                    return 0;

                List<ExpressionConversion.ValidatorWhereExpression> whereExpr = null;
                if (m_TrackerWhereExpressions != null)
                {
                    whereExpr = new List<ExpressionConversion.ValidatorWhereExpression>();
                    foreach (Expression<Func<Record, bool>> exp in m_TrackerWhereExpressions)
                    {
                        whereExpr.AddRange(ExpressionConversion.ValidatorExpression.RenameKey(ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(exp)));
                    }
                }

                IDdl ddl = DdlController.GetDdl(Connection);
                DmlController.RowExistEnum existEnum = DmlController.IsTableRowExist(ddl, m_table.TableName, whereExpr, m_TrackerWhereExpressions, Connection);
                if (existEnum != DmlController.RowExistEnum.NotExist)
                {

                    return ddl.UpdateTableRow(m_table.TableName, Values, whereExpr);
                }
				else if (!SkipMemoryValidatorWarnings && !DdlController.IsTrackingEnabled(this.Connection))
                {
                    throw new DuplicateKeyException("Warning: No data found to update.");
                }
                return 0;
            }
            else
            {
                return await base.ExecuteAsync();
            }
        }
    }
}

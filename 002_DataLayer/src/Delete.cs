/*
 * Represents a SQL DELETE on one table whose conditions are joined with AND, with two execution
 * paths chosen by DmlController.IsConnectionInMemoryTracker. On a normal connection BuildSQL
 * produces delete from the table with a where list, and execution is left to CommandNonQuery. On
 * an in-memory tracker connection no SQL is produced; Execute checks the rows held by the IDdl
 * from DdlController, caches and removes matches, and returns the count. Conditions added as
 * lambda expressions feed both paths, while those added as raw SQLText reach only the SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace DataLayer
{
	public class Delete : CommandNonQuery
    {
        internal QuerySyntax.Table m_table;
        private List<SQLText> m_wheres;
        /// <summary>
        /// Used only by the in-memory path; created on the first expression condition, so it stays
        /// null when every condition is raw SQL.
        /// </summary>
        private List<Expression<Func<Record, bool>>> m_TrackerWhereExpressions;

        /// <summary>
        /// Leaves m_table unset; it must be assigned before BuildSQL or Execute.
        /// </summary>
        internal Delete()
        {
            m_wheres = new List<SQLText>();
        }

        public Delete(string table)
        {
            this.m_table = new QuerySyntax.Table(table, null, null, null, null);
            m_wheres = new List<SQLText>();
        }

        public Delete(string table, string schema, string database)
        {
            this.m_table = new QuerySyntax.Table(table, null, schema, database, null);
            m_wheres = new List<SQLText>();
        }

        public Delete AddWhere(Expression<Func<Record, bool>> where)
        {
            // The expression is translated once to SQL text and also kept unchanged for the
            // in-memory path.
            SQLText w = ExpressionConversion.ExpressionToSQLNode(where, null).ToSQLText();
            return AddWhere(w, where);
        }

        internal Delete AddWhere(SQLText where, Expression<Func<Record, bool>> whereExpr = null)
        {
            // VerifyChangeSQL runs before any change to the condition lists.
            VerifyChangeSQL();
            m_wheres.Add(where);

            if (whereExpr != null)
            {
                if (m_TrackerWhereExpressions == null) m_TrackerWhereExpressions = new List<Expression<Func<Record, bool>>>();
                m_TrackerWhereExpressions.Add(whereExpr);
            }

            return this;
        }

        internal Delete ClearWhere()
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

        public QuerySyntax.Table GetTable()
        {
            // Returns a Table cast from the table name alone, not the stored m_table with its
            // schema and database.
            return (QuerySyntax.Table)m_table.TableName;
        }

        public override void BuildSQL(SQLBuilder sql)
        {

            // In tracker mode the builder is left empty, since Execute performs the delete in
            // memory.
            if (!DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                sql.AddString("delete from");

                sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
                // All conditions follow a single where keyword, joined with AND.
                QuerySyntax.AddList(sql, m_wheres, "where", "AND");
            }
        }

        public override int Execute()
        {
            // A table flagged by SkipDmlException is ignored and reports 0 rows.
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                // Exception flag with DML_EXCEPTION
                if (DmlController.SkipDmlException(m_table.TableName))
                    return 0;

                IDdl ddl = DdlController.GetDdl(Connection);

                List<ExpressionConversion.ValidatorWhereExpression> whereExpr = null;
                // Each stored expression is flattened into filter values with renamed keys, all
                // gathered in one list; with no expression conditions the list stays null.
                if (m_TrackerWhereExpressions != null)
                {
                    whereExpr = new List<ExpressionConversion.ValidatorWhereExpression>();
                    foreach (Expression<Func<Record, bool>> exp in m_TrackerWhereExpressions)
                    {
                        whereExpr.AddRange(ExpressionConversion.ValidatorExpression.RenameKey(ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(exp)));
                    }
                }
                // Any result other than NotExist counts as a match; matching rows are then cached
                // by CacheDeletedRowIfExist before DeleteTableRow removes them and supplies the
                // returned count.
                DmlController.RowExistEnum existEnum = DmlController.IsTableRowExist(ddl, m_table.TableName, whereExpr, m_TrackerWhereExpressions, this.Connection);
                if (existEnum != DmlController.RowExistEnum.NotExist)
                {
                    // scan DML_CACHE_DELETE flag
                    DmlController.CacheDeletedRowIfExist(ddl, m_table.TableName, m_TrackerWhereExpressions, this.Connection);
                    return ddl.DeleteTableRow(m_table.TableName, whereExpr);
                }
                else if (!SkipMemoryValidatorWarnings && !DdlController.IsTrackingEnabled(this.Connection))
                {
                    // When nothing matches, a DuplicateKeyException is thrown unless
                    // SkipMemoryValidatorWarnings is set or tracking is enabled on the connection;
                    // in those cases 0 is returned.
                    throw new DuplicateKeyException("Warning: No data found to delete.");
                }

                return 0;
            }
            else
            {
                // Normal connections run the SQL built above through CommandNonQuery.
                return base.Execute();
            }
        }

        /// <summary>
        /// Follows Execute step for step; only the database path is awaited, the in-memory path
        /// completes synchronously.
        /// </summary>
        public override async Task<int> ExecuteAsync()
        {
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                // Exception flag with DML_EXCEPTION
                if (DmlController.SkipDmlException(m_table.TableName))
                    return 0;

                IDdl ddl = DdlController.GetDdl(Connection);

                List<ExpressionConversion.ValidatorWhereExpression> whereExpr = null;
                if (m_TrackerWhereExpressions != null)
                {
                    whereExpr = new List<ExpressionConversion.ValidatorWhereExpression>();
                    foreach (Expression<Func<Record, bool>> exp in m_TrackerWhereExpressions)
                    {
                        whereExpr.AddRange(ExpressionConversion.ValidatorExpression.RenameKey(ExpressionConversion.ValidatorExpression.ExpressionFilterListValues(exp)));
                    }
                }
                DmlController.RowExistEnum existEnum = DmlController.IsTableRowExist(ddl, m_table.TableName, whereExpr, m_TrackerWhereExpressions, this.Connection);
                if (existEnum != DmlController.RowExistEnum.NotExist)
                {
                    // scan DML_CACHE_DELETE flag
                    DmlController.CacheDeletedRowIfExist(ddl, m_table.TableName, m_TrackerWhereExpressions, this.Connection);
                    return ddl.DeleteTableRow(m_table.TableName, whereExpr);
                }
                else if (!SkipMemoryValidatorWarnings && !DdlController.IsTrackingEnabled(this.Connection))
                {
                    throw new DuplicateKeyException("Warning: No data found to delete.");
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

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    /// <summary>
    /// Merge changes data in the database according to the join of records on target table and source table.
    /// </summary>
    /// <remarks>
    /// Merge must be used with <see cref="QuerySyntax.SelectFrom.Table(TableSource)"/> as a 'source' side of merge join. Activity
    /// with both merge and select is effectively executed as a combined command; none of the changes is applied if merge fails.
    /// </remarks>
    public sealed class Merge : CommandNonQuery
    {
        private readonly QuerySyntax.Table _targetTable;
        private QuerySyntax.Table _sourceTable;
        private ThenClause _whenMatched;
        private ThenClause _whenNotMatchedByTarget;
        private ThenClause _whenNotMatchedBySource;
        private Expression<Func<Record, bool>> _onCondition;

        /// <summary>
        /// Instantiate <see cref="Merge"/> command from give target database table.
        /// </summary>
        /// <param name="targetTable">Target table.</param>
        public Merge(QuerySyntax.Table targetTable)
        {
            if (targetTable == null)
                throw new ArgumentException(S._S("Target table must be specified"), "targetTable");

            _targetTable = targetTable;
        }

        /// <summary>
        /// Create merge SQLText.
        /// </summary>
        /// <param name="builder"><see cref="SQLBuilder"/> to add text.</param>
        public override void BuildSQL(SQLBuilder builder)
        {
            if (_sourceTable == null)
                throw new InvalidOperationException("Source table must be specified");

            if (_onCondition == null)
                throw new InvalidOperationException("Merge search condition must be specified");

            // declare merge operation and target table
            builder.AddString(Tag.Merge);
            builder.AddText(_targetTable.GetSQL(QuerySyntax.LockType.Default));

            // specify source table
            builder.AddString(Tag.Using);
            builder.AddText(_sourceTable.GetSQL(QuerySyntax.LockType.Default));

            // specify join condition
            builder.AddString(Tag.On);
            builder.AddString(Tag.OpenedParenthesis);
            builder.AddText(_onCondition.ExpressionToSQLNode().ToSQLText(true));
            builder.AddString(Tag.ClosedParenthesis);

            // add operation for matched case
            if (_whenMatched.Statement != null)
            {
                // as per specification, condition must be specified after 'AND' key word
                builder.AddString(Tag.When);
                builder.AddString(Tag.Matched);
                if (_whenMatched.Condition != null)
                {
                    builder.AddString(Tag.And);
                    builder.AddString(Tag.OpenedParenthesis);
                    builder.AddText(_whenMatched.Condition.ExpressionToSQLNode().ToSQLText(true));
                    builder.AddString(Tag.ClosedParenthesis);
                }

                builder.AddString(Tag.Then);
                _whenMatched.Statement.BuildSql(builder);
            }

            // add operation for 'not matched by target' case
            if (_whenNotMatchedByTarget.Statement != null)
            {
                // as per specification, condition must be specified after 'AND' key word
                builder.AddString(Tag.When);
                builder.AddString(Tag.Not);
                builder.AddString(Tag.Matched);
                builder.AddString(Tag.By);
                builder.AddString(Tag.Target);
                if (_whenNotMatchedByTarget.Condition != null)
                {
                    builder.AddString(Tag.And);
                    builder.AddString(Tag.OpenedParenthesis);
                    builder.AddText(_whenNotMatchedByTarget.Condition.ExpressionToSQLNode().ToSQLText(true));
                    builder.AddString(Tag.ClosedParenthesis);
                }

                builder.AddString(Tag.Then);
                _whenNotMatchedByTarget.Statement.BuildSql(builder);
            }

            // add operation for 'not matched by source' case
            if (_whenNotMatchedBySource.Statement != null)
            {
                // as per specification, condition must be specified after 'AND' key word
                builder.AddString(Tag.When);
                builder.AddString(Tag.Not);
                builder.AddString(Tag.Matched);
                builder.AddString(Tag.By);
                builder.AddString(Tag.Source);
                if (_whenNotMatchedBySource.Condition != null)
                {
                    builder.AddString(Tag.And);
                    builder.AddString(Tag.OpenedParenthesis);
                    builder.AddText(_whenNotMatchedBySource.Condition.ExpressionToSQLNode().ToSQLText(true));
                    builder.AddString(Tag.ClosedParenthesis);
                }

                builder.AddString(Tag.Then);
                _whenNotMatchedBySource.Statement.BuildSql(builder);
            }

            builder.AddString(Tag.Semicolon);
        }

        /// <summary>
        /// Create new delete operation for this merge command.
        /// </summary>
        /// <returns><see cref="Delete"/> operation.</returns>
        public Delete CreateDelete()
        {
            return new Delete(this);
        }

        /// <summary>
        /// Create new <see cref="Insert"/> operation bound to this <see cref="Merge"/>.
        /// </summary>
        /// <returns><see cref="Insert"/> SQL entity.</returns>
        public Insert CreateInsert()
        {
            return new Insert(this);
        }

        /// <summary>
        /// Create new <see cref="Update"/> operation bound to this <see cref="Merge"/>.
        /// </summary>
        /// <returns><see cref="Update"/> SQL entity.</returns>
        public Update CreateUpdate()
        {
            return new Update(this);
        }

        /// <summary>
        /// Specify <see cref="Table"/> source for <see cref="Merge"/> SQL command.
        /// </summary>
        /// <param name="source">Source table.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge Using(QuerySyntax.Table source)
        {
            if (source == null)
                throw new ArgumentException(S._S("Table source must be specified"), "source");

            VerifyChangeSQL();
            _sourceTable = source;
            return this;
        }

        /// <summary>
        /// Specify join <see cref="Table"/>'s by <see cref="On"/> expression.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <see cref="On(System.Linq.Expressions.Expression{Func{Record,bool}})"/> defines join condition between tables; it is expected 
        /// to perform source and target tables join by key columns and this condition is computed for each row in both tables to determine 
        /// if rows in the target table match rows in this source table. Complex expressions are not allowed in <see cref="On(System.Linq.Expressions.Expression{Func{Record,bool}})"/>.
        /// </para>
        /// <para>
        /// A merge condition defines the columns and expressions on which the tables are matched, as well as any additional search conditions.
        /// It is essentially a join between the source and target tables, and optionally can contain predicates to further refine the join.
        /// The search condition in a merge condition defines a join.
        /// </para>
        /// <note>
        /// According to SQL specification, join condition cannot include sub querys and columns should have consistent type across all condition;
        /// no checks are performed on client side and only SQL exceptions is expected in case if condition is invalid.
        /// Please refer <a href="https://msdn.microsoft.com/en-us/library/bb510625.aspx">SQL 2008 merge specification</a>.
        /// </note>
        /// </remarks>
        /// <param name="condition">Definition of join between tables.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge On(Expression<Func<Record, bool>> condition)
        {
            if (condition == null)
                throw new ArgumentException(S._S("Condition must be specified"), "condition");

            VerifyChangeSQL();
            _onCondition = condition;
            return this;
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is matched.
        /// </summary>
        /// <param name="update">Update operation for matched rows.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenMatched(Update update)
        {
            return WhenMatched(update, null);
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is matched.
        /// </summary>
        /// <param name="update">Update command for matched rows.</param>
        /// <param name="condition">Predicate that indicates extra condition to determine to update or not.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenMatched(Update update, Expression<Func<Record, bool>> condition)
        {
            return UpdateCase(ref _whenMatched, update, condition);
        }

        /// <summary>
        /// Specify database deleting when join by <see cref="On"/> expression is matched.
        /// </summary>
        /// <param name="delete">Delete command for matched rows.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenMatched(Delete delete)
        {
            return WhenMatched(delete, null);
        }

        /// <summary>
        /// Specify database deleting when join by <see cref="On"/> expression is matched.
        /// </summary>
        /// <param name="delete">Delete operation for matched rows.</param>
        /// <param name="condition">Predicate that indicates extra condition to determine to delete or not.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenMatched(Delete delete, Expression<Func<Record, bool>> condition)
        {
            return UpdateCase(ref _whenMatched, delete, condition);
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is not matched by target table.
        /// </summary>
        /// <remarks>
        /// 'Not matched by target' case indicates rows in source table that is not joined to any row in target table. For those rows
        /// <paramref name="insert"/> operation is performed on target table if such operation is registered with this method. Note 
        /// that only <see cref="Insert"/> operation is allowed with this method to satisfy SQL specification.
        /// </remarks>
        /// <param name="insert">Insert operation on unmatched rows in source table to target table.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenNotMatchedByTarget(Insert insert)
        {
            return WhenNotMatchedByTarget(insert, null);
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is not matched by target table.
        /// </summary>
        /// <remarks>
        /// 'Not matched by target' case indicates rows in source table that is not joined to any row in target table. For those rows
        /// <paramref name="insert"/> operation is performed on target table if such operation is registered with this method
        /// and <paramref name="condition"/> is met. Note that only <see cref="Insert"/> operation is allowed with this method to 
        /// satisfy SQL specification.
        /// </remarks>
        /// <param name="insert">Insert operation on unmatched rows in source table to target table.</param>
        /// <param name="condition">Predicate that indicates extra condition to determine to insert or not.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenNotMatchedByTarget(Insert insert, Expression<Func<Record, bool>> condition)
        {
            return UpdateCase(ref _whenNotMatchedByTarget, insert, condition);
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is not matched by source table.
        /// </summary>
        /// <remarks>
        /// 'Not matched by source' case indicates rows in target table that is not joined to any row in source table. For those rows,
        /// <paramref name="update"/> operation is performed on target table if such operation is registered with this method.
        /// </remarks>
        /// <param name="update">Update operation on unmatched rows in target table.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenNotMatchedBySource(Update update)
        {
            return WhenNotMatchedBySource(update, null);
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is not matched by source table.
        /// </summary>
        /// <remarks>
        /// 'Not matched by source' case indicates rows in target table that is not joined to any row in source table. For those rows,
        /// <paramref name="update"/> operation is performed on target table if such operation is registered with this method 
        /// and <paramref name="condition"/> is met.
        /// </remarks>
        /// <param name="update">Update operation on unmatched rows in target table.</param>
        /// <param name="condition">Predicate that indicates extra condition to determine to update or not.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenNotMatchedBySource(Update update, Expression<Func<Record, bool>> condition)
        {
            return UpdateCase(ref _whenNotMatchedBySource, update, condition);
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is not matched by source table.
        /// </summary>
        /// <param name="delete">Delete operation on unmatched rows in target table.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenNotMatchedBySource(Delete delete)
        {
            return WhenNotMatchedBySource(delete, null);
        }

        /// <summary>
        /// Specify database change when join by <see cref="On"/> expression is not matched by source table.
        /// </summary>
        /// <remarks>
        /// 'Not matched by source' case indicates rows in target table that is not joined to any row in source table. For those rows,
        /// <paramref name="delete"/> operation is performed on target table if such operation is registered with this method
        /// and <paramref name="condition"/> is met.
        /// </remarks>
        /// <param name="delete">Delete operation on unmatched rows in target table.</param>
        /// <param name="condition">Predicate that indicates extra condition to determine to delete or not.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        public Merge WhenNotMatchedBySource(Delete delete, Expression<Func<Record, bool>> condition)
        {
            return UpdateCase(ref _whenNotMatchedBySource, delete, condition);
        }

        /// <summary>
        /// Helper method to set clause struct in this command.
        /// </summary>
        /// <param name="clause">Clause to update</param>
        /// <param name="statement">Statement to be assigned to that clause.</param>
        /// <param name="condition">Additional condition to apply statement.</param>
        /// <returns>This instance of <see cref="Merge"/> command to be chained into entire command.</returns>
        private Merge UpdateCase(ref ThenClause clause, MergeStatement statement, Expression<Func<Record, bool>> condition)
        {
            VerifyChangeSQL();

            clause.Statement = statement;
            clause.Condition = condition;

            return this;
        }

        /// <summary>
        /// A Helper method to allow building SQL out of object.
        /// </summary>
        /// <remarks>
        /// If cast to <see cref="SQLText"/> is successful, that expression will be assigned to client builder. 
        /// Otherwise, any value could be added to client builder as <see cref="SQLToken.ParameterTag"/>.
        /// </remarks>
        /// <param name="builder">SQL builder.</param>
        /// <param name="value">Value to be added.</param>
        private static void AddSqlValue(SQLBuilder builder, object value)
        {
            SQLText sqlText;
            Expression<Func<Record, DataValue>> expression = value as Expression<Func<Record, DataValue>>;
            if (expression != null)
                sqlText = expression.ExpressionToSQLNode().ToSQLText();
            else
            {
                sqlText = value as SQLText;
                if (sqlText == null)
                {
                    // try to add as parameter, if fails, exception should be raised
                    sqlText = new SQLText();
                    if (value is bool)
                        sqlText.AddParameter((bool)value ? 1 : 0);
                    else
                        sqlText.AddParameter(value);
                }
            }
            builder.AddText(sqlText);
        }

        /// <summary>
        /// Abstract merge command.        
        /// </summary>
        public abstract class MergeStatement
        {
            // Merge command referring this statement.
            private readonly Merge _merge;
            
            internal abstract void BuildSql(SQLBuilder builder);

            /// <summary>
            /// Instantiate <see cref="MergeStatement"/>.
            /// </summary>
            /// <param name="merge"><see cref="Merge"/> command referring this <see cref="MergeStatement"/>.</param>
            protected MergeStatement(Merge merge)
            {
                _merge = merge;
            }

            /// <summary>
            /// Verify if summary state of <see cref="Merge"/> command is still changeable.
            /// Only state is changeable and SQL text is not applied. Therefore, <see cref="Merge"/>
            /// command's execution method such as <see cref="CommandNonQuery.Execute()"/> or 
            /// <see cref="CommandNonQuery.ExecuteNonQuery"/> cannot be called before end of construction.
            /// Otherwise, an exception would be raised.
            /// </summary>
            protected void Verify()
            {
                _merge.VerifyChangeSQL();
            }
        }

        /// <summary>
        /// Abstract <see cref="Merge"/> command to handle operation to be applied to source or target table.
        /// </summary>
        /// <typeparam name="T">Type of <see cref="MergeStatement"/>.</typeparam>
        public abstract class MergeStatementWithValue<T> : MergeStatement where T : class
        {
            /// <summary>
            /// Instantiate <see cref="MergeStatementWithValue{T}"/>.
            /// </summary>
            /// <param name="merge"><see cref="Merge"/> command referring this <see cref="MergeStatementWithValue{T}"/>.</param>
            protected MergeStatementWithValue(Merge merge) : base(merge)
            {
            }

            /// <summary>
            /// Values to be inserted or updated.
            /// </summary>
            protected readonly IDictionary<string, object> Values = new Dictionary<string, object>();

            /// <summary>
            /// Set value to target table.
            /// </summary>
            /// <remarks>
            /// Constant value of <see cref="bool"/> value is converted into 0 or 1 because of the fact that
            /// <see cref="bool"/> is not supported by underlying SQL command.
            /// </remarks>
            /// <param name="column">Column to be updated.</param>
            /// <param name="value">New value.</param>
            /// <returns>This instance of <see cref="MergeStatementWithValue{T}"/> to be chained while constructing entire command.</returns>
            public T SetValue(string column, object value)
            {
                Verify();
                Values[column] = value;
                return this as T;
            }

            /// <summary>
            /// Set value to target table from source table.
            /// </summary>
            /// <param name="column">Column to be updated.</param>
            /// <param name="expression">New value.</param>
            /// <returns>This instance of <see cref="MergeStatementWithValue{T}"/> to be chained while constructing entire command.</returns>
            public T SetValue(string column, Expression<Func<Record, DataValue>> expression)
            {
                Verify();
                Values[column] = expression;
                return this as T;
            }
        }
        
        /// <summary>
        /// <see cref="Merge"/> command indicating deleting of matched record in target tables and associated with join condition.
        /// </summary>
        public sealed class Delete : MergeStatement
        {
            /// <summary>
            /// Instantiate <see cref="Delete"/> command to be used in <see cref="WhenMatched"/>.
            /// </summary>
            /// <param name="merge"><see cref="Merge"/> command referring this <see cref="Delete"/> command.</param>
            internal Delete(Merge merge)
                : base(merge)
            {
            }

            internal override void BuildSql(SQLBuilder builder)
            {
                builder.AddString(Tag.Delete);
            }
        }

        /// <summary>
        /// <see cref="Merge"/> command which indicates updating of matched record in target tables and associated with join condition.
        /// </summary>
        public sealed class Update : MergeStatementWithValue<Update>
        {
            /// <summary>
            /// Instantiate <see cref="Update"/> command to be used in <see cref="WhenMatched"/>.
            /// </summary>
            /// <param name="merge"><see cref="Merge"/> command referring this <see cref="Update"/> command.</param>
            internal Update(Merge merge)
                : base(merge)
            {
            }

            internal override void BuildSql(SQLBuilder builder)
            {
                // specify 'update' key word, setting values
                builder.AddString(Tag.Update);
                builder.AddString(Tag.Set);
                int count = 0;
                foreach (var pair in Values)
                {
                    if (count++ > 0)
                        builder.AddString(Tag.Comma);
                    builder.AddString(pair.Key);
                    builder.AddString(Tag.Equal);
                    AddSqlValue(builder, pair.Value);
                }
            }
        }

        /// <summary>
        /// <see cref="Merge"/> command realizing inserting of unmatched record in source table to target table.
        /// </summary>
        public sealed class Insert : MergeStatementWithValue<Insert>
        {
            /// <summary>
            /// Instantiate <see cref="Insert"/> operation to be used in <see cref="MergeStatement"/>.
            /// </summary>
            /// <param name="merge"><see cref="Merge"/> command referring this <see cref="Insert"/> command.</param>
            internal Insert(Merge merge)
                : base(merge)
            {
            }

            internal override void BuildSql(SQLBuilder builder)
            {
                builder.AddString(Tag.Insert);
                builder.AddString(Tag.OpenedParenthesis);
                int count = 0;
                foreach (string key in Values.Keys)
                {
                    if (count++ > 0)
                        builder.AddString(Tag.Comma);
                    builder.AddString(key);
                }

                builder.AddString(Tag.ClosedParenthesis);
                builder.AddString(Tag.Values);
                builder.AddString(Tag.OpenedParenthesis);
                count = 0;
                foreach (object value in Values.Values)
                {
                    if (count++ > 0)
                        builder.AddString(Tag.Comma);

                    AddSqlValue(builder, value);
                }
                builder.AddString(Tag.ClosedParenthesis);
            }
        }

        // supported SQL tags
        private static class Tag
        {
            public const string Delete = "DELETE";
            public const string Insert = "INSERT";
            public const string Merge = "MERGE";
            public const string Update = "UPDATE";
            public const string And = "AND";
            public const string By = "BY";
            public const string Matched = "MATCHED";
            public const string Not = "NOT";
            public const string On = "ON";
            public const string Set = "SET";
            public const string Source = "SOURCE";
            public const string Target = "TARGET";
            public const string Then = "THEN";
            public const string Using = "USING";
            public const string Values = "VALUES";
            public const string When = "WHEN";
            public const string Comma = ",";
            public const string Equal = "=";
            public const string OpenedParenthesis = "(";
            public const string ClosedParenthesis = ")";
            public const string Semicolon = ";";
        }

        /// <summary>
        /// Helper scruct to keep condition and statement.
        /// </summary>
        private struct ThenClause
        {
            /// <summary>
            /// Statement to be applied when condition is met.
            /// </summary>
            public MergeStatement Statement;
            /// <summary>
            /// Condition to be checked.
            /// </summary>
            public Expression<Func<Record, bool>> Condition;
        }
    }
}

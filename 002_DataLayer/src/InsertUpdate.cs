using MetaDataDefinition;
using MetaDataDefinition.ExpressionConversion.ValidatorExpression;
using MetaDataDefinition.QueryResult;
using MetaDataDefinition.Revisions;
using static DataLayer.QuerySyntax;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using QueryNode = DataLayer.SQLExpression;

namespace DataLayer
{
    public abstract class InsertUpdate : CommandNonQuery
    {
        protected Table m_table;
        private Dictionary<string, object> m_values;

        public IDictionary<string, object> Values
        {
            get { return this.m_values; }
        }

        internal InsertUpdate()
        {
            this.m_values = new Dictionary<string, object>();
        }

        public Table GetTable()
        {
            return (Table)this.m_table.TableName;
        }

        public void SetTable(string table)
        {
            this.m_table = new Table(table);
        }

        public void SetTable(string table, string schema, string database)
        {
            this.m_table = new Table(table, null, schema, database);
        }

        /// <summary>
        /// Executes command and returns number of affected rows.
        /// </summary>
        /// <returns>Number of affected rows. Or -1 in case of Insert without Select. </returns>
        public override int Execute()
        {
            return base.Execute();
        }

        /// <summary>
        /// Executes command and returns number of affected rows.
        /// </summary>
        /// <returns>Number of affected rows. Or -1 in case of Insert without Update. </returns>
        public async override Task<int> ExecuteAsync() => await base.ExecuteAsync();

        protected static void AddValueToSQL(object Value, SQLBuilder sql)
        {
            SQLText clause = null;

            if (Value is Expression<Func<Record, DataValue>>)
            {
                // convert the expression to sql
                QueryNode n = ExpressionConversion.ExpressionToSQLNode((Expression<Func<Record, DataValue>>)Value, null);
                clause = n.ToSQLText(false);
            }
            else
            {
                clause = Value as SQLText;

                if (clause == null)
                {
                    clause = new SQLText();

                    if (Value is bool)
                    {
                        // convert bool to int
                        Value = (bool)Value == true ? 1 : 0;
                    }
                    else if (Value is MetaDataDefinition.Revisions.R1.Currency)
                    {
                        Value = ((MetaDataDefinition.Revisions.R1.Currency)Value).Value;
                    }

                    clause.AddParameter(Value);
                }
            }

            sql.AddText(clause);
        }

        /// <summary>
        /// Sets the value to a column to insert
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="value">The value to set.</param>
        public void SetValue(string columnName, object value)
        {
            this.VerifyChangeSQL();

            this.m_values[columnName] = value;
        }

        /// <summary>
        /// Sets an insert value (with expression as value) to the collection of insert values
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <param name="expression">Expression to insert.</param>
        public void SetValue(string columnName, Expression<Func<Record, DataValue>> expression)
        {
            if (DmlController.IsConnectionInMemoryTracker(Connection, InMemoryValidator))
            {
                this.m_values[columnName] = ExpressionConversion.ValidatorExpression.GetExpressionKeyValue(columnName, expression?.Body);
                return;
            }

            this.VerifyChangeSQL();

            this.m_values[columnName] = expression;
        }


        /// <summary>
        /// Sets an insert value object
        /// </summary>
        /// <param name="o"></param>
        public void SetValues(object o)
        {
            VerifyChangeSQL();
            DBFieldAttributeImpl.SetInsertUpdateTableValues(this.m_values, o);
        }

        public void SetValues(Dictionary<string, object> o)
        {
            VerifyChangeSQL();
            foreach (var v in o)
                SetValue(v.Key, v.Value);
        }
    }
}

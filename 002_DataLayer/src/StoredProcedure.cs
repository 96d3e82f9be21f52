/*
 * Builds an exec call for a named stored procedure with parameters passed by name, and runs it
 * through CommandNonQuery. On an in-memory tracker connection BuildSQL produces nothing.
 */
using System.Threading.Tasks;
using System;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer
{
	public class StoredProcedure : CommandNonQuery
    {
        private readonly string name;
        private readonly string schema;
        private readonly string database;

        public StoredProcedure(string name)
            : this(name, null, null)
        {
        }

        public StoredProcedure(string name, string schema, string database = null)
        {
            this.name = name;
            this.schema = schema;
            this.database = database;
        }

        public void AddParameter(string paramName, object paramValue)
        {
            AddParameter(new SQLParameter { Name = paramName, Value = paramValue });
        }

        public override void BuildSQL(SQLBuilder sql)
        {
            if (!DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                sql.AddString("exec ");

                // Name parts are joined without brackets; e.g. name P, schema dbo and database D
                // give D.dbo.P, and a database with no schema gives D.P.
                string output = name;
                if (schema != null)
                    output = schema + "." + output;
                if (database != null)
                    output = database + "." + output;
                sql.AddString(output);

                int count = 0;
                foreach (SQLParameter param in Parameters)
                {
                    if (count > 0)
                        sql.AddString(",");

                    // Each parameter is written as @Name= followed by its value, comma-separated
                    // in the order Parameters yields them.
                    sql.AddString("@" + param.Name + "=");
                    AddValue(param.Value, sql);
                    count += 1;
                }
            }
        }

        public override int Execute()
        {
            return base.Execute();
        }

        public override async Task<int> ExecuteAsync()
        {
            return await base.ExecuteAsync();
        }

        private void AddValue(object value, SQLBuilder sql)
        {
            SQLText text = null;
            // Expressions are translated to SQL, SQLText is used as is, and any other value
            // becomes a bound parameter.
            if (value is Expression<Func<Record, DataValue>>)
                text = ExpressionConversion.ExpressionToSQLNode((Expression<Func<Record, DataValue>>)value, null).ToSQLText(false);
            else if (value is SQLText)
                text = (SQLText)value;
            else
            {
                text = new SQLText();
                // Before binding, bool becomes 1 or 0 and Currency its Value; e.g. true is bound
                // as 1.
                if (value is bool)
                    value = ((bool)value == true) ? 1 : 0;
                else if (value is Currency)
                    value = ((Currency)value).Value;
                text.AddParameter(value);
            }
            sql.AddText(text);
        }
    }
}

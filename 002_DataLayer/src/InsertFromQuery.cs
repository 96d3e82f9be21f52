/*
 * Copies the result of a query into a table: BuildSQL emits insert into the table, an optional
 * column list, and then the query built by the QuerySyntax base.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataLayer
{
    public class InsertFromQuery : QuerySyntax
    {
        private Table m_table;
        private List<string> m_fields;

        public InsertFromQuery(string table, List<string> fields)
        {
            this.m_table = new Table(table);
            this.m_fields = fields;
        }

        public InsertFromQuery(Table table, List<string> fields)
        {
            this.m_table = table;
            this.m_fields = fields;
        }

        public void Execute()
        {
            // Runs the built statement; no row count is returned.
            ExecuteCommand();
        }

        public async Task ExecuteAsync()
        {
            await ExecuteCommandAsync();
        }

        public override void BuildSQL(SQLBuilder b)
        {
            b.AddString("insert into");
            b.AddText(m_table.GetSQL());
            // A null or empty field list omits the column list, so the query's columns must then
            // match the table's columns in order.
            if (m_fields != null && m_fields.Count > 0)
            {
                b.AddString("(");
                for (int i = 0, cnt = m_fields.Count; i < cnt; i++)
                {
                    if (i > 0) b.AddString(",");
                    b.AddString(m_fields[i]);
                }
                b.AddString(")");
            }
            // The base builder appends the query this object defines through QuerySyntax.
            base.BuildSQL(b);
        }
    }

}

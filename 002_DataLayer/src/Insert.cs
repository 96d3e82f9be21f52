/*
 * Builds a single-row SQL INSERT from the column/value pairs held by InsertUpdate, or, on an
 * in-memory tracker connection, adds the row to the IDdl table instead. On the tracker path
 * BuildSQL emits no SQL but rewrites expression values into plain key values, and Execute rejects
 * the row when a matching row is already held. The synchronous and asynchronous Execute follow the
 * same rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SaaS.StandardizedMetadata;

namespace DataLayer
{
    public class Insert : InsertUpdate
    {
        public Insert() { }
        public Insert(string table)
        {
            SetTable(table);
        }
        public Insert(string table, string schema, string database)
        {
            SetTable(table, schema, database);
        }
        public override void BuildSQL(SQLBuilder sql)
        {
            if (DmlController.IsConnectionInMemoryTracker(Connection, InMemoryValidator))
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
                sql.AddString("insert into");
                sql.AddText(m_table.GetSQL(QuerySyntax.LockType.Default));
                sql.AddString("(");

                // Columns and values come from two passes over the same Values collection, so they
                // line up; e.g. Values {Id: 1, Name: "A"} gives the column list Id, Name followed
                // by 1 and "A" in that order, each written by AddValueToSQL.
                int count = 0;
                foreach (KeyValuePair<string, object> pair in Values)
                {
                    if (count > 0)
                        sql.AddString(",");

                    sql.AddString(pair.Key);
                    count += 1;
                }
                sql.AddString(") values (");

                count = 0;
                foreach (KeyValuePair<string, object> pair in Values)
                {
                    if (count > 0)
                        sql.AddString(",");
                    AddValueToSQL(pair.Value, sql);
                    count += 1;
                }
                sql.AddString(")");
            }
        }

        public override int Execute()   
        {
            // SkipDmlException tables return 0 without touching the held rows.
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                // Exception flag with DML_EXCEPTION
                if (DmlController.SkipDmlException(m_table.TableName))
                    return 0;

                // Duplicate exception handling
                IDdl ddl = DdlController.GetDdl(Connection);
                // IsNewRowExist checks the new values against rows already held for the table.
                DmlController.RowExistEnum existEnum = DmlController.IsNewRowExist(ddl, m_table.TableName, Values, this.Connection);
                // A row that exists only as deleted may be inserted again; AddTableRow is called
                // with 1 and its result is returned.
                if (existEnum == DmlController.RowExistEnum.NotExist || existEnum == DmlController.RowExistEnum.Deleted)
                {

                    return ddl.AddTableRow(m_table.TableName, Values, 1);
                }
                else
                {
                    // Any other result is a duplicate, and the exception carries
                    // TransactionalCode.Error_0_054 for callers that read transactional codes.
                    var dupEx = new DuplicateKeyException("Error: data duplicate key exception.");
                    TransactionalResult.SetTransactionalCode(dupEx, TransactionalCode.Error_0_054);
                    throw dupEx;
                }
            }
            else
            {
                return base.Execute();
            }
        }

        /// <summary>
        /// Same flow as Execute; the in-memory path completes without awaiting.
        /// </summary>
        public override async Task<int> ExecuteAsync()
        {
            if (DmlController.IsConnectionInMemoryTracker(this.Connection, InMemoryValidator))
            {
                // Exception flag with DML_EXCEPTION
                if (DmlController.SkipDmlException(m_table.TableName))
                    return 0;

                // Duplicate exception handling
                IDdl ddl = DdlController.GetDdl(Connection);
                DmlController.RowExistEnum existEnum = DmlController.IsNewRowExist(ddl, m_table.TableName, Values, this.Connection);
                if (existEnum == DmlController.RowExistEnum.NotExist || existEnum == DmlController.RowExistEnum.Deleted)
                {
                    return ddl.AddTableRow(m_table.TableName, Values, 1);
                }
                else
                {
                    var dupEx = new DuplicateKeyException("Error: data duplicate key exception.");
                    TransactionalResult.SetTransactionalCode(dupEx, TransactionalCode.Error_0_054);
                    throw dupEx;
                }
            }
            else
            {
                return await base.ExecuteAsync();
            }
        }
    }

}

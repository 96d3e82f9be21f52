/*
 * Query field whose value is an expression over a Record that yields a DataValue; FieldAlias alone
 * serves as its query name.
 */
using System;
using System.Linq.Expressions;

namespace DataLayer
{
    public class ExpressionField : QueryField
    {
        public string FieldAlias;
        public string FieldName;
        public string TableKey;
        public Expression<Func<Record, DataValue>> Expression;

        public override string GetQueryName()
        {
            return FieldAlias;
        }

        public ExpressionField()
        {
        }
    }
}

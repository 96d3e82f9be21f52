/*
 * Stores a field name, a string value and an equal/not-equal flag, and turns them into a Record
 * predicate expression on tf[field].
 */
using System;
using System.Linq.Expressions;

namespace DataLayer
{
    public class QueryFieldComparison
    {
        public QueryFieldComparison(string fieldName, string value, bool equal)
        {
            FieldName = fieldName;
            Value = value;
            Equal = equal;
        }

        public string FieldName { get; private set; }

        public string Value { get; private set; }

        public bool Equal { get; private set; }

        public Expression<Func<Record, bool>> ToExpression()
        {
            // Copying into locals makes the lambda capture the two strings themselves instead of
            // property reads on this object.
            string fieldName = FieldName;
            string value = Value;
            if (Equal)
            {
                return r => r.tf[fieldName] == value;
            }
            return r => r.tf[fieldName] != value;
        }
    }
}

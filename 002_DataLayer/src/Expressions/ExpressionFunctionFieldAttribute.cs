/*
 * Attribute for fields and properties that records a result type, which is string when the
 * parameterless constructor is used.
 */
using System;

namespace DataLayer.Expressions
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExpressionFunctionFieldAttribute : Attribute
    {
        public ExpressionFunctionFieldAttribute()
            : this(typeof(string))
        {
        }

        public ExpressionFunctionFieldAttribute(Type resultType)
        {
            ResultType = resultType;
        }

        public Type ResultType { get; }

    }
}

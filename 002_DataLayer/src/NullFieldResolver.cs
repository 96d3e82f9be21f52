/*
 * Null-object IFieldResolver: one lazily created instance answers every lookup with null,
 * including TableKey, Id and field metadata, and turns any field reference into a constant null
 * SQL expression.
 */
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class NullFieldResolver : IFieldResolver
    {
        /// <summary>
        /// The private constructor makes Instance the only way to get one.
        /// </summary>
        private NullFieldResolver() { }

        /// <summary>
        /// Lazy uses thread-safe initialization by default, so concurrent first reads of Instance
        /// share one object.
        /// </summary>
        static readonly Lazy<IFieldResolver> _instance = new Lazy<IFieldResolver>(() => new NullFieldResolver());
        public static IFieldResolver Instance => _instance.Value;

        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            // Every field reference maps to the same constant null, whatever lambdaParam is.
            return Expression.Constant(null);
        }

        public object GetValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return null;
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return null;
        }


        public string TableKey { get { return null; } }


        public string Id { get { return null; } }


        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }
    }
}

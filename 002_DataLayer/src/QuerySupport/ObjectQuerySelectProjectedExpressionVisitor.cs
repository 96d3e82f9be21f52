/*
 * Rewrites selects inside a projection, where a query source stands for the element parameter on
 * top of ObjectResourceElementParameters rather than for a new resource. An indexer call on a
 * source reads that element as a string-keyed dictionary. Unlike the base visitor, it appends
 * nothing to ObjectTableFieldNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq.Clauses.Expressions;

namespace DataLayer.QuerySupport
{
    public class ObjectQuerySelectProjectedExpressionVisitor : ObjectQuerySelectExpressionVisitor
    {
        public ObjectQuerySelectProjectedExpressionVisitor(IObjectQueryModelVisitor objectQueryModelVisitor)
            : base(objectQueryModelVisitor)
        { }

        protected override Expression VisitMethodCall(MethodCallExpression methodCall)
        {
            Expression obj = Visit(methodCall.Object);
            IEnumerable<Expression> arguments = methodCall.Arguments.Select(Visit);
            Expression innerExpression = ObjectQueryModelVisitor.StripConvert(methodCall.Object);

            if (methodCall.Method.Name == "get_Item" && innerExpression is QuerySourceReferenceExpression)
            {
                // The visited object is cast to IDictionary<string, object> so the visited key
                // argument can index it directly.
                return Expression.Call(Expression.Convert(obj, typeof(IDictionary<string, object>)), "get_Item", Type.EmptyTypes, arguments.ToArray());
            }
            
            return Expression.Call(obj, methodCall.Method, arguments);
        }
        
        protected override Expression VisitQuerySourceReference(QuerySourceReferenceExpression querySourceReference)
        {
            // Peek leaves the parameter in place, so later references in the same projection
            // resolve to the same element.
            return ObjectQueryModelVisitor.ObjectResourceElementParameters.Peek();
        }
    }
}

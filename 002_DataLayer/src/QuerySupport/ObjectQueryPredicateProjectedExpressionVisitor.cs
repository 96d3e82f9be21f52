/*
 * Variant of the predicate visitor for projected elements: every query source reference is
 * replaced by the parameter on top of ObjectResourceElementParameters, and indexer calls on a
 * reference become lookups on that parameter cast to IDictionary<string, object>. Binary and unary
 * handling is inherited unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;

namespace DataLayer.QuerySupport
{
    public class ObjectQueryPredicateProjectedExpressionVisitor : ObjectQueryPredicateExpressionVisitor
    {
        public ObjectQueryPredicateProjectedExpressionVisitor (IObjectQueryModelVisitor objectQueryModelVisitor)
            : base (objectQueryModelVisitor)
        {
        }

        protected override Expression VisitMethodCall (MethodCallExpression methodCall)
        {
            var obj = Visit (methodCall.Object);
            var arguments = methodCall.Arguments.Select (Visit);

            // The original object is tested here because VisitQuerySourceReference has already
            // replaced it in obj.
            if (methodCall.Method.Name == "get_Item" && methodCall.Object is QuerySourceReferenceExpression)
            {
                // ToArray forces the deferred visit of the arguments, which are passed unchanged
                // as the dictionary key.
                return
                    Expression.Call (
                        Expression.Convert (obj, typeof (IDictionary<string, object>)),
                        "get_Item",
                        Type.EmptyTypes,
                        arguments.ToArray ()
                        );
            }

            return Expression.Call (obj, methodCall.Method, arguments);
        }

        protected override Expression VisitQuerySourceReference (QuerySourceReferenceExpression querySourceReference)
        {
            // Uses whichever parameter is on top of the stack at visit time, so a caller must push
            // one before visiting.
            return ObjectQueryModelVisitor.ObjectResourceElementParameters.Peek ();
        }
    }
}

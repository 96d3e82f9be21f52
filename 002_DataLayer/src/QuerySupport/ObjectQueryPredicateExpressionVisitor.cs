/*
 * Rewrites predicate expression trees from a re-linq query model so they run against the model
 * visitor's element parameter. Binary nodes are rebuilt so that a DataValue operand is converted
 * to the other operand's type. Indexer calls on a query source reference become indexer calls on
 * the element parameter's "tf" field, keyed by a "tableKey.fieldName" string. Convert nodes that
 * wrap such references or indexer calls are dropped. All lookups of tables, keys and parameters go
 * through the shared ObjectQueryModelVisitor.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;

namespace DataLayer.QuerySupport
{
    public class ObjectQueryPredicateExpressionVisitor : ObjectQueryExpressionVisitorBase
    {
        public ObjectQueryPredicateExpressionVisitor (IObjectQueryModelVisitor objectQueryModelVisitor)
            : base (objectQueryModelVisitor)
        {
        }

        protected override Expression VisitBinary (BinaryExpression binary)
        {
            var left = Visit (binary.Left);
            var right = Visit (binary.Right);

            // A conversion is added only when exactly one side is DataValue; for example, an int
            // on the left and a DataValue on the right becomes a Convert of the right side to int.
            if (left.Type != typeof (DataValue) && right.Type == typeof (DataValue))
                right = Expression.Convert (right, left.Type);
            else if (left.Type == typeof (DataValue) && right.Type != typeof (DataValue))
                left = Expression.Convert (left, right.Type);

            // The rebuilt node keeps the original operator, lifting, method and conversion, so
            // only the operands change.
            return Expression.MakeBinary (binary.NodeType, left, right, binary.IsLiftedToNull, binary.Method, binary.Conversion);
        }

        protected override Expression VisitMethodCall (MethodCallExpression methodCall)
        {
            var obj = Visit (methodCall.Object);
            var arguments = methodCall.Arguments.Select (Visit);

            // The check is made on the visited object, so it only matches when visiting left a
            // query source reference in place.
            if (methodCall.Method.Name == "get_Item" && obj is QuerySourceReferenceExpression)
            {
                var qsRef = (QuerySourceReferenceExpression)obj;
                var ort = ObjectQueryModelVisitor.GetObjectResourceType (qsRef);
                var objType = ObjectQueryModelVisitor.GetObjectType (ort);
                var tableRef = ObjectQueryModelVisitor.GetTableRef (objType);
                var fieldName = ObjectQueryModelVisitor.GetFieldName (methodCall);
                ObjectTable ot;
                // The table key comes from ObjectTables when the table is registered there,
                // otherwise from the top of the ObjectTableKeys entry for that table.
                var tableKey = (ObjectQueryModelVisitor.ObjectTables.TryGetValue (tableRef, out ot))
                    ? (ot.TableKey) : (ObjectQueryModelVisitor.ObjectTableKeys[tableRef].Peek ());

                // The name "get_Item" with no type arguments resolves the indexer of the "tf"
                // field's type, called with the string tableKey + "." + fieldName.
                return
                    Expression.Call (
                        Expression.Field (
                            ObjectQueryModelVisitor.ElementParameter,
                            "tf"
                            ),
                        "get_Item",
                        Type.EmptyTypes,
                        Expression.Constant (tableKey + "." + fieldName)
                        );
            }

            return Expression.Call (obj, methodCall.Method, arguments);
        }

        protected override Expression VisitUnary (UnaryExpression unary)
        {
            var operand = Visit (unary.Operand);

            // Only Convert nodes can be removed; every other unary node falls through to be
            // rebuilt.
            if (unary.NodeType == ExpressionType.Convert)
            {
                var operandStripped = ObjectQueryModelVisitor.StripConvert (unary.Operand);
                // The cast is discarded and the visited operand returned, so its type is whatever
                // the rewrite produced.
                if (operandStripped is QuerySourceReferenceExpression)
                    return operand;
                if (operandStripped is MethodCallExpression)
                {
                    var methodCall = (MethodCallExpression)operandStripped;
                    if (methodCall.Method.Name == "get_Item" && methodCall.Object is QuerySourceReferenceExpression && typeof (IObjectResource).IsAssignableFrom (methodCall.Object.Type))
                        return operand;
                }
            }

            // Rebuilds the node with the visited operand and the original result type.
            return Expression.MakeUnary (unary.NodeType, operand, unary.Type);
        }
    }
}

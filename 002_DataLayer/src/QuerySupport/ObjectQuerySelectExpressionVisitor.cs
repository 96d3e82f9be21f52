/*
 * Rewrites the select part of a query over object tables so that it reads from a Record element
 * parameter through its tf field. A reference to a query source becomes a new object resource
 * built from that source's prefixed fields. An indexer call on a source becomes a read of a single
 * field. Both paths append a (table reference, field name) pair to the shared
 * ObjectTableFieldNames list, where a null field name means the whole source was selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq.Clauses.Expressions;
using SaaS.Shared.Extensions;

namespace DataLayer.QuerySupport
{
    public class ObjectQuerySelectExpressionVisitor : ObjectQueryExpressionVisitorBase
    {
        public ObjectQuerySelectExpressionVisitor(IObjectQueryModelVisitor objectQueryModelVisitor)
            : base(objectQueryModelVisitor) { }

        /// <summary>
        /// The object is visited first, so a source reference under it has already appended its
        /// (table, null) pair before the indexer check below. The argument visits are deferred and
        /// run only if the call is rebuilt at the end.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression methodCall)
        {
            Expression value = Visit(methodCall.Object);
            IEnumerable<Expression> arguments = methodCall.Arguments.Select(Visit);
            Expression innerExpression = ObjectQueryModelVisitor.StripConvert(methodCall.Object);

            if (methodCall.Method.Name == "get_Item" && innerExpression is QuerySourceReferenceExpression)
            {
                QuerySourceReferenceExpression querySourceReference = (QuerySourceReferenceExpression)innerExpression;
                Type resourceType = ObjectQueryModelVisitor.GetObjectResourceType(querySourceReference);
                Type objectType = ObjectQueryModelVisitor.GetObjectType(resourceType);
                string tableReference = ObjectQueryModelVisitor.GetTableRef(objectType);
                ObjectTable objectTable = ObjectQueryModelVisitor.ObjectTables[tableReference];
                string fieldName = ObjectQueryModelVisitor.GetFieldName(methodCall);

                // This drops the whole-source pair that visiting the object just added, so
                // x["Name"] records only (table, "Name") instead of both entries.
                if (ObjectQueryModelVisitor.ObjectTableFieldNames.Last.Value.Key == tableReference)
                {
                    if (ObjectQueryModelVisitor.ObjectTableFieldNames.Last.Value.Value.IsNullOrEmpty())
                    {
                        ObjectQueryModelVisitor.ObjectTableFieldNames.RemoveLast();
                    }
                }

                ObjectQueryModelVisitor.ObjectTableFieldNames.AddLast(new KeyValuePair<string, string>(tableReference, fieldName));

                // Builds ElementParameter.tf["<TableKey>.<field>"].GetValue(). For a TableKey of
                // t1 and the field Name, the key is "t1.Name".
                return Expression.Call(
                    Expression.Call(Expression.Field(ObjectQueryModelVisitor.ElementParameter, "tf"), "get_Item", Type.EmptyTypes, Expression.Constant(objectTable.TableKey + "." + fieldName)), 
                    "GetValue", Type.EmptyTypes);
            }

            return Expression.Call(value, methodCall.Method, arguments);
        }

        protected override Expression VisitQuerySourceReference(QuerySourceReferenceExpression querySourceReference)
        {
            Type resourceType = ObjectQueryModelVisitor.GetObjectResourceType(querySourceReference);
            Type objectType = ObjectQueryModelVisitor.GetObjectType(resourceType);
            string tableReference = ObjectQueryModelVisitor.GetTableRef(objectType);
            ObjectTable objectTable = ObjectQueryModelVisitor.ObjectTables[tableReference];
            // A null field name marks that the whole source is selected. The indexer path removes
            // this entry when it replaces it with a single field.
            ObjectQueryModelVisitor.ObjectTableFieldNames.AddLast(new KeyValuePair<string, string>(tableReference, null));
            string removePrefix = objectTable.TableKey + ".";

            // Builds a lambda from the Record element to a dictionary of this table's fields with
            // the prefix removed, passes it to CreateObjectResourceNewExpression and casts the
            // result to BaseObjectResourceType. With TableKey t1 and field names t1.Id, t1.Name
            // and t2.Id, the dictionary holds Id and Name, each read through tf.
            return Expression.Convert(ObjectQueryModelVisitor.CreateObjectResourceNewExpression(resourceType, Expression.Lambda<Func<Record, IDictionary<string, object>>>(
                Expression.Call(typeof(Enumerable), "ToDictionary", new [] { typeof(string), typeof(string), typeof(object) }, 
                    Expression.Call(typeof(Enumerable), "Where", new[] { typeof(string) }, 
                        Expression.Property(Expression.Field(ObjectQueryModelVisitor.ElementParameter, "tf"), "FieldNames"), 
                        Expression.Lambda<Func<string, bool>>(
                            Expression.Call(ObjectQueryModelVisitor.FieldNameParameter, "StartsWith", Type.EmptyTypes, Expression.Constant(removePrefix)), 
                            new [] { ObjectQueryModelVisitor.FieldNameParameter })), 
                        Expression.Lambda<Func<string, string>>(
                            Expression.Call(ObjectQueryModelVisitor.FieldNameParameter, "Replace", Type.EmptyTypes, Expression.Constant(removePrefix), Expression.Constant(string.Empty)), 
                            new [] { ObjectQueryModelVisitor.FieldNameParameter }),
                        Expression.Lambda<Func<string, object>>(
                            Expression.Call(Expression.Call(Expression.Field(ObjectQueryModelVisitor.ElementParameter, "tf"), "get_Item", Type.EmptyTypes, ObjectQueryModelVisitor.FieldNameParameter), "GetValue", Type.EmptyTypes), 
                            new [] { ObjectQueryModelVisitor.FieldNameParameter })), 
                    new[] { ObjectQueryModelVisitor.ElementParameter })), 
                ObjectQueryModelVisitor.BaseObjectResourceType);
        }

        protected override Expression VisitUnary(UnaryExpression unary)
        {
            Expression operand = Visit(unary.Operand);

            // A cast placed directly on a source reference is dropped, because the rewritten
            // reference already yields a converted object resource. Other unary nodes keep their
            // node type and result type.
            if (unary.NodeType == ExpressionType.Convert && unary.Operand is QuerySourceReferenceExpression)
            {
                return operand;
            }

            return Expression.MakeUnary(unary.NodeType, operand, unary.Type);
        }
    }
}

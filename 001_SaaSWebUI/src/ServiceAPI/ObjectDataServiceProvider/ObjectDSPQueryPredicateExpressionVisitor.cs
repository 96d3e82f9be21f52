/*
 * Rewrites the DataServiceProviderMethods calls that WCF Data Services places in query expressions
 * into plain expressions over object resources, so the base predicate visitor can translate them.
 * GetValue becomes a dictionary indexer lookup by property name. GetSequenceValue becomes
 * IObjectDSPResource.GetValue cast to the expected type. Convert is dropped. TypeIs becomes a
 * comparison of the resource's ResourceType. VisitUnary then removes Convert nodes that only wrap
 * a GetValue read on the query source.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Providers;
using System.Linq.Expressions;
using System.Reflection;
using DataLayer.QuerySupport;

namespace SaaS.WebUI.ServiceAPI.ObjectDataServiceProvider
{
    public class ObjectDSPQueryPredicateExpressionVisitor : ObjectQueryPredicateExpressionVisitor
    {
        #region Private Static Read-Only Reflection Information

// ReSharper disable InconsistentNaming
        #region Methods

        private static readonly MethodInfo GetValueMethodInfo = typeof(DataServiceProviderMethods)
            .GetMethod("GetValue", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(object), typeof(ResourceProperty) }, null);
        /// <summary>
        /// GetSequenceValue is generic, so this holds the open definition; VisitMethodCall compares
        /// it against GetGenericMethodDefinition rather than against the closed method.
        /// </summary>
        private static readonly MethodInfo GetSequenceValueMethodInfo = typeof(DataServiceProviderMethods)
            .GetMethod("GetSequenceValue", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(object), typeof(ResourceProperty) }, null);
        private static readonly MethodInfo ConvertMethodInfo = typeof(DataServiceProviderMethods)
            .GetMethod("Convert", BindingFlags.Public | BindingFlags.Static);
        private static readonly MethodInfo TypeIsMethodInfo = typeof(DataServiceProviderMethods)
            .GetMethod("TypeIs", BindingFlags.Public | BindingFlags.Static);

        #endregion
// ReSharper restore InconsistentNaming
        #endregion  // Private Static Read-Only Reflection Information
// ReSharper disable InconsistentNaming
        #region Public Constructors

        public ObjectDSPQueryPredicateExpressionVisitor(ObjectDSPDataService dataServiceInstance, IObjectQueryModelVisitor objectQueryModelVisitor) : base(objectQueryModelVisitor)
        {
            this.DataServiceInstance = dataServiceInstance;
        }

        #endregion  // Public Constructors

        #region Protected Properties

        protected ObjectDSPDataService DataServiceInstance { get; private set; }

        #endregion  // Protected Properties

        #region Protected and Private Methods

        protected override Expression VisitMethodCall(MethodCallExpression methodCall)
        {
            // DataServiceProviderMethods.GetValue(object target, ResourceProperty resourceProperty) -> target[resourceProperty.Name]
            if (methodCall.Method == GetValueMethodInfo)
            {
                // Arguments[0] is the target, used here as IDictionary<string, object>. The
                // indexer getter is called with the ResourceProperty's Name, so GetValue(r, prop)
                // for a property named Title becomes r["Title"].
                var objectAsDictionary = Expression.Call(
                    this.Visit(methodCall.Arguments[0]),
                    typeof(IDictionary<string, object>).GetProperty("Item").GetGetMethod(),
                    Expression.Property(this.Visit(methodCall.Arguments[1]), "Name"));

                // The rebuilt indexer call goes to the base implementation directly rather than
                // through this override's GetValue checks.
                return base.VisitMethodCall(objectAsDictionary);
            }

            // DataServiceProviderMethods.GetSequenceValue<Any>(object target, ResourceProperty resourceProperty) -> GetValue<T>(target, resourceProperty)
            if (methodCall.Method.IsGenericMethod && methodCall.Method.GetGenericMethodDefinition() == GetSequenceValueMethodInfo)
            {
                // The result is visited again so the new Convert node reaches VisitUnary; casting
                // to the generic call's return type keeps the type the data service expects.
                return this.Visit(
                    Expression.Convert(
                        Expression.Call(
                            this.Visit(methodCall.Arguments[0]),
                            typeof(IObjectDSPResource).GetMethod("GetValue"),                                
                            Expression.Property(this.Visit(methodCall.Arguments[1]), "Name")),
                        methodCall.Method.ReturnType));
            }

            // DataServiceProviderMethods.Convert<T>(object value) -> value
            if (methodCall.Method == ConvertMethodInfo)
            {
                // Only the wrapped value is kept and visited; the conversion itself is discarded.
                return this.Visit(methodCall.Arguments[0]);
            }

            // DataServiceProviderMethods.TypeIs(object value, ResourceType expectedResourceType) -> value.ResourceType == expectedResourceType
            if (methodCall.Method == TypeIsMethodInfo)
            {
                // Both sides are visited first, and the new equality node is visited again so the
                // base visitor translates the comparison.
                return this.Visit(Expression.Equal(
                    Expression.Property(this.Visit(methodCall.Arguments[0]), typeof(IObjectDSPResource).GetProperty("ResourceType")),
                    this.Visit(methodCall.Arguments[1])));
            }

            return base.VisitMethodCall(methodCall);
        }

        protected override Expression VisitUnary(UnaryExpression unary)
        {
            // The operand is visited first, so any GetValue inside it is already rewritten by
            // VisitMethodCall before the Convert node is inspected.
            Expression newOperand = this.Visit(unary.Operand);
            if (unary.NodeType == ExpressionType.Convert)
            {
                // The test below looks at the original, unvisited operand, so it can still see the
                // DataServiceProviderMethods.GetValue call.
                Expression expression = this.ObjectQueryModelVisitor.StripConvert(unary.Operand);
                if (expression is MethodCallExpression)
                {
                    MethodCallExpression methodCall = (MethodCallExpression)expression;
                    if (methodCall.Method.Name == "GetValue" && 
                        methodCall.Method.DeclaringType == typeof(DataServiceProviderMethods) && 
                        this.ObjectQueryModelVisitor.StripConvert(methodCall.Arguments[0]) is Remotion.Linq.Clauses.Expressions.QuerySourceReferenceExpression)
                    {
                        // A cast around GetValue on a query source reference is dropped, and the
                        // rewritten dictionary lookup is returned without the conversion.
                        return newOperand;
                    }
                }
            }

            // Every other unary node is rebuilt around the visited operand with its original node
            // type and result type.
            return Expression.MakeUnary(unary.NodeType, newOperand, unary.Type);
        }

        #endregion  // Protected and Private Methods
// ReSharper restore InconsistentNaming
    }
}

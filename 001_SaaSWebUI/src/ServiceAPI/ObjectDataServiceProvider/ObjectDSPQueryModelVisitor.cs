/*
 * Adapts the base query model visitor so results are materialized as object resources for the data
 * service. It names IObjectDSPResource as the base resource type, supplies the predicate visitor
 * that understands DataServiceProviderMethods calls, and builds the new-expressions that wrap each
 * Record. The constructor looked up in GetObjectResourceConstructor and the arguments built in
 * CreateObjectResourceNewExpression must agree on the (ResourceType, Record, converter) signature.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Providers;
using System.Linq.Expressions;
using System.Reflection;
using DataLayer;
using DataLayer.QuerySupport;

namespace SaaS.WebUI.ServiceAPI.ObjectDataServiceProvider
{
    public class ObjectDSPQueryModelVisitor : ObjectQueryModelVisitor
    {
// ReSharper disable InconsistentNaming
        #region Public Constructors

        public ObjectDSPQueryModelVisitor(ObjectQuery objectQuery, ObjectDSPDataService dataServiceInstance) : base(objectQuery)
        {
            this.DataServiceInstance = dataServiceInstance;
        }

        #endregion  // Public Constructors

        #region Protected Properties

        protected ObjectDSPDataService DataServiceInstance { get; private set; }

        #endregion  // Protected Properties
// ReSharper restore InconsistentNaming
        #region Public Properties

        public override Type BaseObjectResourceType
        {
            get { return typeof(IObjectDSPResource); }
        }

        #endregion  // Public Properties
// ReSharper disable InconsistentNaming
        #region Protected and Private Methods

        protected override IObjectQueryExpressionVisitor GetPredicateExpressionVisitor()
        {
            return new ObjectDSPQueryPredicateExpressionVisitor(this.DataServiceInstance, this);
        }

        #endregion  // Protected and Private Methods

        #region Public Methods

        public override ConstructorInfo GetObjectResourceConstructor(Type objectResourceType)
        {
            // Returns null when the type has no public constructor taking exactly ResourceType,
            // Record and the record-to-dictionary converter, in that order.
            return objectResourceType.GetConstructor(new[] { typeof(ResourceType), typeof(Record), typeof(Func<Record, IDictionary<string, object>>) });
        }

        public override Expression CreateObjectResourceNewExpression(Type objectResourceType, Expression<Func<Record, IDictionary<string, object>>> convertRecord)
        {
            ResourceType resourceType;
            // The bool result is not checked; the constant below carries whatever resourceType
            // holds after the call.
            this.DataServiceInstance.MetadataProvider.TryResolveResourceType(this.GetObjectType(objectResourceType).FullName, out resourceType);

            // ElementParameter supplies the current Record as the second constructor argument, and
            // convertRecord becomes the third.
            return Expression.New(
                this.GetObjectResourceConstructor(objectResourceType),
                Expression.Constant(resourceType),
                this.ElementParameter,
                convertRecord);
        }

        #endregion  // Public Methods
// ReSharper restore InconsistentNaming
    }
}

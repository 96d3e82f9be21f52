/*
 * Executor for queries built by ObjectDSPQueryContext. It hands the session context to the base
 * ObjectQueryExecutor and keeps the data service instance only to pass it on, so each query model
 * visitor it creates can resolve resource types and rewrite predicates against that service.
 */
using System.Data.Services.Providers;
using DataLayer;
using DataLayer.QuerySupport;
using Remotion.Linq;

namespace SaaS.WebUI.ServiceAPI.ObjectDataServiceProvider
{
    public class ObjectDSPQueryExecutor : ObjectQueryExecutor
    {
// ReSharper disable InconsistentNaming
        #region Public Constructors

        public ObjectDSPQueryExecutor(ISessionContext sessionContext, ObjectDSPDataService dataServiceInstance) : base(sessionContext)
        {
            DataServiceInstance = dataServiceInstance;
        }

        #endregion  // Public Constructors

        #region Protected Properties

        protected ObjectDSPDataService DataServiceInstance { get; private set; }

        #endregion  // Protected Properties
// ReSharper restore InconsistentNaming
        #region Protected and Private Methods

        protected override IObjectQueryModelVisitor CreateQueryModelVisitor(ObjectQuery objectQuery)
        {
            // A fresh visitor is created for each ObjectQuery, sharing the same data service
            // instance.
            return new ObjectDSPQueryModelVisitor(objectQuery, this.DataServiceInstance);
        }

        #endregion   // Protected and Private Methods
    }
}

/*
 * Binds the shared object query machinery to WCF Data Services resource types. CreateQuery passes
 * a ResourceType to the base class together with the ObjectDSPResource<> and ObjectQueryable<>
 * generic definitions, and the base calls back into the overrides below for type names and for the
 * executor. The stored data service instance is handed to every executor created, so later query
 * stages can reach its metadata provider.
 */
using System.Data.Services.Providers;
using System.Linq;
using DataLayer;
using DataLayer.QuerySupport;
using Remotion.Linq;

namespace SaaS.WebUI.ServiceAPI.ObjectDataServiceProvider
{
    public class ObjectDSPQueryContext : ObjectQueryContextBase
    {
// ReSharper disable InconsistentNaming
        #region Public Constructors

        public ObjectDSPQueryContext(ISessionContext sessionContext, ObjectDSPDataService dataServiceInstance) : base(sessionContext)
        {
            this.DataServiceInstance = dataServiceInstance;
        }

        #endregion  // Public Constructors

        #region Protected Properties

        protected ObjectDSPDataService DataServiceInstance { get; private set; }

        #endregion  // Protected Properties
// ReSharper restore InconsistentNaming
        #region Public Methods

        public virtual IOrderedQueryable CreateQuery(ResourceType resourceType)
        {
            return CreateQuery<ResourceType>(resourceType, typeof(ObjectDSPResource<>), typeof(ObjectQueryable<>));
        }

        #endregion  // Public Methods

        #region Protected and Private Methods

        protected override IQueryExecutor CreateQueryExecutor()
        {
            return new ObjectDSPQueryExecutor(this.SessionContext, this.DataServiceInstance);
        }

        protected override string GetObjectResourceTypeFullName<T>(T objectResourceSpecifier)
        {
            // The specifier must be a ResourceType: with any other type the as-cast yields null
            // and the property access throws NullReferenceException.
            return (objectResourceSpecifier as ResourceType).FullName;
        }

        protected override string GetObjectResourceTypeName<T>(T objectResourceSpecifier)
        {
            return (objectResourceSpecifier as ResourceType).Name;
        }

        #endregion // Protected and Private Methods
    }
}

namespace SaaS.WebUI.ServiceAPI
{
    using System.Collections.Generic;
    using System.Data.Services;
    using System.Data.Services.Providers;
    using System.Linq;
    using System.Net;
    using System.ServiceModel.Web;

    using SaaS.Shared;

    using SaaS.WebUI.Extensions;

    /// <summary>
    ///  Provides the factory methods to get an IQuerable, get a type out of an object and get the value of a property on an object.
    /// </summary>
    internal class ObjectDSPResourceQueryProvider : IDataServiceQueryProvider
    {
        /// <summary>
        /// A ObjectDSPContext.
        /// </summary>
        private ObjectDSPContext dataSource;

        /// <summary>
        /// Any single instance of a ObjectResourceProvider is associated with a service instance.
        /// </summary>
        private readonly ObjectDSPDataService dataServiceInstance;

        /// <summary>
        /// ObjectDSPResourceQueryProvider constructor.
        /// </summary>
        /// <param name="dataServiceInstance"> Data service instance. </param>
        public ObjectDSPResourceQueryProvider(ObjectDSPDataService dataServiceInstance)
        {
            this.dataServiceInstance = dataServiceInstance;
        }

        /// <summary>
        /// Get the Current DataSource.
        /// The datasource instance must be a SaaS.WebUI.ServiceAPI.ObjectDSPContext.
        /// </summary>
        public object CurrentDataSource
        {
            get
            {
                return this.dataSource;
            }

            set
            {
                if (this.dataSource != null) 
                {
                    throw new System.InvalidOperationException("CurrentDataSource should only be set once.");
                }
                
                this.dataSource = (ObjectDSPContext)value;
            }
        }

        /// <summary>
        /// Gets the value of the specified open property on the specified target resource.
        /// Valid target arguments: SaaS.WebUI.ServiceAPI.ObjectResource 
        /// </summary>
        /// <param name="target"> Target resource to get property from. </param>
        /// <param name="propertyName"> Name of property to be returned. </param>
        /// <returns> Value of the open property for the specified resource. </returns>
        public object GetOpenPropertyValue(object target, string propertyName)
        {
            throw new System.NotSupportedException("Open types are not yet supported.");
        }

        /// <summary>
        /// Gets the value of the open properties on the specified target resource.
        /// Valid target arguments: SaaS.WebUI.ServiceAPI.ObjectResource 
        /// </summary>
        /// <param name="target"> Target resource to get properties from. </param>
        /// <returns> IEnumerable of property name and value pairs for the specified resource. </returns>
        public IEnumerable<KeyValuePair<string, object>> GetOpenPropertyValues(object target)
        {
            throw new System.NotSupportedException("Open types are not yet supported.");
        }

        /// <summary>
        /// Gets the value of the specified property on the specified target resource.
        /// Valid target arguments: SaaS.WebUI.ServiceAPI.ObjectResource 
        /// </summary>
        /// <param name="target"> Target resource to get property from. </param>
        /// <param name="resourceProperty"> Resource property to be returned. </param>
        /// <returns> Value of the specified property for the specified target. </returns>
        public object GetPropertyValue(object target, ResourceProperty resourceProperty)
        {
            var resource = target as IObjectDSPResource;
            if (resource != null)
            {
                return resource.GetValue(resourceProperty.Name);
            }

            throw new DataServiceException(
                (int)HttpStatusCode.InternalServerError,
                "Unrecognized resource type.");
        }

        /// <summary>
        /// Gets a supported IQueryable.
        /// </summary>
        /// <param name="resourceSet"> Resource set. </param>
        /// <returns> Valid IQueryable for the requested resource set. </returns>
        public IQueryable GetQueryRootForResourceSet(ResourceSet resourceSet)
        {
            var authRawData = WebOperationContext.Current.IncomingRequest.ParseAuthHeaderRaw();
            if (authRawData.Status != HttpAuthRawStatus.Success)
            {
                WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                throw new DataServiceException((int)HttpStatusCode.Unauthorized, authRawData.Status.ToString());
            }

            HttpAuthData authData;
            switch (authRawData.Credentials[0].ToLowerInvariant())
            {
                case "apikey":
                    authData = WebOperationContext.Current.IncomingRequest.AuthenticateAPIKey();
                    break;

                case "sessionkey":
                case "sessioncookie":
                    authData = WebOperationContext.Current.IncomingRequest.AuthenticateSessionKey();
                    break;

                default:
                    WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                    throw new DataServiceException((int)HttpStatusCode.Unauthorized, "Unrecognized authorization mechanism");
            }

            if (authData.Status != HttpAuthStatus.Success)
            {
                WebOperationContext.Current.OutgoingResponse.AddAuthChallengeHeader();
                throw new DataServiceException((int)HttpStatusCode.Unauthorized, authData.Status.ToString());
            }

            var resourceType = resourceSet.ResourceType;

            var queryRoot = new ObjectDataServiceProvider.ObjectDSPQueryContext(authData.SessionContext, this.dataServiceInstance).CreateQuery(resourceType);

            return queryRoot.Cast<IObjectDSPResource>();
        }

        /// <summary>
        /// Gets the ResourceType of the specified resource instance.
        /// Valid target arguments: SaaS.WebUI.ServiceAPI.ObjectResource 
        /// </summary>
        /// <param name="target"> Target resource to get ResourceType from. </param>
        /// <returns> ResourceType of the specified resource instance. </returns>
        public ResourceType GetResourceType(object target)
        {
            var resource = target as IObjectDSPResource;
            if (resource != null)
            {
                return resource.ResourceType;
            }

            throw new System.NotSupportedException("Unrecognized resource type.");
        }

        /// <summary>
        /// Invokes the specified service operation.
        /// </summary>
        /// <param name="serviceOperation"> Service operation to be invoked. </param>
        /// <param name="parameters"> Parameters for service operation. </param>
        /// <returns> Result of invoked service operation. </returns>
        public object InvokeServiceOperation(ServiceOperation serviceOperation, object[] parameters)
        {
            // Simply invoke the method on the data service instance.
            return this.dataServiceInstance.GetType().GetMethod(serviceOperation.Name).Invoke(this.dataServiceInstance, parameters);
        }

        /// <summary>
        /// A Boolean value that indicates whether the underlying IQueryable set
        /// may contain null resource properties.
        /// </summary>
        public bool IsNullPropagationRequired
        {
            get { return true; }
        }
    }
}

namespace SaaS.WebUI.ServiceAPI
{
    using System;
    using System.Data.Services;
    using System.Data.Services.Common;
    using System.Data.Services.Providers;
    using System.Runtime.CompilerServices;

    using SaaS.Shared;
    using SaaS.WebUI.Extensions;

    /// <summary>
    /// This is the base data service. It is not specific to any particular 
    /// resource classes created by the customer. The DataService will
    /// superclass this class.
    /// </summary>
    public abstract class ObjectDSPDataService : DataService<ObjectDSPContext>, IServiceProvider
    {
        /// <summary>
        /// Query provider object associated with the service.
        /// </summary>
        public IDataServiceQueryProvider QueryProvider { get; private set; }

        /// <summary>
        /// Update provider object associated with the service.
        /// </summary>
        public IDataServiceUpdateProvider UpdateProvider { get; private set; }

        /// <summary>
        /// Metadata provider object associated with the service.
        /// </summary>
        public IDataServiceMetadataProvider MetadataProvider { get; private set; }

        /// <summary>
        /// Store the provider classes and return them as services in IServiceProvider
        /// GetService method.
        /// </summary>
        /// <param name="serviceType">Service type for which service implementation has to be returned</param>
        /// <returns>Service implementation for the requested interface</returns>
        public virtual object GetService(Type serviceType)
        {
            if (serviceType == typeof(IDataServiceQueryProvider))
            {
                this.QueryProvider = new ObjectDSPResourceQueryProvider(this);
                return this.QueryProvider;
            }

            if (serviceType == typeof(IDataServiceUpdateProvider))
            {
                this.UpdateProvider = new ObjectDSPUpdateProvider(this);
                return this.UpdateProvider;
            }

            if (serviceType == typeof(IDataServiceMetadataProvider))
            {
                this.MetadataProvider = this.CreateMetadataProvider();
                return this.MetadataProvider;
            }

            return null;
        }

        /// <summary>
        /// Creates the metadata provider for the service.
        /// </summary>
        /// <returns>The metadata provider.</returns>
        protected abstract IDataServiceMetadataProvider CreateMetadataProvider();

        /// <summary>
        /// Returns the name of the container.
        /// </summary>
        public abstract string ContainerName
        {
            get;
        }

        /// <summary>
        /// Returns the namespace of the container.
        /// </summary>
        public abstract string ContainerNamespace
        {
            get;
        }
    }
}

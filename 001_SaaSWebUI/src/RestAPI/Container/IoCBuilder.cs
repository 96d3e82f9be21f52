/*
 * Builds the Autofac container that maps each REST API service interface to the helper or handler
 * class implementing it. GetContainer makes a fresh ContainerBuilder, registers every pair and
 * returns a new built container on each call. The authentication filter and the data source
 * provider each call it from a static field initializer, so each of those classes holds its own
 * separate container. No lifetime is given for any registration, so Autofac's default applies and
 * each Resolve call creates a new instance.
 */
using SaaS.WebUI.RestAPI.Helpers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Odata.DataSource;
using ServiceManager.EDM;
using ServiceManager.EDM.Helper;
using ServiceManager.EDM.Interfaces;
using ServiceManager.Telemetry;
using ServiceManager.Telemetry.Contract;
using Autofac;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.Telemetry;
using SaaS.WebUI.RestAPI.Odata.Infrastructure;

namespace SaaS.WebUI.RestAPI.Container
{
    /// <summary>
    /// Implementation of the IoC container factory to enable automatic dependency resolution in the Web API backend.
    /// </summary>
    public class IoCBuilder
    {
        /// <summary>
        /// Supply the application Web API server with the required DI container 
        /// </summary>
        /// <returns></returns>
        public static IContainer GetContainer()
        {
            var builder = new ContainerBuilder();

            // Each line binds one concrete type to one interface; resolving an interface that is
            // not registered here makes Autofac throw at resolve time.
            builder.RegisterType<RetrieveDataHelper>().As<IRetrieveBusinessObjectInstance>();

            builder.RegisterType<EdmObjectMapper>().As<IEdmObjectMapper>();

            builder.RegisterType<UpdateBusinessObjectHelper>().As<IUpdateBusinessObjectInstance>();

            builder.RegisterType<CommonServiceAPIHelper>().As<ICommonServiceAPI>();

            builder.RegisterType<EdmProvider>().As<IEdmProvider>(); 

            builder.RegisterType<AuthenticationHelper>().As<IAuthenticationContext>(); 

            builder.RegisterType<ArchiveBusinessObjectHelper>().As<IArchiveBusinessObjectInstance>();

            builder.RegisterType<ODataTransactionHelper>().As<IODataTransaction>();

            builder.RegisterType<SaveBusinessObjectHelper>().As<ISaveBusinessObjectInstance>();

            builder.RegisterType<TableMetaDataHelper>().As<ITableMetaDataProvider>();

            builder.RegisterType<QuickActionExecutor>().As<IQuickActionExecutor>();

            builder.RegisterType<FullTextSearchHelper>().As<IFullTextSearch>();

            // The type name is fully qualified, while the interface resolves through the file's
            // using directive for the same namespace.
            builder.RegisterType<SaaS.WebUI.RestAPI.Odata.DataSource.DataSourceProvider>().As<IDataSourceProvider>();

            builder.RegisterType<UpsertBusinessObjectHelper>().As<IUpsertBusinessObjectInstance>();

            builder.RegisterType<ObjectMatchingHelper>().As<IObjectMatchingHelper>();

            builder.RegisterType<TelemetryLogger>().As<ITelemetryLogger>();

            builder.RegisterType<APITelemetryHandler>().As<IApiTelemetry>();

            builder.RegisterType<MobileUpsertOperationHelper>().As<IMobileUpsertOperation>();

            builder.RegisterType<BioMetricEnableOperationHelper>().As<IBioMetricEnableOperation>();

            builder.RegisterType<FormMetaDataHelper>().As<IFormMetaDataHelper>();

            builder.RegisterType<ValidationListMetaDataHelper>().As<IValidationListMetaDataHelper>();

            builder.RegisterType<RemoteControlHelper>().As<IRemoteControl>();

            // Integration is registered as its own concrete type, so consumers must ask the
            // container for the Integration class itself, not an interface.
            builder.RegisterType<Integration>().As<Integration>();

            builder.RegisterType<TicketClassificationHelper>().As<ITicketClassificationHelper>();

            builder.RegisterType<ROActionHelper>().As<IROActionHelper>();

            builder.RegisterType<WebhookTelemetryHelper>().As<IWebhookTelemetryHelper>();

            builder.RegisterType<DraftUnifiedBusinessObjectHelper>().As<IDraftUnifiedBusinessObjectHelper>();

            builder.RegisterType<VendorIntegrationHandler>().As<IVendorIntegrationHandler>();

            builder.RegisterType<LocationHandler>().As<ILocationHandler>();

            builder.RegisterType<PatchIntegrationHandler>().As<IPatchIntegrationHandler>();

            builder.RegisterType<ExternalIntegrationHandler>().As<IExternalIntegrationHandler>();

            // Build freezes the registrations, so any new mapping must be added above this call.
            return builder.Build();
        }
    }
}

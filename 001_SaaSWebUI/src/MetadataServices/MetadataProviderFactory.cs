/*
 * Builds the set of metadata providers or validators that metadata operations use for a session.
 * The static constructor first wires three delegate hooks on RequestOfferingMetadataProvider to
 * workflow export and update functions. GetMetadataProvider then returns either a container
 * holding only a data provider, when a data-only flag is given, or the full list of providers.
 * GetMetdataValidator returns a fixed list of validation providers.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ServiceCatalog.Models.Offering;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Context;
using SaaS.WebUI.ServiceCatalog;
using SaaS.WebUI.Services;
using SaaS.WebUI.WorkflowMetadataServices;

namespace SaaS.WebUI.MetadataServices
{
    public class MetadataProviderFactory
    {
        public const string DataOnly = nameof(DataOnly);
        public const string MasterDataOnly = nameof(MasterDataOnly);
        /// <summary>
        /// The runtime runs this once, before the first static member is used, so the hooks are set
        /// before GetMetadataProvider builds any RequestOfferingMetadataProvider.
        /// </summary>
        static MetadataProviderFactory()
        {
            RequestOfferingMetadataProvider.ExportWorkflowDefinition = WorkflowController.ExportWorkflow;
            RequestOfferingMetadataProvider.UpdateWorkflowTrigger = OfferingDefinitionUtils.UpdateWorkflowTrigger;
            RequestOfferingMetadataProvider.UpdateWorkflow = OfferingDefinitionUtils.UpdateWorkflow;
        }

        public static MetadataProvidersContainer GetMetadataProvider(ISessionContext sessionContext)
        {
            // An empty flag set matches neither flag, so the caller gets the full provider list.
            return GetMetadataProvider(sessionContext, new HashSet<string>());
        }

        public static MetadataProvidersContainer GetMetadataProvider(ISessionContext sessionContext, HashSet<string> dataFlags)
        {
            var container = new MetadataProvidersContainer();

            // Either flag alone is enough: for example, a set holding only MasterDataOnly yields a
            // container with just one DataProvider, which receives the flags unchanged.
            if (dataFlags.Contains(DataOnly) || dataFlags.Contains(MasterDataOnly))
            {
                container.AddProvider(new DataProvider(sessionContext, dataFlags));
            }
            else
            {
                container.AddProvider(new RoleDefinitionProvider(sessionContext));
                container.AddProvider(new MetadataProvider(sessionContext));
                container.AddProvider(new ValidationDataProvider(sessionContext));
                container.AddProvider(new WorkflowMetadataProvider(sessionContext));
                // Reads HttpContext.Current, which ASP.NET sets only during a request, so this
                // branch depends on being called inside one.
                container.AddProvider(new RequestOfferingMetadataProvider(sessionContext, ContextConverter.Convert(System.Web.HttpContext.Current)));
                container.AddProvider(new DashboardpartDefinitionProvider(sessionContext));
                container.AddProvider(new DataProvider(sessionContext, dataFlags));
                container.AddProvider(new StoredValueProvider(sessionContext));
                container.AddProvider(new StoredExpressionProvider(sessionContext));
                container.AddProvider(new StoredPromptProvider(sessionContext));

            }

            return container;
        }

        public static MetadataValidationContainer GetMetdataValidator()
        {
            var container = new MetadataValidationContainer();

            container.AddProvider(new MetadataValidatorProvider());
            container.AddProvider(new WorkflowMetadataValidationProvider());
            container.AddProvider(new RequestOfferingMetadataValidationProvider());
            container.AddProvider(new DashboardpartValidationProvider());
            container.AddProvider(new ValidationNotSupportedprovider());
            return container;
        }

    }
}

/*
 * Gives the metadata layer a read accessor and an updater, both bound to one session, and reports
 * no supported metadata types. Three static delegates, for exporting a workflow definition,
 * updating a trigger and updating a workflow, are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.ServiceCatalog
{
    public class RequestOfferingMetadataProvider : IMetadataProvider, ISupportedMetadataTypes
    {
        private readonly ISessionContext _sessionContext;
        private readonly Microsoft.AspNetCore.Http.HttpContext _httpContext;

        public RequestOfferingMetadataProvider(ISessionContext sessionContext, Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            _sessionContext = sessionContext;
            _httpContext = httpContext;
        }

        /// <summary>
        /// Because these delegates are static, one assignment holds for all providers and sessions
        /// in the process.
        /// </summary>
        public static Func<string, ISessionContext, string> ExportWorkflowDefinition { get; set; }

        public static Action<string, IConnection, ISessionContext> UpdateWorkflowTrigger { get; set; }

        public static Func<ISessionContext, IConnection, string, string, string, string, string> UpdateWorkflow { get; set; }

        public ISessionContext SessionContext => _sessionContext;

        public Microsoft.AspNetCore.Http.HttpContext HttpContext => _httpContext;

        // an offering's definitions (its quick actions, workflow and trigger) are tenant metadata, read and written for the session
        public IMetadataAccess GetAccessor()
        {
            return new MetadataServices.MetadataAccess(_sessionContext);
        }

        /// <summary>
        /// A new updater is built on each call, just as the accessor is.
        /// </summary>
        public IMetadataUpdate GetUpdater()
        {
            return new MetadataServices.MetadataUpdate(_sessionContext);
        }

        /// <summary>
        /// The sequence is empty, so this provider claims no metadata type of its own.
        /// </summary>
        public IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            return Enumerable.Empty<MetadataType>();
        }
    }
}

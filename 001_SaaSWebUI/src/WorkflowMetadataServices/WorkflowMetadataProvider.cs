/*
 * Supplies metadata access for the WorkflowType metadata type. It builds one accessor and one
 * updater from the session context at construction and returns those same instances on every
 * request.
 */
using SaaS.StandardizedMetadata;
using System.Collections.Generic;
using System.Web;

namespace SaaS.WebUI.WorkflowMetadataServices
{
    /// <summary>
    /// Provides componenet that implements the IMetadataProvider interface and supports the WorkflowType MetadataType
    /// </summary>
    public class WorkflowMetadataProvider : IMetadataProvider, ISupportedMetadataTypes
    {
        private readonly WorkflowMetadataAccess _metadataAccess;
        private readonly WorkflowMetadataUpdate _metadataUpdate;
        /// <summary>
        /// WorkflowType is the only entry, so it is the only type this provider reports as
        /// supported.
        /// </summary>
        private MetadataType[] _supportedTypes = new MetadataType[]
        {
            MetadataType.WorkflowType
        };

        public WorkflowMetadataProvider(DataLayer.ISessionContext sessionContext)
        {
            _metadataAccess = new WorkflowMetadataAccess(sessionContext);
            _metadataUpdate = new WorkflowMetadataUpdate(sessionContext);
        }

        public IMetadataAccess GetAccessor()
        {
            return _metadataAccess;
        }

        public IMetadataUpdate GetUpdater()
        {
            return _metadataUpdate;
        }
        /// <summary>
        /// supports the workflow type metadataype
        /// </summary>
        /// <returns></returns>
        public IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            // Returns the array field itself rather than a copy.
            return _supportedTypes;
        }
    }
}

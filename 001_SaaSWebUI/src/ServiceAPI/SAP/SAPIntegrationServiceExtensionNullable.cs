/*
 * Provides a no-op implementation of ISAPIntegrationServiceExtension. Each hook leaves the update
 * package exactly as it receives it.
 */
using SaaS.SAPShared;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public class SAPIntegrationServiceExtensionNullable : ISAPIntegrationServiceExtension
    {
        public void AddInfoBeforeSaveProcessing(AddInfoRequest request, SAPUpdatePackage package)
        {
            
        }

        public void ProcessIncidentBeforeSaveProcessing(ProcessIncidentRequest request, SAPUpdatePackage package)
        {
            
        }
        
        public void ReplicateIncidentBeforeSaveProcessing(ReplicateIncidentRequest request, SAPUpdatePackage package)
        {
            
        }
    }
}

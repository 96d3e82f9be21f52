/*
 * Hooks that receive an AddInfo, ProcessIncident or ReplicateIncident request together with its
 * SAPUpdatePackage, where an implementation can add update and link items.
 */
namespace SaaS.SAPShared
{
    public interface ISAPIntegrationServiceExtension
    {
        void AddInfoBeforeSaveProcessing(AddInfoRequest request, SAPUpdatePackage package);

        void ProcessIncidentBeforeSaveProcessing(ProcessIncidentRequest request, SAPUpdatePackage package);

        void ReplicateIncidentBeforeSaveProcessing(ReplicateIncidentRequest request, SAPUpdatePackage package);
    }
}

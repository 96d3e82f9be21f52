/*
 * Serves the ReplicateIncident SAP call in the same way as the ProcessIncident handler, using the
 * ReplicateIncident template id and the ReplicateIncidentBeforeSaveProcessing hook. Success
 * returns the incident number in invariant-culture text. An SAPInternalException returns its
 * errors with id "-1".
 */
using System.Globalization;
using SaaS.SAPShared;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public class ReplicateIncidentHandler : IncidentHandlerBase
    {
        /// <summary>
        /// Set at the start of each call so the hook override can pass it on. Concurrent calls on
        /// one instance would overwrite it.
        /// </summary>
        private ReplicateIncidentRequest _request;
        public ReplicateIncidentHandler(SAPIntegrationService sapIntegrationService, ISAPIntegrationServiceExtension wsExtension) : base(sapIntegrationService, wsExtension)
        {
        }

        public ReplicateIncidentResponse1 ReplicateIncident(ReplicateIncidentRequest request)
        {

            try
            {
                _request = request;
                var incidentNumber = SaveIncident(request);
                // The response always carries empty error and person-map arrays on success.
                return new ReplicateIncidentResponse1()
                {
                    ReplicateIncidentResponse = new ReplicateIncidentResponse()
                    {
                        Errors = new IctError[]{},
                        PersonMaps = new IctPersonMap[]{},
                        PrdIctId = incidentNumber.ToString(CultureInfo.InvariantCulture)
                    }
                };
                
            }
            catch (SAPInternalException ex)
            {
                // Only SAPInternalException is turned into an error response; any other exception
                // escapes.
                return new ReplicateIncidentResponse1()
                {
                    ReplicateIncidentResponse = new ReplicateIncidentResponse()
                    {
                        Errors = ex.GetIctErrors(),
                        PersonMaps = new IctPersonMap[]{},
                        PrdIctId = "-1"
                    }
                };
               
            }
        }

        protected override string GetTemplateId()
        {
            // Uses the Replicate template id, which is separate from the Process one. An empty
            // value skips the template.
            return _sapIntegrationService.SapConfiguration.ReplicateIncidentTemplateId;
        }
        
        protected override void CallExtensionBeforeSaveProcessing(SAPUpdatePackage updatePackage)
        {
            _wsExtension.ReplicateIncidentBeforeSaveProcessing(_request, updatePackage);
        }
    }
}
